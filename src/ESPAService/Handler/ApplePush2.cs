/*
 * Sends alerts to iPhones as JSON POSTs over HTTP/2, authenticated with a bearer token. SetConfig
 * stores the token and the phones whose type is null, empty or IPhone, and DoTokenReceived can
 * swap the token later. HandleAlert selects the phones whose flags match the alert type and hands
 * them to SendNotification. SendNotification starts one POST per phone at once, then waits for
 * each result in list order. Each non-OK response is reported through the MQTT handler's
 * HandleSendError, and HandleAlert reports any exception the same way with one catch-all token
 * text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;

namespace ESPAService.Handler
{
    class ApplePush2 : IAlertHandler, IDisposable
    {
        private readonly Log log;
        /// <summary>
        /// Keyed by Phone.Id; SetConfig replaces it wholesale and HandleAlert enumerates it.
        /// </summary>
        private readonly ConcurrentDictionary<long, Phone> phones = new ConcurrentDictionary<long, Phone>();
        /// <summary>
        /// Sent as the bearer token in the authorization header. It is set by SetConfig or
        /// DoTokenReceived and read when each batch starts.
        /// </summary>
        private string secToken;
        /// <summary>
        /// Gets a report for each device that fails and one for a batch that fails as a whole.
        /// </summary>
        private BMAInfoService.Handler.MQTTnetHandler mqttHandler;

        public ApplePush2(Log log, BMAInfoService.Handler.MQTTnetHandler mqttHandler)
        {
            this.log = log;
            this.mqttHandler = mqttHandler;
        }


        /// <summary>
        /// Each batch gets a fresh HttpClient with the HTTP/2 handler, so the headers set on
        /// DefaultRequestHeaders apply to every request of this batch and to no other.
        /// </summary>
        private void SendNotification(List<Phone> alertMe, CookedESPAInfo notification)
        {

            // Seconds since the Unix epoch in UTC, used to build the expiration header.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int secondsSinceEpoch = (int)t.TotalSeconds;
            Console.WriteLine(secondsSinceEpoch);

            var handler = new Http2CustomHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            };

            var client = new HttpClient(handler);
            client.BaseAddress = new Uri("https://api.push.apple.com");

            client.DefaultRequestHeaders.Add("apns-push-type", "alert");
            // The notification expires 300 seconds after sending, e.g. at 1700000000 seconds the
            // header value is 1700000300.
            client.DefaultRequestHeaders.Add("apns-expiration", (secondsSinceEpoch + 300).ToString());
            client.DefaultRequestHeaders.Add("apns-priority", "10");
            // The token is read only once here. A token that arrives through DoTokenReceived
            // during the batch is used from the next batch on.
            client.DefaultRequestHeaders.Add("authorization", "bearer " + secToken);
            client.DefaultRequestHeaders.Add("host", "api.push.apple.com");
            client.DefaultRequestHeaders.Add("apns-topic", "com.example.bmaInfo");

            string subject = System.Configuration.ConfigurationManager.AppSettings["NotificationSubject"];
            string messageText = ApplePush.GetNotificationMessage(notification);

            var apiResults = new List<System.Threading.Tasks.Task<HttpResponseMessage>>();
            foreach (Phone p in alertMe)
            {
                log.Debug("ApplePush: Will SendNotification to " + p.User, Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);
                string soundInfo = GetSoundInfo(p, notification);
                string bodyInfo = "{\"aps\":{\"alert\":{\"title\":\"" + HttpUtility.JavaScriptStringEncode(subject) + "\",\"body\":\"" + HttpUtility.JavaScriptStringEncode(messageText) + "\"}" + soundInfo + "}" + GetAppPayload(notification) + "}";
                var req = new StringContent(bodyInfo, Encoding.UTF8, "application/json");
                // The path is relative to BaseAddress, so the request goes to /3/device/ plus the
                // token as stored. PostAsync starts the request without waiting, so all phones are
                // sent at the same time.
                apiResults.Add(client.PostAsync("3/device/" + p.Token, req));

                log.Debug("ApplePush: SendNotification to " + p.User, Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);
            }
            // Results are checked in the order the requests were started, so apiResults[i] belongs
            // to alertMe[i]. Blocking on Result rethrows a failed request as an exception, which
            // leaves this method and reaches the catch in HandleAlert.
            for (int i = 0; i < apiResults.Count; i++)
            {
                HttpResponseMessage res = apiResults[i].Result;

                // Any status other than 200 counts as a failure. The response body is logged and
                // passed on as the error message.
                if (res.StatusCode != HttpStatusCode.OK)
                {
                    string returnString = res.Content.ReadAsStringAsync().Result;
                    log.Error("ResponseCode: " + res.StatusCode.ToString() + " for device " + alertMe[i].Token + ": " + returnString, Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_DATA);

                    BMAInfoService.CommErrorCommunication eMessage = new BMAInfoService.CommErrorCommunication()
                    {
                        CookedESPAInfo = notification,
                        ErrorMessage = returnString,
                        Token = alertMe[i].Token
                    };
                    mqttHandler.HandleSendError(eMessage);
                }
            }

            client.Dispose();

        }

        /// <summary>
        /// Replaces the bearer token for later batches. A batch that is already running keeps the
        /// header it set.
        /// </summary>
        public void DoTokenReceived(string token)
        {
            secToken = token;
            log.Debug("Token received", Log.ID_APPLE_NOTIFICATION, Log.CATEGORY_NETWORK);
        }

        /// <summary>
        /// Returns the sound fragment that goes after the alert object: alarm.wav for Alarm and
        /// pin.wav for the other four known types. It is empty when the phone has that sound off or
        /// the type is unknown.
        /// </summary>
        string GetSoundInfo(Phone p, CookedESPAInfo notification)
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
        /// Builds the custom keys that follow the aps object, each pair led by a comma. Strings are
        /// quoted and escaped, and Id is written as a bare number.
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

        private static void AddCustomInfo(StringBuilder retVal, string key, long value)
        {
            retVal.Append(",\"" + key + "\":");
            retVal.Append(value);
        }

        /// <summary>
        /// A phone is selected if its token is non-empty, its type is IPhone or unspecified, and
        /// the opt-in flag for the alert's type is set. A POST is made only if at least one phone
        /// matches.
        /// </summary>
        void IAlertHandler.HandleAlert(CookedESPAInfo e)
        {
            try
            {
                var alertMe = new List<Phone>();

                foreach (Phone p in phones.Values)
                {
                    if (p.Token == null || p.Token.Length <= 0 ||
                        !(p.Type == null || p.Type.Equals("") || p.Type.Equals("IPhone")))
                        continue;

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
                            // no notification should be sent
                            break;
                    }
                }

                if (alertMe.Count > 0)
                    SendNotification(alertMe, e);
            }
            catch (Exception ex)
            {
                // A failure anywhere, including a failed request rethrown while waiting for
                // results, is logged and reported once for the whole batch under the token text
                // ALL iPhones.
                log.Error("Could not send notification for " + e.ToString() + ":" + ex.ToString(), Log.ID_DATA, Log.CATEGORY_NETWORK);

                BMAInfoService.CommErrorCommunication eMessage = new BMAInfoService.CommErrorCommunication()
                {
                    CookedESPAInfo = e,
                    ErrorMessage = ex.Message,
                    Token = "ALL iPhones"
                };
                mqttHandler.HandleSendError(eMessage);
            }
        }

        /// <summary>
        /// Replaces the token (kept when c has no ApplePushInfo) and the whole phone set; phones
        /// missing from c are dropped. Phones
        /// are keyed by Id, so with a duplicate Id the last one wins.
        /// </summary>
        void IAlertHandler.SetConfig(ConfigInformation c)
        {
            if (c.ApplePushInfo != null)
                secToken = c.ApplePushInfo.Token;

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

        }

        public void ComCompleted()
        {

        }
    }

}
