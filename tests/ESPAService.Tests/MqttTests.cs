/*
 * These tests check the service's MQTT side: an alarm and the poll status are published under
 * BMAInfo/, and a message on BMAInfo/reconfig makes the service load its config again. Both tests
 * wait for the fixture's MQTT link before doing anything.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ESPAService.Tests
{
    [Collection("service")]
    public class MqttTests
    {
        private readonly ServiceFixture fixture;

        public MqttTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void AlertAndPollStatusArePublished()
        {
            fixture.WaitForMqtt();
            // Each line that comes back is a topic, a space and then the payload. The alarm for
            // 12/3 lands on BMAInfo/Alarm/12 with JSON naming detector 3, and ComCompleted leads
            // to the line "BMAInfo/Status c".
            var lines = StandIns.Subscribe("BMAInfo/#", 2, () =>
            {
                fixture.Handler.HandleEvent(StandIns.Message("Feuer Grp 12/3"));
                fixture.Handler.ComCompleted();
            });

            var alert = lines.Single(l => l.StartsWith("BMAInfo/Alarm/12 "));
            var json = JObject.Parse(alert.Substring("BMAInfo/Alarm/12 ".Length));
            Assert.Equal("3", (string)json["Melder"]);
            Assert.Equal("Treppenhaus Nord", (string)json["Location"]);
            Assert.Contains("BMAInfo/Status c", lines);
        }

        [Fact]
        public void ReconfigMessageLoadsConfigAgain()
        {
            fixture.WaitForMqtt();
            var configs = StandIns.Records("config").Count;
            StandIns.Publish("BMAInfo/reconfig", "now");
            StandIns.WaitFor("config", configs);
        }
    }
}
