/*
 * Drives SerialCom end to end over a socat pty pair. A Python panel script talks to the service's
 * serial port on the other end. The test checks the handshake transcript the panel prints and the
 * report records that the shared fixture handler produces from the frames.
 */
using Xunit;

namespace ESPAService.Tests
{
    /// <summary>
    /// Tests in the "service" collection share one ServiceFixture and run one after another, so
    /// their ComPort changes don't overlap.
    /// </summary>
    [Collection("service")]
    public class SerialLinkTests
    {
        private readonly ServiceFixture fixture;

        public SerialLinkTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Arguments are passed through unquoted, so message text must carry its own quotes.
        /// </summary>
        private static string Panel(string tty, string args) =>
            StandIns.Run("python3", "stubs/panel.py --tty " + tty + " " + args);

        [Fact]
        public void PanelIsAnsweredAndItsFramesBecomeAlerts()
        {
            var socat = StandIns.PtyPair(out var service, out var panel);
            StandIns.SetSetting("ComPort", service);
            // This is the baseline count: with 5 earlier reports, WaitFor("report", 5)[0] is the
            // sixth, the first from this test.
            var reports = StandIns.Records("report").Count;
            // Not disposed: that would dispose the shared handler too, as the service's stop does.
            var serialCom = new SerialCom(fixture.Handler, fixture.Log);
            try
            {
                // The exact transcript checks the whole exchange in order: select and frame each
                // get ACK, nothing follows the end, and the poll gets EOT.
                Assert.Equal("select: ACK\nframe: ACK\nend: (nothing)\npoll: EOT\n", Panel(panel, "\"Feuer Grp 12/3\""));
                var alarm = StandIns.WaitFor("report", reports)[0];
                Assert.Equal("Alarm", (string)alarm["type"]);
                Assert.Equal("12", (string)alarm["linie"]);
                Assert.Equal("3", (string)alarm["melder"]);

                // A bad BCC is refused and its frame dropped: the repeated frame is read alone.
                Assert.Contains("frame: US NAK\n", Panel(panel, "--bad-bcc --no-poll \"Feuer Grp 7/1\""));
                Assert.Contains("frame: ACK\n", Panel(panel, "\"Stoer Grp 12/1\""));
                // The count starts from the same baseline and waits for two new records. The
                // dropped bad-BCC frame adds none, so index 0 is the alarm and index 1 is the
                // "Stoer Grp 12/1" fault.
                var fault = StandIns.WaitFor("report", reports, 2)[1];
                Assert.Equal("Störung", (string)fault["type"]);
                Assert.Equal("1", (string)fault["melder"]);
            }
            finally
            {
                // These steps run even when an assert fails, and they put ComPort back to the path
                // the other tests also restore.
                serialCom.ClosePort();
                socat.Kill();
                StandIns.SetSetting("ComPort", "/tmp/espa/service.tty");
            }
        }
    }
}
