using System.Collections.Generic;

namespace ESPAService {
    /// <summary>
    /// Settings bag for the service: lines to ignore, phones, zone descriptions, push and broker
    /// settings.
    /// </summary>
    public class ConfigInformation {
        public List<string> IgnoredLines { get; set; }                          // Sepcial type lines wich should be ignored
        public List<Phone> Phones { get; set; }
        public List<LineInformation> LineInformation { get; set; }
        /// <summary>
        /// Starts at 0, so an unset value means no message id has been given out yet.
        /// </summary>
        public int LastId { get; set; } = 0;                                    // Individual msg ids between 1 - longmax
        public ApplePushInfo ApplePushInfo { get; set; }
        public FirebaseInfo FirebaseInfo { get; set; }
        public string BMAInfoTarget { get; set; }                               // open https similar to bmalrsapi, open mqtt broker, ...
        public string MqttServer { get; set; }                                  // mqtt broker wich shoud be used. resend messages
        public string MqttUser { get; set; }
        public string MqttPassword { get; set; }
        public string MqttMainTopic { get; set; }
        /// <summary>
        /// The setter is internal, so only code in this assembly can switch the broker on; it
        /// defaults to off.
        /// </summary>
        public bool MqttEnabled { get; internal set; } = false;                  // Flag set, when all config fields are complete
    }
}
