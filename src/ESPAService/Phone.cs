namespace ESPAService {
    /// <summary>
    /// One notification receiver, with a pair of flags per message kind: one to send it, one to
    /// play a sound for it.
    /// </summary>
    public class Phone {
        public string User { get; set; }                // Mobilephone number without leading 0 or +country code
        public string Token { get; set; }               // Default push id (eg apple sandbox push_id) or public firebase id
        public string Type { get; set; }                // Live, Push, Both, Firebase, Websocket
        public bool SendAlarm { get; set; }             // if true notification is sent
        public bool SendAnschaltung { get; set; }
        public bool SendAbschaltung { get; set; }
        public bool SendStoerung { get; set; }
        public bool SendAudioAlarm { get; set; }        // if true a specific sound is played for this type of message
        public bool SendAudioAnschaltung { get; set; }
        public bool SendAudioAbschaltung { get; set; }
        public bool SendAudioStoerung { get; set; }
        /// <summary>
        /// Starts at 0 for a phone that has not had a message yet.
        /// </summary>
        public int Id { get; set; } = 0;                // id for the sent message. Used for persistence
        public bool DeveloperDevice { get; set; } = false; // apple push use only
        /// <summary>
        /// Voralarm flags default to false, so entries that leave them out get no pre-alarm
        /// notices.
        /// </summary>
        public bool SendVoralarm { get; set; } = false;
        public bool SendAudioVoralarm { get; set; } = false;
    }
}
