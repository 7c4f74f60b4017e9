/*
 * Sends alerts to Android devices as Firebase Cloud Messaging data messages. SetConfig creates the
 * Firebase app from Base64-encoded credential JSON, but only when the configuration Id changes,
 * and keeps the phones of type Android. HandleAlert collects the tokens of phones opted in to the
 * alert's type. It passes them, with the data built by GetFCMMessage, to SendMessage. SendMessage
 * sends one multicast through the default messaging instance and reports each failed token through
 * the MQTT handler.
 */
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace ESPAService.Handler
{
    class FirebasePush : IAlertHandler
    {

        /// <summary>
        /// Id of the Firebase configuration now loaded. It starts at 0, so a configuration whose Id
        /// is 0 never creates an app.
        /// </summary>
        private long loadedVersion = 0;
        private readonly Log log;
        private readonly BMAInfoService.Handler.MQTTnetHandler mqttHandler;
        private readonly ConcurrentDictionary<long, Phone> phones = new ConcurrentDictionary<long, Phone>();
        /// <summary>
        /// The default app that FirebaseMessaging.DefaultInstance sends through. It is replaced
        /// when the configuration Id changes.
        /// </summary>
        private FirebaseApp firebaseApp;
        public FirebasePush(Log log, BMAInfoService.Handler.MQTTnetHandler mqttHandler)
        {
            this.log = log;
            this.mqttHandler = mqttHandler;
        }

        /// <summary>
        /// Tokens are taken as stored, with no check for null or empty. An unknown alert type
        /// selects nobody, and then only a warning is logged.
        /// </summary>
        public void HandleAlert(CookedESPAInfo e)
        {
            try
            {
                var alertMe = new List<string>();

                foreach (var p in phones.Values)
                {
                    switch(e.Type)
                    {
                        case "Alarm":
                            if(p.SendAlarm)
                                alertMe.Add(p.Token);
                            break;
                        case "Anschaltung":
                            if(p.SendAnschaltung)
                                alertMe.Add(p.Token);
                            break;
                        case "Abschaltung":
                            if(p.SendAbschaltung)
                                alertMe.Add(p.Token);
                            break;
                        case "Störung":
                            if(p.SendStoerung)
                                alertMe.Add(p.Token);
                            break;
                        case "Voralarm":
                            if(p.SendVoralarm)
                                alertMe.Add(p.Token);
                            break;
                    }
                }

                // SendMessage is async void, so this returns before the send completes, and errors
                // from the send never reach the catch below. That catch only sees failures while
                // selecting phones or building the data.
                if (alertMe.Count > 0)
                    SendMessage(GetFCMMessage(e), alertMe,e);
                else
                    log.Warning("No Android device found for message " + e.ToString(), Log.ID_FIREBASE_NOTIFICATION, Log.CATEGORY_DATA);
                
            }
            catch (Exception ex)
            {
                log.Error("Could not send firebase notification" + "\n" + ex.ToString(), Log.ID_DATA, Log.CATEGORY_DATA);
            }
        }
        

        /// <summary>
        /// Sends the data to the given devices and reports every failed token.
        /// </summary>
        private async void SendMessage(Dictionary<string, string> data, List<string> registrationTokens, CookedESPAInfo e)
        {
            try
            {
                // One multicast carries the same data to every token.
                var message = new MulticastMessage()
                {
                    Tokens = registrationTokens,
                    Data = data,
                };

                // Responses come back in token order, which lets index i pair a response with
                // registrationTokens[i] below.
                var response = await FirebaseMessaging.DefaultInstance.SendEachForMulticastAsync(message);
                if (response.FailureCount > 0)
                {
                    string tokens = "";
                    for (var i = 0; i < response.Responses.Count; i++)
                    {
                        if (!response.Responses[i].IsSuccess)
                        {
                            BMAInfoService.CommErrorCommunication eMessage = new BMAInfoService.CommErrorCommunication()
                            {
                                CookedESPAInfo = e,
                                ErrorMessage = response.Responses[i].Exception.Message,
                                Token = registrationTokens[i]
                            };
                            // Each failed token is reported on its own, with the exception message
                            // from Firebase.
                            mqttHandler.HandleSendError(eMessage);
                            tokens += registrationTokens[i] + ", ";
                        }
                    }

                    log.Warning("FirebasePush: List of tokens that caused failures: " + tokens, Log.ID_FIREBASE_NOTIFICATION, Log.CATEGORY_DATA);
                }
                log.Debug(string.Format("FirebasePush: Sent {0} FailureCount: {1}", registrationTokens.Count, response.FailureCount), Log.ID_FIREBASE_NOTIFICATION, Log.CATEGORY_DATA);
            }
            catch(Exception ex)
            {
                // A failure of the whole send is logged and reported once under the token text ALL
                // Android.
                log.Error(ex.ToString(), Log.ID_FIREBASE_NOTIFICATION, Log.CATEGORY_NETWORK);

                BMAInfoService.CommErrorCommunication eMessage = new BMAInfoService.CommErrorCommunication()
                {
                    CookedESPAInfo = e,
                    ErrorMessage = ex.Message,
                    Token = "ALL Android"
                };
                mqttHandler.HandleSendError(eMessage);
            }
        }

        /// <summary>
        /// Builds a data-only payload in which every value is a string, so Id is converted with
        /// ToString. Subject and body hold the same text the iPhone handlers use as alert title and
        /// body.
        /// </summary>
        private Dictionary<string,string> GetFCMMessage(CookedESPAInfo n)
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            string subject = System.Configuration.ConfigurationManager.AppSettings["NotificationSubject"];
            string messageText = ApplePush.GetNotificationMessage(n);
            retVal["subject"] = subject;
            retVal["body"] = messageText;


            retVal["L"] = n.Line;
            retVal["M"] = n.Melder;
            retVal["T"] = n.Type;
            retVal["i"] = n.Info;
            retVal["d"] = n.AlarmDate;
            retVal["l"] = n.Location;
            retVal["id"] = n.Id.ToString();

            return retVal;
        }

        public void SetConfig(ConfigInformation c)
        {
            // The app is recreated only when the Id changes, so repeated SetConfig calls with the
            // same Id keep it.
            if (c.FirebaseInfo != null && loadedVersion != c.FirebaseInfo.Id)
            {
                // This is set before creation is tried, so a failed creation is not retried for
                // the same Id, and its error goes only to the console.
                loadedVersion = c.FirebaseInfo.Id;
                try
                {
                    // The existing default app is deleted first, because FirebaseApp.Create will
                    // not create a second default app.
                    if (firebaseApp != null)
                        firebaseApp.Delete();
                    firebaseApp = FirebaseApp.Create(new AppOptions()
                    {
                        Credential = GoogleCredential.FromJson(Encoding.UTF8.GetString(Convert.FromBase64String(c.FirebaseInfo.Config))),
                    });
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            // Only phones whose type is exactly Android are kept; phones with a null or empty type
            // are left to the iPhone handlers.
            phones.Clear();
            foreach (Phone phone in c.Phones)
                if (phone.Type != null && phone.Type.Equals("Android"))
                    phones[phone.Id] = phone;
        }

        public void ComCompleted()
        {

        }
    }

}
