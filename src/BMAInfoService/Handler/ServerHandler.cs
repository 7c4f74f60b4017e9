/*
 * Sends each alert to a configured HTTP endpoint as a query string, with Basic authentication
 * built from the ConfigUser and ConfigPass app settings. Nothing is sent until SetConfig provides
 * a target URL, and failures are logged rather than thrown.
 */
using ESPAService;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace BMAInfoService.Handler
{
    class ServerHandler : IAlertHandler
    {
        /// <summary>
        /// Null until SetConfig; while null, alerts are ignored.
        /// </summary>
        private string serverURL = null;
        private readonly Log log;

        public ServerHandler(Log log)
        {
            this.log = log;
        }

        public void HandleAlert(CookedESPAInfo e)
        {
            try
            {
                if (serverURL != null)
                {
                    // Empty or null fields are left out, e.g. only a date and line give
                    // "?alarmDate=...&linie=...".
                    WebRequest request = WebRequest.Create(serverURL +
                        AddField("alarmDate", e.AlarmDate, true) +
                        AddField("info", e.Info, false) +
                        AddField("linie", e.Line, false) +
                        AddField("melder", e.Melder, false) +
                        AddField("location", e.Location, false) +
                        AddField("type", e.Type, false) +
                        AddField("id", e.Id.ToString(), false));

                    var authString = ConfigurationManager.AppSettings["ConfigUser"] +
                        ":" + ConfigurationManager.AppSettings["ConfigPass"];
                    var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(authString));
                    var authorizationHeader = "Basic " + credentials;
                    request.Headers.Add("Authorization", authorizationHeader);
                    // The response body is read and discarded; an error status throws from
                    // GetResponse and lands in the catch below.
                    using (StreamReader reader =
                        new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8))
                    {
                        reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not send alert to server \n" + ex.ToString(), Log.ID_DATA,
                    Log.CATEGORY_DATA);
            }
        }

        public void SetConfig(ConfigInformation c)
        {
            this.serverURL = c.BMAInfoTarget;
        }

        /// <summary>
        /// Returns an empty string for null or empty content; AddField("linie", "12 A", false)
        /// gives "&amp;linie=12+A".
        /// </summary>
        private static string AddField(string field, string content, bool first)
        {
            string ret = "";
            if (content != null && content.Length > 0)
            {
                ret = (first ? "?" : "&") + field + "=" + HttpUtility.UrlEncode(content);
            }

            return ret;
        }

        public void ComCompleted()
        {

        }
    }
}
