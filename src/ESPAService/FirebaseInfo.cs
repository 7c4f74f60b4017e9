namespace ESPAService {
    /// <summary>
    /// Firebase settings: a numeric id used as a base for message ids, and the console config text.
    /// </summary>
    public class FirebaseInfo {
        public long Id { get; set; }                   // Id used to generate msg ids
        public string Config { get; set; }             // Config from firebase console
    }
}
