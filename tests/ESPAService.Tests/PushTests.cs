using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ESPAService.Tests
{
    [Collection("service")]
    public class PushTests
    {
        /// <summary>
        /// This is the device token expected in the APNs path. The other iPhone in the tests uses a
        /// token of 64 'f' characters.
        /// </summary>
        private const string IPhone = "a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90";
        private readonly ServiceFixture fixture;

        public PushTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Sends the 12/3 alarm and returns the first apns record waited for from the count sent.
        /// </summary>
        private JObject AlarmToApns(int sent)
        {
            fixture.Handler.HandleEvent(StandIns.Message("Feuer Grp 12/3"));
            return StandIns.WaitFor("apns", sent)[0];
        }

        [Fact]
        public void AlarmReachesOnlyTheIPhonesThatWantIt()
        {
            var sent = StandIns.Settled("apns");
            var request = AlarmToApns(sent);
            Assert.Equal("/3/device/" + IPhone, (string)request["path"]);
            Assert.Equal(200, (int)request["status"]);
            Assert.Equal("bearer apns-bearer-config", (string)request["headers"]["Authorization"]);
            var body = (JObject)request["body"];
            Assert.Equal("BMA-Info Alarmierung", (string)body["aps"]["alert"]["title"]);
            Assert.Equal("Alarm Linie 12 Treppenhaus Nord", (string)body["aps"]["alert"]["body"]);
            Assert.Equal("alarm.wav", (string)body["aps"]["sound"]);
            Assert.Equal(new[] { "12", "3", "Alarm", "Rauchmelder", "Treppenhaus Nord" },
                new[] { "L", "M", "T", "i", "l" }.Select(k => (string)body[k]));
            Assert.Equal(JTokenType.Integer, body["id"].Type);
            Assert.NotNull(body["d"]);
            Assert.Equal(sent + 1, StandIns.Settled("apns"));
        }

        [Fact]
        public void QuotesAndBackslashesInTheTextAreEscaped()
        {
            // The quotes and backslash must come back unchanged both in the alert body and in "l",
            // which here holds the whole text.
            var text = "Feuer Grp 5/1 \"Nord\" C:\\";
            var sent = StandIns.Settled("apns");
            fixture.Handler.HandleEvent(StandIns.Message(text));
            var body = (JObject)StandIns.WaitFor("apns", sent)[0]["body"];
            Assert.Equal("Alarm Linie 5 " + text, (string)body["aps"]["alert"]["body"]);
            Assert.Equal(text, (string)body["l"]);
        }

        [Fact]
        public void ConfigWithoutPushSectionKeepsTokenAndReplacesPhones()
        {
            // The test writes config.cache, encrypted, from the repo config with ApplePushInfo
            // removed and the second phone made to want alarms. It then sets ConfigURL to loopback
            // port 1, so the config that is loaded is expected to be the one in that cache.
            var config = JObject.Parse(File.ReadAllText(Path.Combine(StandIns.Repo, "stubs", "data", "config.json")));
            config.Remove("ApplePushInfo");
            config["Phones"][1]["SendAlarm"] = true;
            File.WriteAllText("config.cache", EspaEventHandler.Encrypt(config.ToString()));
            StandIns.SetSetting("ConfigURL", "http://127.0.0.1:1/config");
            try
            {
                fixture.Handler.LoadConfigInfo();
                var sent = StandIns.Settled("apns");
                fixture.Handler.HandleEvent(StandIns.Message("Feuer Grp 12/3"));
                // Two requests are now expected, one of them to the 'f' token, and both still
                // carry the bearer token from the config loaded earlier.
                var requests = StandIns.WaitFor("apns", sent, 2);
                Assert.Contains(requests, r => (string)r["path"] == "/3/device/" + new string('f', 64));
                Assert.All(requests, r => Assert.Equal("bearer apns-bearer-config", (string)r["headers"]["Authorization"]));
            }
            finally
            {
                // Restoring the URL and reloading puts the normal config back for the other tests.
                StandIns.SetSetting("ConfigURL", "http://127.0.0.1:8081/config");
                fixture.Handler.LoadConfigInfo();
            }
        }

        [Fact]
        public void TokenFromMqttIsBearerOfNextRequest()
        {
            fixture.WaitForMqtt();
            try
            {
                // The token published on token/bmaInfo has no record to wait for, so the test
                // sleeps a second before the alarm. The finally reload brings back the token from
                // the config.
                StandIns.Publish("token/bmaInfo", "apns-bearer-mqtt");
                Thread.Sleep(1000);
                Assert.Equal("bearer apns-bearer-mqtt", (string)AlarmToApns(StandIns.Settled("apns"))["headers"]["Authorization"]);
            }
            finally
            {
                fixture.Handler.LoadConfigInfo();
            }
        }

        [Fact]
        public void AlarmReachesAndroidAsDataMessage()
        {
            var sent = StandIns.Records("fcm").Count;
            fixture.Handler.HandleEvent(StandIns.Message("Feuer Grp 12/3"));
            var request = StandIns.WaitFor("fcm", sent)[0];
            Assert.Equal(200, (int)request["status"]);
            // The Android message goes to the known token, with the same short keys in data as the
            // APNs body.
            Assert.Equal("fcm-android-known-1", (string)request["message"]["token"]);
            var data = request["message"]["data"];
            Assert.Equal("BMA-Info Alarmierung", (string)data["subject"]);
            Assert.Equal("Alarm Linie 12 Treppenhaus Nord", (string)data["body"]);
            Assert.Equal(new[] { "12", "3", "Alarm", "Rauchmelder", "Treppenhaus Nord" },
                new[] { "L", "M", "T", "i", "l" }.Select(k => (string)data[k]));
            Assert.NotNull(data["d"]);
            Assert.NotNull(data["id"]);
        }

        [Fact]
        public void UnknownTokensArePublishedAsCommunicationErrors()
        {
            fixture.WaitForMqtt();
            var errors = StandIns.Subscribe("BMAInfo/CommunicationError", 2,
                    () => fixture.Handler.HandleEvent(StandIns.Message("Stoer Grp 12/1")))
                .Select(l => JObject.Parse(l.Substring(l.IndexOf(' ') + 1))).ToList();

            var apple = errors.Single(e => (string)e["Token"] == new string('f', 64));
            Assert.Contains("BadDeviceToken", (string)apple["ErrorMessage"]);
            Assert.Equal("Störung", (string)apple["CookedESPAInfo"]["Type"]);
            Assert.Single(errors, e => (string)e["Token"] == "fcm-android-unknown-2");
        }

        [Fact]
        public void TypeNoAndroidWantsIsLogged()
        {
            var mark = StandIns.LogMark();
            // For a Voralarm, only the log line "No Android device found" is checked.
            fixture.Handler.HandleEvent(StandIns.Message("Voralarm Grp 12/2"));
            StandIns.WaitForLog("No Android device found", mark);
        }
    }
}
