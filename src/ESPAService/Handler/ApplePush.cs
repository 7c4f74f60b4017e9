/*
 * Sends alerts to iPhones over one TLS connection, using a binary frame per device. SetConfig
 * loads the client certificate and the phones whose type is null, empty or IPhone. HandleAlert
 * picks the phones that opted in to the alert's type and passes them to SendNotification.
 * SendNotification authenticates with the certificate, writes one frame per phone through
 * SendNotificationToIPhone, then waits for a reply with ReadMessage. The certificate and phone set
 * are shared state that SetConfig replaces and HandleAlert reads, so SetConfig must have run with
 * Apple push data before any alert goes out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;

namespace ESPAService.Handler
{
    class ApplePush : IAlertHandler, IDisposable
    {
        private readonly Log log;
        /// <summary>
        /// Keyed by Phone.Id and rebuilt on every SetConfig. The concurrent dictionary lets
        /// HandleAlert enumerate it while SetConfig replaces entries.
        /// </summary>
        private readonly ConcurrentDictionary<long, Phone> phones = new ConcurrentDictionary<long, Phone>();
        /// <summary>
        /// Null until SetConfig receives ApplePushInfo, and HandleAlert refuses to send while it is
        /// null. SetConfig and Dispose dispose it.
        /// </summary>
        private X509Certificate2 clientCertificate;

        public ApplePush(Log log)
        {
            this.log = log;
        }

        /// <summary>
        /// Reads until "&lt;EOF&gt;" has arrived, the server closes the stream (Read returns 0) or
        /// the read times out. The returned text includes the marker.
        /// </summary>
        private static string ReadMessage(SslStream sslStream)
        {
            byte[] buffer = new byte[2048];
            StringBuilder messageData = new StringBuilder();
            int bytes;
            Decoder decoder = Encoding.UTF8.GetDecoder();
            do
            {
                /* Read the  message sent by the server.
                 * The end of the message is signaled using the
                 * "<EOF>" marker.
                 */
                try
                {
                    bytes = sslStream.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    // ReadTimeout passed: the server sends nothing when every frame was accepted.
                    bytes = 0;
                }

                // Use Decoder class to convert from bytes to UTF8 
                // in case a character spans two buffers.
                char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
                decoder.GetChars(buffer, 0, bytes, chars, 0);
                // The condition after this line searches the whole accumulated text, so a marker
                // split across two reads is still found.
                messageData.Append(chars);
                // Check for EOF. or invalid input.
            } while (messageData.ToString().IndexOf("<EOF>", StringComparison.Ordinal) == -1 && bytes != 0);

            // If the connection times out or closes without the marker, this returns whatever
            // arrived, which may be empty.
            return messageData.ToString();
        }

        /// <summary>
        /// Delivers one alert to every given phone over a single connection. Any exception, from
        /// connecting to writing a frame, is logged and ends the batch, so phones after the failing
        /// one get nothing. Nothing is rethrown.
        /// </summary>
        private void SendNotification(List<Phone> alertMe, CookedESPAInfo notification)
        {
            log.Debug("ApplePush: SendNotification to " + alertMe.Count + " devices", Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);

            const int port = 2195;

            // The same host name is the one the server certificate is checked against in
            // AuthenticateAsClient.
            string serverName = "gateway.push.apple.com";

            // An empty list skips all network work.
            if (alertMe.Count > 0)
            {
                try
                {
                    // The certificate loaded by SetConfig is the only client certificate offered
                    // during the handshake.
                    var certificates = new X509Certificate2Collection(clientCertificate);

                    log.Debug("ApplePush: SendNotification got the certificate", Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);

                    // Create a TCP/IP client socket.
                    using (TcpClient client = new TcpClient(serverName, port))
                    {
                        log.Debug("ApplePush: SendNotification connected to " + serverName, Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);

                        // Create an secure(SSL) stream that will close the client's stream.
                        using (SslStream sslStream = new SslStream(client.GetStream(), false,
                            ValidateServerCertificate, null))
                        {
                            log.Debug("ApplePush: SendNotification open SSLStream", Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);
                            // Only TLS 1.2 is allowed, and the last argument turns on revocation
                            // checking. ValidateServerCertificate decides whether the server
                            // certificate is accepted.
                            sslStream.AuthenticateAsClient(serverName, certificates,
                            System.Security.Authentication.SslProtocols.Tls12, true);

                            log.Debug("ApplePush: SendNotification send authentication", Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);

                            // Subject and body text are the same for every phone; only the sound
                            // fragment differs per phone.
                            string subject = ConfigurationManager.AppSettings["NotificationSubject"];
                            string messageText = GetNotificationMessage(notification);
                            foreach (Phone p in alertMe)
                            {
                                log.Debug("ApplePush: Will SendNotification to " + p.User, Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);
                                string soundInfo = GetSoundInfo(p, notification);
                                // Builds the JSON by concatenation. The aps object holds the alert
                                // and, if wanted, the sound, and the custom keys follow as
                                // siblings of aps, e.g.
                                // {"aps":{"alert":{"title":"S","body":"B"},"sound":"pin.wav"},"L":"12",...,"id":7}.
                                // Escaping with JavaScriptStringEncode keeps quotes inside the
                                // values from breaking the JSON.
                                string wholemessage = "{\"aps\":{\"alert\":{\"title\":\"" + HttpUtility.JavaScriptStringEncode(subject) + "\",\"body\":\"" + HttpUtility.JavaScriptStringEncode(messageText) + "\"}" + soundInfo + "}" + GetAppPayload(notification) + "}";
                                // The token is passed as hex text and is turned into bytes inside
                                // the frame writer.
                                SendNotificationToIPhone(sslStream, p.Token.ToUpper(), wholemessage);

                                log.Debug("ApplePush: SendNotification to " + p.User, Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);
                            }

                            // Runs only after every frame is written, and blocks until the server
                            // sends "<EOF>", closes the connection or stays silent for 5 s.
                            sslStream.ReadTimeout = 5000;
                            string reply = ReadMessage(sslStream);
                            // The reply is only logged and does not change what counts as sent.
                            log.Debug("Apple said: " + reply, Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);
                        }
                        // Close the client connection.
                    }
                }
                catch (Exception e)
                {
                    log.Error("ExceptionApplePush: SendNotification: " + e.ToString(), Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);
                }
            }
        }

        /// <summary>
        /// Writes one frame: command byte 0, a two-byte big-endian token length fixed at 32, the
        /// token bytes, a two-byte big-endian payload length, then the UTF-8 payload. The token is
        /// expected to decode to 32 bytes to match that length field.
        /// </summary>
        private static void SendNotificationToIPhone(SslStream sslStream, string token, string payload)
        {
            MemoryStream memoryStream = new MemoryStream();

            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write((byte)0);
                writer.Write((byte)0);    // device token is 32 bytes
                writer.Write((byte)32);
                writer.Write(HexStringToByteArray(token));			 // device token
                byte[] payloadBytes = System.Text.Encoding.UTF8.GetBytes(payload);
                // Splits the length big-endian: a 300-byte payload gives 300/256 = 1 and 300 % 256
                // = 44. At 65536 bytes or more the first value exceeds 255, and Convert.ToByte
                // throws OverflowException, which the caller logs.
                writer.Write(Convert.ToByte(payloadBytes.Length / 256));
                writer.Write(Convert.ToByte(payloadBytes.Length % 256));
                writer.Write(payloadBytes);
                writer.Flush();
                // The frame is built in memory first so that it reaches the TLS stream in a single
                // Write.
                byte[] buffer = memoryStream.ToArray();
                sslStream.Write(buffer);
                sslStream.Flush();
            }
        }

        /// <summary>
        /// Returns a fragment that starts with a comma and is spliced in after the alert object.
        /// Alarm gives alarm.wav and the other four known types give pin.wav. The result is empty
        /// when the phone has that sound off or the type is unknown.
        /// </summary>
        private string GetSoundInfo(Phone p, CookedESPAInfo notification)
        {
            string retVal = "";
            switch (notification.Type)
            {
                case "Alarm":
                    if (p.SendAudioAlarm)
                        retVal = ",\"sound\":\"alarm.wav\"";
                    break;
                case "Anschaltung":
                    if (p.SendAudioAnschaltung)
                        retVal = ",\"sound\":\"pin.wav\"";
                    break;
                case "Abschaltung":
                    if (p.SendAudioAbschaltung)
                        retVal = ",\"sound\":\"pin.wav\"";
                    break;
                case "Störung":
                    if (p.SendAudioStoerung)
                        retVal = ",\"sound\":\"pin.wav\"";
                    break;
                case "Voralarm":
                    if (p.SendAudioVoralarm)
                        retVal = ",\"sound\":\"pin.wav\"";
                    break;
                default:
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Each pair starts with a comma, so the result can be appended right after the aps object.
        /// String values are quoted and escaped, while Id goes through the long overload and
        /// appears as a bare number, e.g. ,"id":42.
        /// </summary>
        private static string GetAppPayload(CookedESPAInfo n)
        {
            StringBuilder sb = new StringBuilder();
            AddCustomInfo(sb, "L", n.Line);
            AddCustomInfo(sb, "M", n.Melder);
            AddCustomInfo(sb, "T", n.Type);
            AddCustomInfo(sb, "i", n.Info);
            AddCustomInfo(sb, "d", n.AlarmDate);
            AddCustomInfo(sb, "l", n.Location);
            AddCustomInfo(sb, "id", n.Id);
            return sb.ToString();
        }

        private static void AddCustomInfo(StringBuilder retVal, string key, string value)
        {
            retVal.Append(",\"" + key + "\":\"");
            retVal.Append(HttpUtility.JavaScriptStringEncode(value));
            retVal.Append('"');
        }

        /// <summary>
        /// A number needs no quotes or escaping, so it is written as its decimal text.
        /// </summary>
        private static void AddCustomInfo(StringBuilder retVal, string key, long value)
        {
            retVal.Append(",\"" + key + "\":");
            retVal.Append(value);
        }

        public static string GetNotificationMessage(CookedESPAInfo n)
        {
            StringBuilder content = new StringBuilder();
            if (n.Line != null && n.Line.All(char.IsDigit))
            {
                content.Append(n.Type + " Linie " + n.Line + " " + n.Location);
            }
            else
            {
                content.Append(n.Type + " " + n.Line + " " + n.Location);
            }
            return content.ToString();
        }

        #region some help methods
        /// <summary>
        /// Turns each pair of hex characters into one byte, e.g. "0AFF" gives {0x0A, 0xFF}. With an
        /// odd length the last Substring runs past the end and throws, and a non-hex character
        /// throws FormatException.
        /// </summary>
        private static byte[] HexStringToByteArray(string hexString)
        {
            return Enumerable.Range(0, hexString.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hexString.Substring(x, 2), 16))
                .ToArray();
        }

        /// <summary>
        /// The server certificate is accepted only if TLS reported no policy errors of any kind.
        /// The chain is not inspected further.
        /// </summary>
        private bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return ((sslPolicyErrors == SslPolicyErrors.None));
        }
        #endregion

        /// <summary>
        /// Needs SetConfig to have loaded a certificate first. A phone is chosen if its token is
        /// non-empty, its type is IPhone or unspecified, and the flag for the alert's type is set.
        /// Unknown alert types select nobody, and SendNotification then does nothing.
        /// </summary>
        void IAlertHandler.HandleAlert(CookedESPAInfo e)
        {
            if (clientCertificate == null)
            {
                log.Error("Could not send Alert: missing configuration data!", Log.ID_APP_Start, Log.CATEGORY_NETWORK);
                return;
            }

            try
            {
                var alertMe = new List<Phone>();

                foreach (Phone p in phones.Values)
                {
                    // The token must be non-empty because it forms the frame.
                    if (p.Token == null || p.Token.Length <= 0 ||
                        !(p.Type == null || p.Type.Equals("") || p.Type.Equals("IPhone")))
                        continue;

                    // Each alert type maps to its own opt-in flag on the phone. GetSoundInfo
                    // matches the same five types for the sound.
                    switch (e.Type)
                    {
                        case "Alarm":
                            if (p.SendAlarm)
                                alertMe.Add(p);
                            break;
                        case "Anschaltung":
                            if (p.SendAnschaltung)
                                alertMe.Add(p);
                            break;
                        case "Abschaltung":
                            if (p.SendAbschaltung)
                                alertMe.Add(p);
                            break;
                        case "Störung":
                            if (p.SendStoerung)
                                alertMe.Add(p);
                            break;
                        case "Voralarm":
                            if (p.SendVoralarm)
                                alertMe.Add(p);
                            break;
                        default:
                            break;

                    }
                }

                SendNotification(alertMe, e);
            }
            catch (Exception ex)
            {
                // Errors from the selection loop end up here. SendNotification logs its own errors
                // and does not rethrow them.
                log.Error("Could not send notification for " + e.ToString() + ":" + ex.ToString(), Log.ID_DATA, Log.CATEGORY_NETWORK);
            }
        }

        /// <summary>
        /// The certificate is replaced only if ApplePushInfo is present, and the old one is
        /// disposed first; otherwise the old certificate stays. Cert is Base64 text opened with
        /// Pwd, so a malformed string or a wrong password throws out of this method. The phone set
        /// is cleared and refilled, keyed by Id, so with a duplicate Id the last phone wins.
        /// </summary>
        void IAlertHandler.SetConfig(ConfigInformation c)
        {

            if (c.ApplePushInfo != null)
            {
                if (clientCertificate != null)
                {
                    clientCertificate.Dispose();
                }
                byte[] cert = Convert.FromBase64String(c.ApplePushInfo.Cert);
                clientCertificate = new X509Certificate2(cert, c.ApplePushInfo.Pwd);

            }
            phones.Clear();
            foreach (Phone phone in c.Phones)
                if (phone.Type == null || phone.Type.Equals("") || phone.Type.Equals("IPhone"))
                {
                    phones[phone.Id] = phone;
                    log.Debug("ApplePush: found phone: " + phone.User, Log.ID_DATA, Log.CATEGORY_DATA);
                }
        }

        public void Dispose()
        {
            if (clientCertificate != null)
            {
                clientCertificate.Dispose();
            }
        }

        public void ComCompleted()
        {

        }
    }
}
