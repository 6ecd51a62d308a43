using System;
using System.Collections.Generic;
using System.IO;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void NewerVersionIsOfferedUntilDismissed()
        {
            TestService.Start();
            PreferencesService.Initialize("update-tests");
            PreferencesService.SetKv(PluginUpdateCoordinator.DismissedVersionKey, "");

            var offer = PluginUpdateCoordinator.CheckAsync().Result;
            Assert.Equal("1.2.0", offer.Version);
            Assert.Contains("1.2.0", offer.Notes);
            Assert.Equal(TestService.BaseUrl + "/plugin/download/1.2.0", offer.Url);

            PluginUpdateCoordinator.RecordDismissed("1.2.0");
            // Once a version is dismissed, the same version is no longer offered.
            Assert.Null(PluginUpdateCoordinator.CheckAsync().Result);
        }

        [Fact]
        public void DownloadSavesInstallerReportingProgressTo100()
        {
            TestService.Start();
            var seen = new List<int>();
            // SyncProgress records each report as it happens, so the values can be checked as soon
            // as the download returns.
            var path = InstallerClient.DownloadAsync(TestService.BaseUrl + "/plugin/download/1.2.0", new SyncProgress(seen)).Result;
            Assert.StartsWith("Lanretia installer 1.2.0", File.ReadAllText(path));
            // More than one report shows progress came in steps, not only as a single final value.
            Assert.True(seen.Count > 1);
            Assert.Equal(100, seen[seen.Count - 1]);
        }

        [Fact]
        public void NothingIsOfferedForTheRunningVersionOrWithoutTheService()
        {
            TestService.Start();
            var port = TestService.FreePort();
            // A second server whose latest version equals the running one, so it has nothing newer
            // to offer.
            var same = new LanretiaServer.Server(port, AutoUpdateService.GetCurrentVersion(), TestService.Outbox);
            same.RegisterAreas();
            new System.Threading.Thread(same.Run) { IsBackground = true }.Start();
            var saved = Environment.GetEnvironmentVariable("LANRETIA_UPDATE_BASE");
            try
            {
                Environment.SetEnvironmentVariable("LANRETIA_UPDATE_BASE", "http://127.0.0.1:" + port);
                // Gives the background server time to start listening before the check.
                System.Threading.Thread.Sleep(200);
                Assert.Null(PluginUpdateCoordinator.CheckAsync().Result);
                // A free port with nothing listening: an unreachable service yields null, not an
                // exception.
                Environment.SetEnvironmentVariable("LANRETIA_UPDATE_BASE", "http://127.0.0.1:" + TestService.FreePort());
                Assert.Null(PluginUpdateCoordinator.CheckAsync().Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANRETIA_UPDATE_BASE", saved);
                same.Stop();
            }
        }

        private sealed class SyncProgress : IProgress<int>
        {
            private readonly List<int> _seen;
            public SyncProgress(List<int> seen) { _seen = seen; }
            /// <summary>
            /// Reports may arrive from other threads, hence the lock.
            /// </summary>
            public void Report(int value) { lock (_seen) _seen.Add(value); }
        }
    }
}
