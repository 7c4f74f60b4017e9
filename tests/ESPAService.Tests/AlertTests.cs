using System.Threading;
using Xunit;

namespace ESPAService.Tests
{
    [Collection("service")]
    public class AlertTests
    {
        private readonly ServiceFixture fixture;

        public AlertTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The same text can get a different type from its call type: "Absch. Grp 7" gives
        /// Anschaltung at 1, Störung at 2 and Abschaltung at 3. "Grp 31/4 Rauch" has no leading
        /// keyword, so it becomes a Störung with detector "4 Rauch", the whole text as location and
        /// null info. "012" comes back as line "12".
        /// </summary>
        [Theory]
        [InlineData("Feuer Grp 12/3", "1", "Alarm", "12", "3", "Treppenhaus Nord", "Rauchmelder")]
        [InlineData("Absch. Grp 7", "1", "Anschaltung", "7", null, "Lager Halle 2", "Handmelder")]
        [InlineData("Absch. Grp 7", "3", "Abschaltung", "7", null, "Lager Halle 2", "Handmelder")]
        [InlineData("Absch. Grp 7", "2", "Störung", "7", null, "Lager Halle 2", "Handmelder")]
        [InlineData("Stoer Grp 012/1", "1", "Störung", "12", "1", "Treppenhaus Nord", "Rauchmelder")]
        [InlineData("Voralarm Grp 12/2", "1", "Voralarm", "12", "2", "Treppenhaus Nord", "Rauchmelder")]
        [InlineData("Grp 31/4 Rauch", "1", "Störung", "31", "4 Rauch", "Grp 31/4 Rauch", null)]
        public void DisplayTextDecidesTypeLineAndDetector(string text, string callType, string type, string line,
            string melder, string location, string info)
        {
            var reports = StandIns.Records("report").Count;
            var mark = StandIns.LogMark();
            fixture.Handler.HandleEvent(StandIns.Message(text, callType));

            var report = StandIns.WaitFor("report", reports)[0];
            Assert.Equal(type, (string)report["type"]);
            Assert.Equal(line, (string)report["linie"]);
            Assert.Equal(melder, (string)report["melder"]);
            Assert.Equal(location, (string)report["location"]);
            Assert.Equal(info, (string)report["info"]);
            Assert.NotNull(report["alarmDate"]);
            Assert.NotNull(report["id"]);
            // "Alarmdaten unklar" is only expected for a Störung that did not come from a "Stoer "
            // text: the call type 2 case and the bare "Grp 31/4 Rauch".
            if (type == "Störung" && !text.StartsWith("Stoer "))
            {
                StandIns.WaitForLog("Alarmdaten unklar", mark);
            }
        }

        [Fact]
        public void IgnoredLineSendsNothing()
        {
            var reports = StandIns.Records("report").Count;
            var printed = StandIns.Records("printer").Count;
            fixture.Handler.HandleEvent(StandIns.Message("Feuer Grp 99/1"));
            // A message that should send nothing gives the test no record to wait for, so it
            // sleeps three seconds before comparing the counts.
            Thread.Sleep(3000);
            Assert.Equal(reports, StandIns.Records("report").Count);
            Assert.Equal(printed, StandIns.Records("printer").Count);
        }

        [Fact]
        public void ReportRefusedForWrongPasswordIsLogged()
        {
            var refused = StandIns.Records("report-refused").Count;
            var mark = StandIns.LogMark();
            StandIns.SetSetting("ConfigPass", "wrong");
            try
            {
                fixture.Handler.HandleEvent(StandIns.Message("Stoer Grp 7"));
                StandIns.WaitFor("report-refused", refused);
                StandIns.WaitForLog("Could not send alert to server", mark);
            }
            finally
            {
                // The password is restored in finally because the tests in the "service"
                // collection share one service, and a failed wait would otherwise leave the wrong
                // password set for them.
                StandIns.SetSetting("ConfigPass", "bma-secret");
            }
        }
    }
}
