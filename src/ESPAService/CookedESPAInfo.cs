/*
 * Plain record of one processed ESPA event, held as strings with a numeric Id, plus string
 * constants naming the event types Alarm, Störung, Anschaltung, Abschaltung and Voralarm.
 */
namespace ESPAService {
    class CookedESPAInfo {
        public string Line { get; set; }
        public string Melder{ get; set; }
        public string Location { get; set; }
        public string Type { get; set; }
        public string AlarmDate { get; set; }
        public string Info { get; set; }
        public long Id { get; set; }

        public const string Alarm = "Alarm";
        public const string Störung = "Störung";
        public const string Anschaltung = "Anschaltung";
        public const string Abschaltung = "Abschaltung";
        public const string Voralarm = "Voralarm";
    }

}
