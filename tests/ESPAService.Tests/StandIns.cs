using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ESPAService.Tests
{
    /// <summary>
    /// Reaches what stubs/start brings up: the stand-ins' records, the broker, the panel script,
    /// and the event log of this test process.
    /// </summary>
    internal static class StandIns
    {
        public static readonly string State = Environment.GetEnvironmentVariable("ESPA_STATE") ?? "/tmp/espa";
        public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly string EventLogDir = Path.Combine(State, "testlog", Guid.NewGuid().ToString("N"));

        static StandIns()
        {
            // Mono writes Log's entries to this folder, one file each.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            // Mono's System.Web puts its own config system in place on first use; in a test host
            // that one finds no appSettings, so the test's own is put back.
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var own = ConfigurationManager.AppSettings.Count > 0 ? field.GetValue(null) : null;
            System.Web.HttpUtility.UrlEncode("a b");
            field.SetValue(null, own);
        }

        private static string FindRepo(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "stubs", "panel.py"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static Log NewLog() => new Log();

        public static List<JObject> Records(string name)
        {
            var file = Path.Combine(State, "records", name + ".jsonl");
            return File.Exists(file) ? File.ReadAllLines(file).Select(JObject.Parse).ToList() : new List<JObject>();
        }

        /// <summary>The count of records once the stand-in has had nothing new for a second.</summary>
        public static int Settled(string name)
        {
            var count = Records(name).Count;
            while (true)
            {
                Thread.Sleep(1000);
                var now = Records(name).Count;
                if (now == count) return count;
                count = now;
            }
        }

        /// <summary>Waits until the stand-in has recorded count entries after the first from.</summary>
        public static List<JObject> WaitFor(string name, int from, int count = 1, int seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            List<JObject> all;
            while ((all = Records(name)).Count < from + count && DateTime.Now < end) Thread.Sleep(100);
            Assert.True(all.Count >= from + count, name + ": expected " + count + " new record(s)");
            return all.Skip(from).ToList();
        }

        public static int LogMark() => EventLogText().Count;

        public static string WaitForLog(string text, int since, int seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            string found;
            while ((found = EventLogText().Skip(since).FirstOrDefault(t => t.Contains(text))) == null && DateTime.Now < end)
                Thread.Sleep(100);
            Assert.True(found != null, "event log: '" + text + "' expected");
            return found;
        }

        private static List<string> EventLogText()
        {
            var dir = Path.Combine(EventLogDir, "BMAService");
            if (!Directory.Exists(dir)) return new List<string>();
            return Directory.GetFiles(dir, "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(File.ReadAllText).ToList();
        }

        /// <summary>
        /// Changes a setting for this process: Mono builds AppSettings anew on each read from the
        /// configuration it loaded once, so the change goes there.
        /// </summary>
        public static void SetSetting(string key, string value)
        {
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            config.AppSettings.Settings[key].Value = value;
        }

        public static string Run(string file, string args, int seconds = 30)
        {
            using (var p = Start(file, args))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                Assert.True(p.WaitForExit(seconds * 1000), file + " did not end");
                return output.Result;
            }
        }

        public static Process Start(string file, string args)
        {
            return Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Repo
            });
        }

        /// <summary>A null-modem pair of ptys; the caller kills the process.</summary>
        public static Process PtyPair(out string service, out string panel)
        {
            var dir = Path.Combine(State, "pty-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            service = Path.Combine(dir, "service");
            panel = Path.Combine(dir, "panel");
            var socat = Start("socat", "pty,raw,echo=0,link=" + service + " pty,raw,echo=0,link=" + panel);
            for (var i = 0; i < 50 && !File.Exists(panel); i++) Thread.Sleep(100);
            return socat;
        }

        private static string BrokerArgs(string topic) =>
            "-h bmaInfo.mqtt-broker.example -p 28882 --cafile " + Path.Combine(State, "ca", "ca.crt") +
            " -u bmaservice -P mqtt-secret -t " + topic;

        /// <summary>Subscribes with mosquitto_sub, runs trigger and returns "topic payload" lines.</summary>
        public static string[] Subscribe(string topic, int count, Action trigger)
        {
            using (var sub = Start("mosquitto_sub", BrokerArgs(topic) + " -v -C " + count + " -W 20"))
            {
                var output = sub.StandardOutput.ReadToEndAsync();
                Thread.Sleep(1000);
                trigger();
                sub.WaitForExit(25000);
                return output.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public static void Publish(string topic, string message)
        {
            Run("mosquitto_pub", BrokerArgs(topic) + " -m " + message);
        }

        /// <summary>An ESPA message as ESPAByteReceiver hands it on: blocks 1 to 6.</summary>
        public static ESPAInfo Message(string text, string callType = "1")
        {
            var info = new ESPAInfo();
            foreach (var data in new[] { "1", text, "1", callType, "1", null })
            {
                info.ESPAInfoData.Add(new ESPAInfoData
                {
                    DataIdentifier = Encoding.ASCII.GetBytes((info.ESPAInfoData.Count + 1).ToString()),
                    Data = data == null ? null : Encoding.ASCII.GetBytes(data)
                });
            }
            return info;
        }
    }

    /// <summary>One EspaEventHandler as the service builds it, shared by the tests in the collection.</summary>
    public class ServiceFixture : IDisposable
    {
        public readonly Log Log = StandIns.NewLog();
        public readonly EspaEventHandler Handler;

        public ServiceFixture()
        {
            Handler = new EspaEventHandler(Log);
        }

        /// <summary>The handler connects to the broker on its 15 s timer.</summary>
        public void WaitForMqtt()
        {
            var handler = typeof(EspaEventHandler).GetField("mqttHandler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Handler);
            var client = (MQTTnet.Client.IMqttClient)handler.GetType().GetField("mqttClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(handler);
            for (var i = 0; i < 300 && !client.IsConnected; i++) Thread.Sleep(100);
            Assert.True(client.IsConnected, "not connected to the broker");
        }

        public void Dispose()
        {
            Handler.Dispose();
            Log.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
