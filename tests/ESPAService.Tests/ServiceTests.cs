using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ESPAService.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StartLoadsConfigSchedulesReloadOpensPortAndStopCloses()
        {
            var socat = StandIns.PtyPair(out var service, out _);
            StandIns.SetSetting("ComPort", service);
            var configs = StandIns.Records("config").Count;
            // Waits until printer records stop growing, so a job left over from earlier isn't
            // taken for this test page.
            var printed = StandIns.Settled("printer");
            var mark = StandIns.LogMark();
            try
            {
                using (var espaService = new ESPAService())
                {
                    // OnStart is protected on ServiceBase, so it is reached as a non-public
                    // instance method with an empty argument array.
                    typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(espaService, new object[] { new string[0] });
                    StandIns.WaitForLog("ESPA Service: Start BUILD Version", mark);
                    StandIns.WaitForLog("Serial port " + service + " opened", mark);
                    // Loaded once by the handler and once more by the Quartz job that fires at start.
                    StandIns.WaitFor("config", configs, 2);
                    // PrintMessageOnStartup prints a test page.
                    var job = (string)StandIns.WaitFor("printer", printed)[0]["file"];
                    // pdftotext with "-" writes the page text to stdout, which Run returns.
                    Assert.Contains("TestPage / TestMelder", StandIns.Run("pdftotext", job + " -"));
                    typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(espaService, null);
                    StandIns.WaitForLog("ESPA Service: Stop", mark);
                }
            }
            finally
            {
                socat.Kill();
                StandIns.SetSetting("ComPort", "/tmp/espa/service.tty");
            }
        }

        [Fact]
        public void ConfigIsLoadedWithAuthCachedEncryptedAndUsedFromCacheWhenServerIsDown()
        {
            var configs = StandIns.Records("config").Count;
            // Deleting the cache first means the file read below was written by this load.
            var cache = Path.Combine(Directory.GetCurrentDirectory(), "config.cache");
            File.Delete(cache);
            fixture.Handler.LoadConfigInfo();

            var got = StandIns.WaitFor("config", configs)[0];
            Assert.True((bool)got["auth"]);
            // The recorded version must equal the assembly version of the code under test.
            Assert.Equal(typeof(EspaEventHandler).Assembly.GetName().Version.ToString(), (string)got["ServiceVersion"]);
            var cached = File.ReadAllText(cache);
            // The key is absent from the raw file but readable after Decrypt, which shows the
            // cache is stored encrypted.
            Assert.DoesNotContain("MqttMainTopic", cached);
            Assert.Equal("BMAInfo", (string)JObject.Parse(EspaEventHandler.Decrypt(cached))["MqttMainTopic"]);

            var mark = StandIns.LogMark();
            // Nothing listens on loopback port 1, so loading fails and falls back to the cache.
            StandIns.SetSetting("ConfigURL", "http://127.0.0.1:1/config");
            try
            {
                fixture.Handler.LoadConfigInfo();
                StandIns.WaitForLog("Using old config values", mark);
                // With the server still unreachable and the cache gone, no config source is left.
                File.Delete(cache);
                fixture.Handler.LoadConfigInfo();
                StandIns.WaitForLog("No config availabe", mark);
            }
            finally
            {
                // Restores the URL and reloads so the shared handler ends with fresh config for
                // later tests.
                StandIns.SetSetting("ConfigURL", "http://127.0.0.1:8081/config");
                fixture.Handler.LoadConfigInfo();
            }
        }
    }
}
