using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RaldaRix.Models;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    public class LearningUsageTests
    {
        /// <summary>
        /// Polls up to 100 times at 50 ms (about 5 s), then checks once more, so the result
        /// reflects the state after the last wait.
        /// </summary>
        private static bool Eventually(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
            return done();
        }

        /// <summary>The learning events the stand-in received for <paramref name="user"/>, one list per batch.</summary>
        private static List<JToken[]> Batches(string user)
        {
            using (var http = new HttpClient())
            {
                // Blocks on the request, which is acceptable in a test. Each batch is narrowed to
                // this user's events, and batches left empty are dropped, so events from other
                // tests sharing the service never count.
                var all = (JArray)JObject.Parse(http.GetStringAsync(TestService.BaseUrl + "/learning/events").Result)["batches"];
                return all.Select(b => b["events"].Where(e => (string)e["userId"] == user).ToArray()).Where(b => b.Length > 0).ToList();
            }
        }

        [Fact]
        public void LearningRecordsPersistsSendsAndIsReadBack()
        {
            TestService.Start();
            // A fresh user id per run keeps batches from earlier runs out of the counts below.
            var user = "learner-" + Guid.NewGuid().ToString("N");
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanretia", "learning.json");
            // Removed first so that the file check further down can only pass on what this run
            // writes.
            File.Delete(file);
            var learning = new LearningManager(TestService.BaseUrl);

            // A full batch is sent at once.
            for (int i = 0; i < 100; i++) learning.RecordOperation("vectorize", user, "s1");
            // Exactly one batch shows the 100 operations went out together rather than split.
            Assert.True(Eventually(() => Batches(user).Count == 1));

            // Tolerances that are not numbers must not stop later learning.
            var corrections = new[] { ("tolerance", "wide"), ("tolerance", "narrow"), ("tolerance", "loose"),
                ("layer", "WALLS"), ("layer", "WALLS"), ("layer", "DOORS"), ("tolerance", "0.2"), ("tolerance", "0.3"), ("tolerance", "0.7") };
            foreach (var (kind, value) in corrections)
            {
                learning.RecordCorrection("vectorize", kind, "0.6", value, user, "s1");
                Thread.Sleep(50);
            }

            Assert.Equal("1.1.0", new VersionedModelClient(learning).CheckForUpdateAsync().Result.Version);

            // The queued corrections go out with the final sync on dispose.
            learning.Dispose();
            // The nine corrections stay below a full batch, so only the final sync on dispose
            // sends them.
            Assert.True(Eventually(() => Batches(user).Count == 2));
            Assert.All(Batches(user)[1], e => Assert.Equal("correction", (string)e["eventType"]));
            // All nine arrive, including the three non-numeric tolerances.
            Assert.Equal(corrections.Length, Batches(user)[1].Length);

            // Polled because the file may be written after dispose returns. DOORS is recorded
            // after both WALLS corrections.
            Assert.True(Eventually(() => File.Exists(file) && File.ReadAllText(file).Contains("\"DOORS\"")));
            PreferenceAdapter.LoadSnapshotAsync(user).Wait();
            // WALLS was corrected to twice and DOORS once.
            Assert.Equal("WALLS", PreferenceAdapter.GetLearnedLayer("vectorize"));
            // Only numeric tolerances count: (0.2 + 0.3 + 0.7) / 3 = 0.4. Compared to 6 places
            // because the floating-point sum is not exact.
            Assert.Equal(0.4, PreferenceAdapter.GetLearnedTolerance("vectorize"), 6);
        }

        [Fact]
        public void UsageTotalsPersistSyncUpAndMergeDownByMaximum()
        {
            // The usage file is named after the signed-in account's id, so sign-in must come
            // first.
            ServiceTests.SignedIn("usage@learning.example");
            var tracker = UsageTracker.Instance;
            tracker.LoadAsync().Wait();
            // Totals may already hold counts from earlier runs, so later checks are relative to
            // this snapshot.
            var start = tracker.Current;
            tracker.AddQuery(2);
            tracker.AddTask(1);
            tracker.AddTimeSaved(TimeSpan.FromSeconds(90));
            // Written synchronously so that both the file and the remote copy are current before
            // they are read.
            tracker.PersistCurrentSync();
            var local = tracker.Current;
            Assert.Equal(start.QueriesAnswered + 2, local.QueriesAnswered);

            var usageDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanretia", "usage");
            // The signed-in account's own file.
            var file = Path.Combine(usageDir, AuthenticationService.GetCurrentUserCached().Id + ".json");
            // Includes the 90 seconds just added.
            Assert.Equal(local.TotalSecondsSaved, (double)JObject.Parse(File.ReadAllText(file))["TotalSecondsSaved"], 6);
            var remote = PluginUsageRemoteClient.TryGetRemoteAsync().Result;
            Assert.Equal(local.TotalSecondsSaved, remote.TotalSecondsSaved, 6);
            Assert.Equal(local.QueriesAnswered, remote.QueriesAnswered);

            // Another machine saved more time and ran more tasks, but answered fewer queries.
            PluginUsageRemoteClient.TryPushRemoteAsync(local.TotalSecondsSaved + 1000, 0, local.TasksExecuted + 5).Wait();
            UsageSnapshot shown = null;
            Action<UsageSnapshot> chip = s => shown = s;
            // The event is static, so the handler is removed in finally to keep it from firing in
            // other tests.
            UsageTracker.TotalsChanged += chip;
            try
            {
                tracker.LoadAsync().Wait();
            }
            finally
            {
                UsageTracker.TotalsChanged -= chip;
            }
            // Each field takes the larger of local and remote. Time and tasks come from the
            // remote, which is higher by 1000 and 5.
            Assert.Equal(local.TotalSecondsSaved + 1000, shown.TotalSecondsSaved, 6);
            // The remote pushed 0 queries, so the local count wins.
            Assert.Equal(local.QueriesAnswered, shown.QueriesAnswered);
            Assert.Equal(local.TasksExecuted + 5, shown.TasksExecuted);
        }

        [Fact]
        public void SupportMailWithLogsCarriesTheTelemetryLog()
        {
            TestService.Start();
            // Writes the telemetry.start line carrying this session's id, which the zip must
            // contain.
            Telemetry.Start();
            var message = "Logs attached " + Guid.NewGuid().ToString("N");
            var sent = new SupportEmailClient(new AiClient(TestService.BaseUrl)).SendAsync("logs@learning.example", "Lou", message, null, true, null, CancellationToken.None).Result;
            Assert.True(sent.Success, sent.Error);
            using (var zip = new ZipArchive(File.OpenRead(Path.Combine(ServiceTests.MailFolder(message), "logs.zip"))))
            {
                // Matching the session id proves the attached log is from this process.
                Assert.Contains(zip.Entries, e => new StreamReader(e.Open()).ReadToEnd().Contains("\"session\":\"" + Telemetry.SessionId + "\",\"event\":\"telemetry.start\""));
            }
        }

        [Fact]
        public void UnobservedFailureOnAPoolThreadIsReported()
        {
            LanretiaBootstrap.EnsureInitialized();
            var marker = Guid.NewGuid().ToString("N");
            var reported = new List<string>();
            // Locked because the error may be raised on the finalizer thread while the test thread
            // reads the list.
            Action<string> onError = m => { lock (reported) reported.Add(m); };
            AutoCadMainThread.UnhandledError += onError;
            try
            {
                FailOnPoolThread(marker);
                Assert.True(Eventually(() =>
                {
                    // A faulted task's unobserved exception is raised only when the task is
                    // finalized, so collection and finalization are forced on each poll.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    lock (reported) return reported.Any(m => m.Contains(marker));
                }));
            }
            finally
            {
                AutoCadMainThread.UnhandledError -= onError;
            }
        }

        /// <summary>
        /// Not inlined, so the tasks become unreachable once this method returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FailOnPoolThread(string message)
        {
            // Several tasks, since Mono's conservative collector may keep one of them alive.
            for (int i = 0; i < 10; i++)
            {
                // Waiting on IsCompleted does not observe the exception. Neither Wait nor Result
                // is used, so the failure stays unobserved.
                var task = Task.Run(() => throw new InvalidOperationException(message));
                while (!task.IsCompleted) Thread.Sleep(10);
            }
        }
    }
}
