/*
 * Keeps one process-wide set of usage counters in memory, stores it per account as JSON under the
 * roaming application data folder, and keeps it in step with the remote usage endpoint. LoadAsync
 * picks the file for the current account and rebases the in-memory counts on it, keeping
 * increments made during the read, then raises each counter to any higher remote value. The Add
 * methods change counts under _gate, then arm a debounced disk write (500 ms) and, when signed in,
 * a debounced remote push (2 s), each run on a timer thread. PersistCurrentSync does both at once,
 * synchronously.
 */
using Newtonsoft.Json;
using RaldaRix.Models;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    /// <summary>
    /// Aggregated usage: user-specific JSON under %APPDATA%\Lanretia\usage\ and GET /api/v1/plugin-usage.
    /// </summary>
    public sealed class UsageTracker
    {
        private static readonly Lazy<UsageTracker> _lazy = new Lazy<UsageTracker>(() => new UsageTracker());
        /// <summary>
        /// This gate is static, so overlapping LoadAsync calls, such as repeated
        /// NotifyAccountContextChanged, run one at a time.
        /// </summary>
        private static readonly SemaphoreSlim LoadGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Guards _current: every read or change of the counters takes this lock, and snapshots
        /// leave it only as copies.
        /// </summary>
        private readonly object _gate = new object();
        private UsageSnapshot _current = new UsageSnapshot
        {
            TotalSecondsSaved = 0d,
            QueriesAnswered = 0,
            TasksExecuted = 0,
            LastUpdatedUtc = DateTime.UtcNow,
            UserId = string.Empty
        };

        private readonly string _dirPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanretia");
        /// <summary>
        /// Stays empty until ResolveUsageFilePath runs, and the flush paths resolve it on demand if
        /// a save comes before any load.
        /// </summary>
        private string _filePath = string.Empty;
        private readonly string _legacyUsagePath;

        private System.Threading.Timer _debounceTimer;
        /// <summary>
        /// SaveAsync sets this flag and the flush that consumes it clears it, so a timer tick with
        /// nothing pending does no write.
        /// </summary>
        private volatile bool _savePending;
        private System.Threading.Timer _remotePushTimer;
        private volatile bool _remotePushPending;

        public static UsageTracker Instance => _lazy.Value;

        /// <summary>Fires when totals change.</summary>
        public static event Action<UsageSnapshot> TotalsChanged;

        private UsageTracker()
        {
            _legacyUsagePath = Path.Combine(_dirPath, "usage.json");
            // Both timers start disarmed (Infinite due time) and fire only after SaveAsync or
            // ScheduleRemotePush arms them. Exceptions in their callbacks are swallowed so that a
            // failing flush does not escape onto the thread pool.
            _debounceTimer = new System.Threading.Timer(_ =>
            {
                try { FlushPending(); } catch { }
            }, null, Timeout.Infinite, Timeout.Infinite);
            _remotePushTimer = new System.Threading.Timer(_ =>
            {
                try { FlushRemotePush(); } catch { }
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>Called after the signed-in account changes so the stored user id matches the active account.</summary>
        public static void NotifyAccountContextChanged()
        {
            // The caller is not blocked, and load failures are swallowed.
            _ = Task.Run(async () =>
            {
                try { await Instance.LoadAsync().ConfigureAwait(false); } catch { }
            });
        }

        /// <summary>
        /// Returns a copy so that callers cannot change the shared counters outside the lock.
        /// </summary>
        public UsageSnapshot Current { get { lock (_gate) { return CopySnapshot(_current); } } }

        private static UsageSnapshot CopySnapshot(UsageSnapshot source)
        {
            return new UsageSnapshot
            {
                TotalSecondsSaved = source.TotalSecondsSaved,
                QueriesAnswered = source.QueriesAnswered,
                TasksExecuted = source.TasksExecuted,
                LastUpdatedUtc = source.LastUpdatedUtc,
                UserId = source.UserId
            };
        }

        public async Task LoadAsync()
        {
            await LoadGate.WaitAsync().ConfigureAwait(false);
            try
            {
                double preReadTotal;
                long preReadQueries;
                long preReadTasks;
                // Counts are sampled before the file read so that any Add calls landing while the
                // read is awaited can be measured and kept.
                lock (_gate)
                {
                    preReadTotal = _current.TotalSecondsSaved;
                    preReadQueries = _current.QueriesAnswered;
                    preReadTasks = _current.TasksExecuted;
                }

                ResolveUsageFilePath();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_filePath) ?? _dirPath);

                    var snap = await TryReadUsageFileAsync(_filePath).ConfigureAwait(false);
                    if (snap == null && File.Exists(_legacyUsagePath))
                        snap = await TryReadUsageFileAsync(_legacyUsagePath).ConfigureAwait(false);

                    lock (_gate)
                    {
                        // Rebases on the file while keeping concurrent increments. For example, if
                        // queries were 3 before the read, two AddQuery calls made it 5, and the
                        // file says 40, the result is 40 + 2 = 42.
                        var deltaSeconds = _current.TotalSecondsSaved - preReadTotal;
                        var deltaQueries = _current.QueriesAnswered - preReadQueries;
                        var deltaTasks = _current.TasksExecuted - preReadTasks;

                        var next = snap ?? new UsageSnapshot();
                        // The user id and timestamp stored in the file are replaced by the active
                        // account's id and the current time.
                        next.UserId = GetMetadataUserId();
                        next.LastUpdatedUtc = DateTime.UtcNow;
                        next.TotalSecondsSaved = next.TotalSecondsSaved + deltaSeconds;
                        if (next.TotalSecondsSaved < 0d) next.TotalSecondsSaved = 0d;
                        next.QueriesAnswered = next.QueriesAnswered + deltaQueries;
                        if (next.QueriesAnswered < 0) next.QueriesAnswered = 0;
                        next.TasksExecuted = next.TasksExecuted + deltaTasks;
                        if (next.TasksExecuted < 0) next.TasksExecuted = 0;
                        _current = next;
                    }
                }
                catch
                {
                    lock (_gate)
                    {
                        // If creating the directory or reading throws, earlier totals are dropped
                        // and only the increments made during this load are kept, clamped at zero.
                        var dSeconds = _current.TotalSecondsSaved - preReadTotal;
                        var dQueries = _current.QueriesAnswered - preReadQueries;
                        var dTasks = _current.TasksExecuted - preReadTasks;

                        _current = new UsageSnapshot
                        {
                            UserId = GetMetadataUserId(),
                            LastUpdatedUtc = DateTime.UtcNow,
                            TotalSecondsSaved = Math.Max(0d, dSeconds),
                            QueriesAnswered = Math.Max(0L, dQueries),
                            TasksExecuted = Math.Max(0L, dTasks)
                        };
                    }
                }

                // The remote merge runs after the local rebase and before notification, so
                // TotalsChanged sees the combined result.
                await MergeRemoteBestEffortAsync().ConfigureAwait(false);
                RaiseTotalsChanged();
            }
            finally
            {
                // Released in finally so that a throwing load cannot leave later loads waiting
                // forever.
                LoadGate.Release();
            }
        }

        private static async Task<UsageSnapshot> TryReadUsageFileAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                // FileShare.ReadWrite | FileShare.Delete lets the read go ahead while another
                // handle writes to or replaces the file.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, true))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                    return JsonConvert.DeserializeObject<UsageSnapshot>(await sr.ReadToEndAsync().ConfigureAwait(false));
            }
            catch
            {
                // An unreadable or unparsable file is copied to .bak before null is returned,
                // because the next save overwrites the original.
                try { File.Copy(path, path + ".bak", overwrite: true); } catch { }
                return null;
            }
        }

        private async Task MergeRemoteBestEffortAsync()
        {
            UsageSnapshot remote;
            try
            {
                // The 5-second token bounds this wait more tightly than the client's own 8-second
                // timeout.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    remote = await PluginUsageRemoteClient.TryGetRemoteAsync(cts.Token).ConfigureAwait(false);
                }
            }
            catch
            {
                return;
            }
            // No token, a non-success status, or any error yields null, and the local totals then
            // stay as they are.
            if (remote == null) return;

            lock (_gate)
            {
                // Takes the maximum per counter, so neither side can lower the other. For example,
                // local 10 queries and remote 25 give 25, while local 30 and remote 25 keep 30.
                _current.TotalSecondsSaved = Math.Max(_current.TotalSecondsSaved, remote.TotalSecondsSaved);
                _current.QueriesAnswered = Math.Max(_current.QueriesAnswered, remote.QueriesAnswered);
                _current.TasksExecuted = Math.Max(_current.TasksExecuted, remote.TasksExecuted);
                _current.UserId = GetMetadataUserId();
                _current.LastUpdatedUtc = DateTime.UtcNow;
            }
        }

        private void ResolveUsageFilePath()
        {
            var dir = Path.Combine(_dirPath, "usage");
            Directory.CreateDirectory(dir);
            // The key is sanitized again here, which changes nothing because SanitizeFileSegment
            // gives the same result when applied twice.
            var key = GetDiskKeyForUsage();
            var fileName = SanitizeFileSegment(key) + ".json";
            _filePath = Path.Combine(dir, fileName);
        }

        /// <summary>
        /// Key order: the account id if it parses as a GUID, then LANRETIA_USER_ID, then "anon-"
        /// plus the Windows account name. Each signed-in account gets its own file.
        /// </summary>
        private static string GetDiskKeyForUsage()
        {
            try
            {
                var user = AuthenticationService.GetCurrentUserCached();
                if (user != null && Guid.TryParse(user.Id, out _))
                    return user.Id.Trim().ToLowerInvariant();
            }
            catch
            {
            }

            var env = Environment.GetEnvironmentVariable("LANRETIA_USER_ID")?.Trim();
            if (!string.IsNullOrWhiteSpace(env))
                return SanitizeFileSegment(env);

            try
            {
                // For example, a Windows name DOMAIN\User becomes anon-domain_user, because the
                // backslash is replaced and the case is folded.
                var name = System.Security.Principal.WindowsIdentity.GetCurrent()?.Name ?? Environment.UserName ?? "user";
                return "anon-" + SanitizeFileSegment(name);
            }
            catch
            {
                return "anon";
            }
        }

        private static string SanitizeFileSegment(string s)
        {
            // Null, empty or whitespace input maps to "user". Otherwise the value is trimmed and
            // lowercased, and each of the nine characters not allowed in Windows file names
            // becomes '_', so "A:B?" gives "a_b_".
            if (string.IsNullOrWhiteSpace(s)) return "user";
            var chars = s.Trim().ToLowerInvariant().ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                var c = chars[i];
                if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                    chars[i] = '_';
            }
            return new string(chars);
        }

        /// <summary>
        /// Prefers the account email, then the account id, then the Windows user name; unlike the
        /// disk key, any non-blank id is accepted.
        /// </summary>
        private static string GetMetadataUserId()
        {
            try
            {
                var user = AuthenticationService.GetCurrentUserCached();
                if (!string.IsNullOrWhiteSpace(user?.Email)) return user.Email;
                if (!string.IsNullOrWhiteSpace(user?.Id)) return user.Id;
            }
            catch
            {
            }

            return Environment.UserName ?? "anon";
        }

        public void AddQuery(int n = 1)
        {
            if (n == 0) return;
            lock (_gate)
            {
                // checked makes an overflow throw instead of wrapping, so the method exits before
                // saving. A negative n can lower the count, which is clamped at zero.
                _current.QueriesAnswered = checked(_current.QueriesAnswered + n);
                if (_current.QueriesAnswered < 0) _current.QueriesAnswered = 0;
                _current.LastUpdatedUtc = DateTime.UtcNow;
            }
            // SaveAsync only arms the debounce timer, so discarding its task loses nothing.
            _ = SaveAsync();
            ScheduleRemotePush();
            RaiseTotalsChanged();
        }

        public void AddTask(int n = 1)
        {
            if (n == 0) return;
            lock (_gate)
            {
                _current.TasksExecuted = checked(_current.TasksExecuted + n);
                if (_current.TasksExecuted < 0) _current.TasksExecuted = 0;
                _current.LastUpdatedUtc = DateTime.UtcNow;
            }
            _ = SaveAsync();
            ScheduleRemotePush();
            RaiseTotalsChanged();
        }

        public void AddTimeSaved(TimeSpan ts)
        {
            if (ts.TotalSeconds == 0) return;
            lock (_gate)
            {
                // Fractional seconds are added directly; negative spans subtract, and the total is
                // clamped at zero.
                _current.TotalSecondsSaved += ts.TotalSeconds;
                if (_current.TotalSecondsSaved < 0) _current.TotalSecondsSaved = 0;
                _current.LastUpdatedUtc = DateTime.UtcNow;
            }
            _ = SaveAsync();
            ScheduleRemotePush();
            RaiseTotalsChanged();
        }

        private void RaiseTotalsChanged()
        {
            UsageSnapshot snap;
            lock (_gate) { snap = CopySnapshot(_current); }
            // Handlers run outside the lock, on the caller's thread. An exception in one handler
            // is swallowed and also stops the remaining handlers in the invocation list.
            try { TotalsChanged?.Invoke(snap); } catch { }
        }

        public Task SaveAsync()
        {
            _savePending = true;
            // Each call re-arms the timer, so a burst of changes produces one write 500 ms after
            // the last one.
            _debounceTimer.Change(500, System.Threading.Timeout.Infinite);
            return Task.CompletedTask;
        }

        private void ScheduleRemotePush()
        {
            // When signed out, nothing is scheduled; increments still reach disk and go out with
            // later totals once a push happens while signed in.
            if (!AuthenticationService.IsAuthenticatedCached()) return;
            _remotePushPending = true;
            _remotePushTimer.Change(2_000, System.Threading.Timeout.Infinite);
        }

        private void FlushRemotePush()
        {
            if (!_remotePushPending) return;
            // The flag is cleared before the totals are read, so changes made during the push
            // re-arm the timer and are sent by the next push.
            _remotePushPending = false;
            if (!AuthenticationService.IsAuthenticatedCached()) return;

            double s;
            long q, t;
            lock (_gate)
            {
                s = _current.TotalSecondsSaved;
                q = _current.QueriesAnswered;
                t = _current.TasksExecuted;
            }

            try
            {
                // Sends absolute totals rather than increments, and blocks the timer thread until
                // the request finishes or the client's 8-second timeout ends it; the result is
                // ignored.
                PluginUsageRemoteClient.TryPushRemoteAsync(s, q, t, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels any pending debounced write and push, then writes and pushes the current totals
        /// on the calling thread, swallowing all errors; the push is limited to 8 seconds.
        /// </summary>
        public void PersistCurrentSync()
        {
            try
            {
                _savePending = false;
                _debounceTimer.Change(Timeout.Infinite, Timeout.Infinite);
                UsageSnapshot snap;
                lock (_gate)
                    snap = CopySnapshot(_current);

                if (string.IsNullOrWhiteSpace(_filePath))
                    ResolveUsageFilePath();

                WriteUsageSnapshotToDisk(snap);

                if (AuthenticationService.IsAuthenticatedCached())
                {
                    try
                    {
                        _remotePushPending = false;
                        _remotePushTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        using (var pushCts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                        {
                            PluginUsageRemoteClient.TryPushRemoteAsync(
                                snap.TotalSecondsSaved,
                                snap.QueriesAnswered,
                                snap.TasksExecuted,
                                pushCts.Token).GetAwaiter().GetResult();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch { }
        }

        private void FlushPending()
        {
            // A tick that arrives after PersistCurrentSync has already written finds the flag
            // cleared and does nothing.
            if (!_savePending) return;
            _savePending = false;
            UsageSnapshot snap;
            lock (_gate)
                snap = CopySnapshot(_current);
            if (string.IsNullOrWhiteSpace(_filePath))
                ResolveUsageFilePath();
            WriteUsageSnapshotToDisk(snap);
        }

        /// <summary>Writes to a temp file first, then copies it over the usage file.</summary>
        private void WriteUsageSnapshotToDisk(UsageSnapshot snap)
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                var tmp = _filePath + ".tmp";
                var json = JsonConvert.SerializeObject(snap, Formatting.Indented);
                var bytes = Encoding.UTF8.GetBytes(json);
                // WriteThrough plus Flush(true) push the bytes to disk before the copy. If
                // serialization or writing fails, the existing usage file is left untouched, since
                // only a finished temp file is copied over it.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                File.Copy(tmp, _filePath, overwrite: true);
                // A leftover .tmp file does no harm, because FileMode.Create truncates it on the
                // next write.
                try { File.Delete(tmp); } catch { }
            }
            catch
            {
            }
        }
    }
}
