/*
 * Appends telemetry as one JSON object per line to a daily file under the common application data
 * "Lanretia\logs" folder. Start subscribes once to document manager events and attaches command
 * start, end and cancel handlers to each document. All events go through Log, which builds and
 * escapes the line, and LogRaw, which appends it under a lock and swallows failures.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;

namespace RaldaRix
{
    /// <summary>Append-only JSON-lines telemetry under ProgramData.</summary>
    public static class Telemetry
    {
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanretia", "logs");
        private static readonly object Gate = new object();
        /// <summary>
        /// Created once per load in "N" format (32 hex digits, no dashes) and written into every
        /// line, so lines from one session can be grouped.
        /// </summary>
        public static readonly string SessionId = Guid.NewGuid().ToString("N");
        private static bool _isAttachedToManager = false;

        /// <summary>
        /// The day comes from UTC. Once the day's file reaches 5 × 1024 × 1024 = 5,242,880 bytes,
        /// writes go to "&lt;day&gt;_2.log" instead. Any error falls back to "telemetry.log".
        /// </summary>
        private static string FilePath
        {
            get
            {
                try
                {
                    var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
                    var p = Path.Combine(Dir, day + ".log");
                    Directory.CreateDirectory(Dir);
                    if (File.Exists(p) && new FileInfo(p).Length >= 5L * 1024 * 1024)
                        return Path.Combine(Dir, day + "_2.log");
                    return p;
                }
                catch { return Path.Combine(Dir, "telemetry.log"); }
            }
        }

        /// <summary>Hooks all open documents and the document lifecycle events.</summary>
        public static void Start()
        {
            // The flag keeps the manager events from being subscribed twice. Later calls only log
            // "telemetry.start".
            if (!_isAttachedToManager)
            {
                _isAttachedToManager = true;
                var dm = Application.DocumentManager;
                dm.DocumentCreated += (s, e) => {
                    AttachToDocument(e.Document);
                    Log("document.created", SafeDocName(e.Document));
                };
                dm.DocumentToBeDestroyed += (s, e) => {
                    Log("document.tobedestroyed", SafeDocName(e.Document));
                };
                dm.DocumentActivated += (s, e) => {
                    Log("document.activated", SafeDocName(e.Document));
                };
                // DocumentCreated fires only for new documents, so documents already open are
                // attached here.
                foreach (Document d in dm) AttachToDocument(d);
            }
            Log("telemetry.start", "Lanretia telemetry started");
        }

        private static void AttachToDocument(Document doc)
        {
            if (doc == null) return;
            // Clear old hooks, then subscribe.
            doc.CommandWillStart -= OnCommandWillStart;
            doc.CommandEnded -= OnCommandEnded;
            doc.CommandCancelled -= OnCommandCancelled;
            doc.CommandWillStart += OnCommandWillStart;
            doc.CommandEnded += OnCommandEnded;
            doc.CommandCancelled += OnCommandCancelled;
        }

        private static void OnCommandWillStart(object sender, CommandEventArgs e) => Log("command.willstart", "Command=" + e.GlobalCommandName);
        private static void OnCommandEnded(object sender, CommandEventArgs e) => Log("command.ended", "Command=" + e.GlobalCommandName);
        private static void OnCommandCancelled(object sender, CommandEventArgs e) => Log("command.cancelled", "Command=" + e.GlobalCommandName);

        public static void Log(string eventType, string message)
        {
            // Produces lines such as
            // {"ts":"…","session":"…","event":"command.ended","msg":"Command=LINE"}.
            LogRaw("{\"ts\":\"" + NowIso() + "\",\"session\":\"" + Esc(SessionId) + "\",\"event\":\"" + Esc(eventType) + "\",\"msg\":\"" + Esc(message) + "\"}");
        }

        public static void LogRaw(string jsonLine)
        {
            try
            {
                if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
                // FilePath is read inside the lock, so the size check and the append are
                // serialized with other writers.
                lock (Gate)
                    File.AppendAllText(FilePath, jsonLine + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception)
            {
                // telemetry must never crash the plugin
            }
        }

        public static string NowIso() => DateTime.UtcNow.ToString("o");

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; otherwise the backslash added for
        /// each quote would be doubled too. For example, a"b\c becomes a\"b\\c.
        /// </summary>
        public static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

        private static string SafeDocName(Document doc)
        {
            try { return doc?.Name ?? ""; } catch { return ""; }
        }
    }
}
