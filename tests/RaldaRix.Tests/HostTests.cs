using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using AcadHost;
using Newtonsoft.Json.Linq;
using RaldaRix.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaRix.Tests
{
    /// <summary>
    /// Parallel runs are off for the whole assembly: the tests share one TestService, process
    /// environment variables and fixed files such as events.log.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Two rooms that share the wall at x = 4000: a closed 4000 × 3000 mm polyline (12 m²) and
        /// four lines closing a 3000 × 3000 mm room (9 m²).
        /// </summary>
        internal const string TwoRooms = @"{ ""units"": ""Millimeters"", ""layers"": [ { ""name"": ""WALLS"" } ], ""entities"": [
  { ""type"": ""polyline"", ""layer"": ""WALLS"", ""closed"": true, ""vertices"": [[0,0],[4000,0],[4000,3000],[0,3000]] },
  { ""type"": ""line"", ""layer"": ""WALLS"", ""start"": [4000,0], ""end"": [7000,0] },
  { ""type"": ""line"", ""layer"": ""WALLS"", ""start"": [7000,0], ""end"": [7000,3000] },
  { ""type"": ""line"", ""layer"": ""WALLS"", ""start"": [7000,3000], ""end"": [4000,3000] },
  { ""type"": ""line"", ""layer"": ""WALLS"", ""start"": [4000,3000], ""end"": [4000,0] } ] }";

        /// <summary>A host on a drawing written from JSON, with both plug-ins loaded; prompt answers come from <paramref name="input"/>.</summary>
        internal static Host Start(string drawingJson, StringWriter output, string input = "")
        {
            TestService.Start();
            var host = new Host(new StringReader(input), output);
            string path = null;
            // With no JSON the host opens without a drawing file.
            if (drawingJson != null)
            {
                path = Path.Combine(TestService.Root, Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(path, drawingJson);
            }
            host.Open(path);
            // Both assemblies are loaded, so the legacy commands and the RaldaRix ones are
            // registered together.
            host.NetLoad(typeof(ValviVex.LegacyEntry).Assembly);
            host.NetLoad(typeof(RaldaRix.AppInit).Assembly);
            return host;
        }

        [Fact]
        public void LegacyCommandsPrintTheNotice()
        {
            var output = new StringWriter();
            var host = Start(null, output);
            host.Execute("LANRETIA");
            host.Execute("LANRETIA_CHAT");
            // Split gives one more piece than there are matches, so 2 means the notice printed
            // once per command.
            Assert.Equal(2, output.ToString().Split(new[] { "Lanretia Legacy track is active" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void LoadingRunsTheDeferredStartAndTerminateRunsBothShutdownSteps()
        {
            var output = new StringWriter();
            var host = Start(TwoRooms, output);
            Assert.Contains("Loaded RaldaRix (RibbonInit)", output.ToString());
            Assert.True(LanretiaStartupCoordinator.IsUiReady);
            Assert.True(LanretiaBootstrap.IsInitialized);

            host.Execute("LANRETIA_LOGGER_INIT");
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanretia", "telemetry", "events.log");
            var usage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanretia", "usage");
            // The usage folder is removed first, so any files found in it were written during
            // shutdown.
            if (Directory.Exists(usage)) Directory.Delete(usage, true);
            host.Shutdown();

            Assert.NotEmpty(Directory.GetFiles(usage));
            // After Terminate the logger stays stopped: a command on a newly opened drawing adds
            // no log lines.
            var lines = File.ReadAllLines(log).Length;
            host.Open(null);
            host.Execute("LANRETIA");
            Assert.Equal(lines, File.ReadAllLines(log).Length);
        }

        [Fact]
        public void LoggerWritesTypedCommandsAndSendsThemToTheService()
        {
            var output = new StringWriter();
            var host = Start(null, output);
            host.Execute("LANRETIA_LOGGER_INIT");
            host.Execute("LANRETIA_CHAT");
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanretia", "telemetry", "events.log");
            // Log lines are written in the background; this waits up to 50 × 100 ms for the
            // command's end event.
            for (int i = 0; i < 50 && !File.ReadAllLines(log).Select(JObject.Parse).Any(j => (string)j["command"] == "LANRETIA_CHAT" && (string)j["phase"] == "end"); i++)
                Thread.Sleep(100);
            Assert.Contains(File.ReadAllLines(log).Select(JObject.Parse), j => (string)j["command"] == "LANRETIA_CHAT" && (string)j["phase"] == "end");

            JArray sent = null;
            // Up to 40 rounds of 500 ms, running a command each round; GET /telemetry/ingest
            // returns the events the service has received so far.
            for (int i = 0; i < 40 && !(sent?.Any(e => e.ToString().Contains("LANRETIA_CHAT")) ?? false); i++)
            {
                // Each command's events may start a flush too (at most one every 5 s).
                Thread.Sleep(500);
                host.Execute("LANRETIA");
                using (var http = new HttpClient())
                    sent = (JArray)JObject.Parse(http.GetStringAsync(TestService.BaseUrl + "/telemetry/ingest").Result)["events"];
            }
            Assert.Contains(sent, e => e.ToString().Contains("LANRETIA_CHAT"));
            host.Shutdown();
        }
    }
}
