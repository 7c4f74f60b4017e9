namespace ESPAService {
    /// <summary>
    /// Apple push credentials, kept as strings: the certificate, its password and a device token.
    /// </summary>
    public class ApplePushInfo {
        public string Cert { get; set; }                // Certificate as binary string
        public string Pwd { get; set; }                 // Certifacte PW
        public string Token { get; set; }               // You got a token per device. I don't know where to get this token from but the token
                                                        // for my iPhone is between <token xxx /token> in the FacilityManager configuration file
                                                        // in the tag <remote type="APNS" token="..."
    }
}
