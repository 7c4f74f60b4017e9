namespace ESPAService {
    /// <summary>
    /// Maps a panel zone to its description and delivery type.
    /// </summary>
    public class LineInformation {
        public string Description { get; set; }         // 'Alarmgruppe' from the configuration file
        public string Line { get; set; }                // BMA Zone
        public string Type { get; set; }                // Live, Push, Both
    }
}
