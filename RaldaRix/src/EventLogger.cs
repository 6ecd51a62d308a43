/*
 * Records AutoCAD command and document lifecycle events as one JSON object per line in a local
 * log, and can also upload them in batches to a telemetry endpoint. Initialize subscribes to
 * document-manager events and hooks command events on each open document; every handler builds an
 * EventRecord and passes it to Fire. Fire always schedules a file append and, when a telemetry
 * base URL was captured at Initialize, also queues the record. FlushAsync sends up to 50 queued
 * records at a time, driven by a one-second background loop and by triggers from Fire, with
 * exponential backoff on failure. Shutdown removes the subscriptions and clears the initialized
 * flag, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System.Net.Http;
using System.Text;
using RaldaRix.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RaldaRix
{
    public static class EventLogger
    {
        /// <summary>
        /// Start stopwatches for running commands, keyed by MakeToken text; the comparison ignores
        /// case, so names that differ only in letter case share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Stopwatch> _timers
            = new ConcurrentDictionary<string, Stopwatch>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Documents whose command events are hooked, keyed by the document's hash code; this stops
        /// handlers being attached twice and lets Shutdown detach them all.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Document> _hookedDocs
            = new ConcurrentDictionary<int, Document>();

        /// <summary>
        /// Set by Initialize and cleared by Shutdown; the background upload loop runs only while it
        /// is true.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// A new 32-hex-digit id is made each time Initialize runs, and it is stamped on every
        /// record.
        /// </summary>
        private static string _sessionId = string.Empty;
        /// <summary>
        /// Serializes appends to the local log, since they run on thread-pool tasks.
        /// </summary>
        private static readonly object _fileLock = new object();

        /// <summary>
        /// One event. Its property names match the JSON keys written by ToJson; ToIngestJson
        /// renames and nests them for the upload format.
        /// </summary>
        private sealed class EventRecord
        {
            public string timestamp_utc { get; set; } = string.Empty;
            public string session_id { get; set; } = string.Empty;
            public string user { get; set; } = string.Empty;
            public string machine { get; set; } = string.Empty;
            public string acad_version { get; set; } = string.Empty;
            public string doc_name { get; set; } = string.Empty;
            public string doc_path { get; set; } = string.Empty;
            public string command { get; set; } = string.Empty;
            public string phase { get; set; } = string.Empty;
            public bool? success { get; set; } = null;
            public long? duration_ms { get; set; } = null;
            public string source { get; set; } = string.Empty;
            public string product { get; set; } = string.Empty;  // e.g., "Lanretia"
            public string payload { get; set; } = string.Empty;  // free-form, small

            public static EventRecord Create(Document doc, string commandName, string phase, bool? success, long? durationMs, string sessionId)
            {
                string? docName = null;
                string? docPath = null;

                // The document name and path are read inside a try, so a failing document accessor
                // gives empty strings instead of losing the event.
                try
                {
                    docName = doc?.Name;
                    docPath = doc?.Database?.Filename;
                }
                catch { /* not critical */ }

                // Falls back to a fresh profile when none is returned. Missing values print as the
                // text null, e.g. "layer=0, units=null".
                var profile = PreferencesService.GetProfile() ?? new UserProfile();
                return new EventRecord
                {
                    timestamp_utc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    session_id = sessionId,
                    user = Environment.UserName,
                    machine = Environment.MachineName,
                    acad_version = GetAcadVersionSafe(),
                    doc_name = docName ?? string.Empty,
                    doc_path = docPath ?? string.Empty,
                    command = commandName,
                    phase = phase,
                    success = success,
                    duration_ms = durationMs,
                    source = "manual",
                    product = "Lanretia",
                    payload = $"layer={profile.PreferredLayer ?? "null"}, units={profile.Units ?? "null"}"
                };
            }

            /// <summary>
            /// Returns "unknown" when the application version can't be read, so record creation
            /// does not fail.
            /// </summary>
            private static string GetAcadVersionSafe()
            {
                try
                {
                    return Application.Version.ToString();
                }
                catch
                {
                    return "unknown";
                }
            }

            /// <summary>
            /// Only backslash and double quote are escaped. Null or empty strings come out as ""
            /// because interpolating null yields empty text, while success and duration_ms are
            /// written bare as true, false, a number or null.
            /// </summary>
            public string ToJson()
            {
                // Minimal, invariant-culture, no external deps.
                // Keep on one line per event for JSONL.
                static string escOrNull(string s) => string.IsNullOrEmpty(s) ? null : s?.Replace("\\", "\\\\").Replace("\"", "\\\"");
                string boolOrNull(bool? b) => b.HasValue ? (b.Value ? "true" : "false") : "null";
                string numOrNull(long? n) => n.HasValue ? n.Value.ToString(CultureInfo.InvariantCulture) : "null";

                return "{"
                    + $"\"timestamp_utc\":\"{escOrNull(timestamp_utc)}\","
                    + $"\"session_id\":\"{escOrNull(session_id)}\","
                    + $"\"user\":\"{escOrNull(user)}\","
                    + $"\"machine\":\"{escOrNull(machine)}\","
                    + $"\"acad_version\":\"{escOrNull(acad_version)}\","
                    + $"\"doc_name\":\"{escOrNull(doc_name)}\","
                    + $"\"doc_path\":\"{escOrNull(doc_path)}\","
                    + $"\"command\":\"{escOrNull(command)}\","
                    + $"\"phase\":\"{escOrNull(phase)}\","
                    + $"\"success\":{boolOrNull(success)},"
                    + $"\"duration_ms\":{numOrNull(duration_ms)},"
                    + $"\"source\":\"{escOrNull(source)}\","
                    + $"\"product\":\"{escOrNull(product)}\","
                    + $"\"payload\":\"{escOrNull(payload)}\""
                    + "}";
            }
            /// <summary>
            /// Upload shape: user becomes user_id and the timestamp becomes ts. Command and phase
            /// join into event_type, such as "LINE:end". Document name, version, source, product
            /// and payload nest under meta; path and machine are not sent.
            /// </summary>
            public string ToIngestJson()
            {
                static string esc(string s) => (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                string boolOrNull(bool? b) => b.HasValue ? (b.Value ? "true" : "false") : "null";
                string numOrNull(long? n)  => n.HasValue ? n.Value.ToString(CultureInfo.InvariantCulture) : "null";

                // Keep field names aligned with the slime telemetry ingest schema
                return "{" +
                       $"\"user_id\":\"{esc(user)}\"," +
                       $"\"session_id\":\"{esc(session_id)}\"," +
                       $"\"event_type\":\"{esc(command + ":" + phase)}\"," +
                       $"\"duration_ms\":{numOrNull(duration_ms)}," +
                       $"\"success\":{boolOrNull(success)}," +
                       $"\"ts\":\"{esc(timestamp_utc)}\"," +
                       $"\"meta\":{{\"doc\":\"{esc(doc_name)}\",\"acad_version\":\"{esc(acad_version)}\",\"source\":\"{esc(source)}\",\"product\":\"{esc(product)}\",\"payload\":\"{esc(payload)}\"}}" +
                       "}";
            }
        }


        /// <summary>
        /// A folder under the per-user local application data directory; Initialize creates it.
        /// </summary>
        private static string LogDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lanretia", "telemetry");

        private static string LogPath => Path.Combine(LogDir, "events.log");

        /// <summary>
        /// This is evaluated on each access, so the rolled name carries the UTC time of rotation to
        /// the second, in the form events_yyyyMMdd_HHmmss.log.
        /// </summary>
        private static string LogPathRolled => Path.Combine(
            LogDir, $"events_{DateTime.UtcNow:yyyyMMdd_HHmmss}.log");

        /// <summary>
        /// Records waiting for upload; Fire fills it only when a telemetry URL is set.
        /// </summary>
        private static readonly ConcurrentQueue<EventRecord> _queue = new ();
        private static readonly object _uploaderLock = new ();
        /// <summary>
        /// Set under _uploaderLock, so at most one background loop starts; the loop resets it when
        /// it exits.
        /// </summary>
        private static volatile bool _uploaderRunning = false;
        private static string? _telemetryBaseUrl;
        /// <summary>
        /// MinValue makes the first event after start trigger a flush, since the elapsed time is
        /// far above 5 seconds.
        /// </summary>
        private static DateTime _lastFlushUtc = DateTime.MinValue;
        /// <summary>
        /// Drives the backoff delay in FlushAsync; a successful send resets it to zero.
        /// </summary>
        private static int _consecutiveFailures = 0;

        /// <summary>
        /// Read from the environment on each access; Initialize copies it into _telemetryBaseUrl
        /// once.
        /// </summary>
        private static string? TelemetryUrl =>
            Environment.GetEnvironmentVariable("LANRETIA_TELEMETRY_URL");

        /// <summary>
        /// Blocks on a GET to the base URL plus /healthz with a 4-second timeout. Only a success
        /// status code gives true; any exception, including a timeout, gives false.
        /// </summary>
        private static bool VerifyTelemetryServer(string url)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                var resp = http.GetAsync(url.TrimEnd('/') + "/healthz").Result;
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Command entry that runs the bootstrap before starting the logger.
        /// </summary>
        [CommandMethod("LANRETIA_LOGGER_INIT")]
        public static void InitializeCommand()
        {
            RaldaRix.Services.LanretiaBootstrap.EnsureInitialized();
            Initialize();
        }

        public static void Initialize()
        {
            // Repeated calls do nothing until Shutdown clears the flag. After that, a new call
            // reads the URL again and gets a new session id.
            if (_initialized) return;
            _telemetryBaseUrl = TelemetryUrl; // resolved once at start
            _initialized = true;
            _sessionId = Guid.NewGuid().ToString("N");

            // Ensure dir exists
            Directory.CreateDirectory(LogDir);

            // Hook global document lifecycle
            var dm = Application.DocumentManager;
            // These handlers attach command hooks to new or activated documents, so documents
            // opened later are covered too.
            dm.DocumentCreated += OnDocumentCreated;
            dm.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            dm.DocumentActivated += OnDocumentActivated;

            // Global sysvar changes (firehose; filter inside)
            Application.SystemVariableChanged += OnSysVarChanged;

            // Hook all existing docs at load
            foreach (Document doc in dm)
                TryHookDocument(doc);

            // Start background uploader ONLY when enabled
            if (!string.IsNullOrWhiteSpace(_telemetryBaseUrl))
                StartBackgroundUploader();

            SafeWriteInfo($"[EventLogger] Initialized. Log: {LogPath}");
        }

        public static void Shutdown()
        {
            // Shutdown before Initialize, or a second Shutdown, does nothing.
            if (!_initialized) return;
            // Clearing the flag first lets the upload loop exit at its next check; queued records
            // are left in place.
            _initialized = false;

            var dm = Application.DocumentManager;
            dm.DocumentCreated -= OnDocumentCreated;
            dm.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            dm.DocumentActivated -= OnDocumentActivated;

            Application.SystemVariableChanged -= OnSysVarChanged;

            // Detaches command handlers from every tracked document before the map is emptied, so
            // a later Initialize can hook them again.
            foreach (var kv in _hookedDocs)
                UnhookDocument(kv.Value);
            _hookedDocs.Clear();

            SafeWriteInfo("[EventLogger] Shutdown.");
        }

        private static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            TryHookDocument(e.Document);
            WriteLifecycle("document_created", e.Document);
        }

        private static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            // Logged before unhooking, while the document can still supply its name and path.
            WriteLifecycle("document_to_be_destroyed", e.Document);
            TryUnhookDocument(e.Document);
        }

        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            // Activation also hooks, which covers a document missed at creation. TryHookDocument
            // skips documents already tracked, so repeat activations add no duplicate handlers.
            TryHookDocument(e.Document);
            WriteLifecycle("document_activated", e.Document);
        }

        private static void TryHookDocument(Document doc)
        {
            if (doc == null) return;
            // Identity is the hash code, so a document is tracked once per distinct hash value.
            var key = doc.GetHashCode();
            if (_hookedDocs.ContainsKey(key)) return;

            doc.CommandWillStart += OnCommandWillStart;
            doc.CommandEnded += OnCommandEnded;
            doc.CommandCancelled += OnCommandCancelled;
            _hookedDocs[key] = doc;
        }

        private static void UnhookDocument(Document doc)
        {
            try
            {
                // Errors while detaching are swallowed, so one failing document does not stop
                // Shutdown from unhooking the rest.
                if (doc == null) return;
                doc.CommandWillStart -= OnCommandWillStart;
                doc.CommandEnded -= OnCommandEnded;
                doc.CommandCancelled -= OnCommandCancelled;
            }
            catch { /* swallow */ }
        }

        private static void TryUnhookDocument(Document doc)
        {
            if (doc == null) return;

            var key = doc.GetHashCode();
            // Only a tracked document is unhooked, and the stored instance is the one detached.
            if (_hookedDocs.TryRemove(key, out var existing))
                UnhookDocument(existing);
        }

        private static void OnCommandWillStart(object sender, CommandEventArgs e)
        {
            // The active document, not the sender, is used for both the timer key and the record.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var token = MakeToken(doc, e.GlobalCommandName, "start");
            var sw = Stopwatch.StartNew();
            // Overwrites any earlier timer under the same key, so a second start of the same
            // command in the same document restarts the timing.
            _timers[token] = sw;

            Fire(EventRecord.Create(doc, e.GlobalCommandName, "start", null, null, _sessionId));
        }

        private static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var token = MakeToken(doc, e.GlobalCommandName, "start");
            long? dur = null;
            // When no start timer exists, e.g. the command began before this document was hooked,
            // the end record carries a null duration.
            if (_timers.TryRemove(token, out var sw))
            {
                sw.Stop();
                dur = sw.ElapsedMilliseconds;
            }

            Fire(EventRecord.Create(doc, e.GlobalCommandName, "end", true, dur, _sessionId));
        }

        private static void OnCommandCancelled(object sender, CommandEventArgs e)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var token = MakeToken(doc, e.GlobalCommandName, "start");
            long? dur = null;
            // Uses the same timer lookup as OnCommandEnded, but records the cancel with success
            // false.
            if (_timers.TryRemove(token, out var sw))
            {
                sw.Stop();
                dur = sw.ElapsedMilliseconds;
            }

            Fire(EventRecord.Create(doc, e.GlobalCommandName, "cancel", false, dur, _sessionId));
        }

        /// <summary>
        /// Every handler passes "start" as the suffix, so end and cancel find the timer made at
        /// start. For example, the active document "Drawing1.dwg" running LINE gives
        /// "Drawing1.dwg::LINE::start". Falls back to "unknown_doc" when the name is null or
        /// reading it throws.
        /// </summary>
        private static string MakeToken(Document doc, string cmd, string suffix)
        {
            // Key by document name.
            var docKey = Safe(() => doc?.Name) ?? "unknown_doc";
            return $"{docKey}::{cmd}::{suffix}";
        }

        // System variable watchers (CLAYER and INSUNITS only)
        private static void OnSysVarChanged(object sender, SystemVariableChangedEventArgs e)
        {
            try
            {
                // A non-blank new current layer is stored as the preferred layer, which the
                // payload of later records then reports.
                if (e.Name.Equals("CLAYER", StringComparison.OrdinalIgnoreCase))
                {
                    var layer = Application.GetSystemVariable("CLAYER")?.ToString();
                    if (!string.IsNullOrWhiteSpace(layer))
                    {
                        PreferencesService.SetPreferredLayer(layer!);
                        SafeWriteInfo($"[EventLogger] Updated preferred layer → {layer}");
                    }
                }
                else if (e.Name.Equals("INSUNITS", StringComparison.OrdinalIgnoreCase))
                {
                    var v = Application.GetSystemVariable("INSUNITS");
                    if (v != null)
                    {
                        // Only codes 1, 2, 4, 5 and 6 map to names. Any other code, e.g. 0 or 3,
                        // is ignored and the stored units stay unchanged.
                        int code = Convert.ToInt32(v);
                        string unitsName = code switch
                        {
                            1 => "inches",
                            2 => "feet",
                            4 => "mm",
                            5 => "cm",
                            6 => "m",
                            _ => "unknown"
                        };
                        if (unitsName != "unknown")
                        {
                            PreferencesService.SetUnits(unitsName);
                            SafeWriteInfo($"[EventLogger] Updated units → {unitsName}");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are written to the command line instead of propagating out of the event.
                SafeWriteInfo($"[EventLogger] SysVarChanged error: {ex.Message}");
            }
        }

        /// <summary>
        /// The local append runs on the thread pool, so the event handler does not wait on disk
        /// I/O.
        /// </summary>
        private static void Fire(EventRecord rec)
        {
            // Local log (always)
            Task.Run(() => AppendJsonLine(rec));

            // Telemetry (only if URL is set)
            if (!string.IsNullOrWhiteSpace(_telemetryBaseUrl))
            {
                // Queuing uses the URL captured at Initialize, not the current environment value.
                _queue.Enqueue(rec);
                TryFlushAsync();
            }
        }

        private static void AppendJsonLine(EventRecord rec)
        {
            try
            {
                // Rotation runs before the append, so a full file is moved aside and this line
                // starts the new file.
                RotateIfNeeded();
                string json = rec.ToJson() + "\n";
                lock (_fileLock)
                {
                    File.AppendAllText(LogPath, json, Encoding.UTF8);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure is reported on the command line, and the event is not written.
                SafeWriteInfo($"[EventLogger] File write failed: {ex.Message}");
            }
        }

        private static void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(LogPath)) return;

                var fi = new FileInfo(LogPath);
                // Rotates only at 5,242,880 bytes or more.
                if (fi.Length < 5 * 1024 * 1024) return; // 5 MB

                var newName = LogPathRolled;
                // If a rolled file with the same second-resolution name already exists, nothing
                // moves and appends continue on the current file.
                if (!File.Exists(newName))
                    File.Move(LogPath, newName);
            }
            catch
            {
                // best-effort rotate
            }
        }

        // Background uploader with retry/backoff
        private static void StartBackgroundUploader()
        {
            lock (_uploaderLock)
            {
                if (_uploaderRunning) return;
                _uploaderRunning = true;

                // Loops while initialized and a URL is set, flushing and then sleeping one second;
                // each pass sends at most 50 records.
                Task.Run(async () =>
                {
                    while (_initialized && !string.IsNullOrWhiteSpace(_telemetryBaseUrl))
                    {
                        try
                        {
                            await FlushAsync().ConfigureAwait(false);
                        }
                        catch
                        {
                            // handled in FlushAsync logic / retries
                        }

                        await Task.Delay(1000).ConfigureAwait(false); // tick every second
                    }

                    _uploaderRunning = false;
                });
            }
        }

        private static void TryFlushAsync()
        {
            // Opportunistic trigger when queue gets large or time elapsed
            if (_queue.Count >= 50 || (DateTime.UtcNow - _lastFlushUtc).TotalSeconds >= 5)
            {
                _ = Task.Run(() => FlushAsync());
            }
        }

        private static async System.Threading.Tasks.Task FlushAsync()
        {
            if (string.IsNullOrWhiteSpace(_telemetryBaseUrl)) return;

            var batch = new System.Collections.Generic.List<EventRecord>(capacity: 64);
            // Takes up to 50 records; any further ones wait for a later flush.
            while (batch.Count < 50 && _queue.TryDequeue(out var rec))
                batch.Add(rec);

            if (batch.Count == 0)
            {
                // An empty flush moves the last-flush time forward only once 5 seconds have
                // passed.
                if ((DateTime.UtcNow - _lastFlushUtc).TotalSeconds < 5) return;
                _lastFlushUtc = DateTime.UtcNow;
                return;
            }

            _lastFlushUtc = DateTime.UtcNow;

            try
            {
                var uploader = new TelemetryUploader(_telemetryBaseUrl);
                string body = BuildJsonArray(batch);                     // build array from ingest payloads
                var ok = await uploader.SendAsync(body).ConfigureAwait(false);
                // After a failed send the wait is 1000 × 2^min(5, failures) ms, capped at 30000.
                // One failure waits 2000 ms and three wait 8000 ms; from five on, 32000 is capped
                // to 30000. The delay holds up this flush, and the loop awaiting it, before it
                // returns.
                if (!ok) { _consecutiveFailures++; await System.Threading.Tasks.Task.Delay(Math.Min(30000, 1000 * (int)Math.Pow(2, Math.Min(5, _consecutiveFailures)))).ConfigureAwait(false); return; }
                _consecutiveFailures = 0;
            }
            catch
            {
                // An exception while building or sending counts as a failure and gets the same
                // backoff.
                _consecutiveFailures++;
                await System.Threading.Tasks.Task.Delay(Math.Min(30000, 1000 * (int)Math.Pow(2, Math.Min(5, _consecutiveFailures)))).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Joins ingest objects with commas into one JSON array, so two records give [{...},{...}].
        /// </summary>
        private static string BuildJsonArray(System.Collections.Generic.List<EventRecord> items)
        {
            var sb = new StringBuilder(256);
            sb.Append('[');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(items[i].ToIngestJson()); // use slime/ingest wire-compatible payload
            }
            sb.Append(']');
            return sb.ToString();
        }

        // Lifecycle informational line
        private static void WriteLifecycle(string lifecycleEvent, Document doc)
        {
            // Lifecycle events use the event name as the command, phase "info", and no success or
            // duration.
            Fire(EventRecord.Create(doc, lifecycleEvent, "info", null, null, _sessionId));
        }

        private static void SafeWriteInfo(string msg)
        {
            try
            {
                // The leading newline puts the message on its own command-line row; nothing is
                // shown when no document is active.
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage("\n" + msg);
            }
            catch
            {
                // ignore UI errors
            }
        }

        private static string Safe(Func<string> getter)
        {
            // Returning null on any exception lets callers apply their own fallback, as MakeToken
            // does.
            try { return getter(); } catch { return null!; }
        }

    }
}
