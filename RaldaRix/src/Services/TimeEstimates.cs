/*
 * Maps task keys to an expected duration in seconds, read once from Config/TimeEstimates.json
 * under the application base directory into a case-insensitive dictionary. Loading is lazy and
 * double-checked under _gate, and a missing or malformed file leaves the map empty.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace RaldaRix.Services
{
    public static class TimeEstimates
    {
        private static readonly object _gate = new object();
        private static Dictionary<string, int> _map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static bool _loaded;

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            lock (_gate)
            {
                if (_loaded) return;
                // _loaded is set in finally even when reading fails, so a bad file is read at most
                // once per process.
                try
                {
                    var runtimePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "TimeEstimates.json");
                    if (File.Exists(runtimePath))
                    {
                        var json = File.ReadAllText(runtimePath);
                        var parsed = JsonConvert.DeserializeObject<Dictionary<string, int>>(json);
                        if (parsed != null)
                            _map = new Dictionary<string, int>(parsed, StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch
                {
                }
                finally { _loaded = true; }
            }
        }

        public static int GetSeconds(string taskKey, int fallbackSeconds = 60)
        {
            EnsureLoaded();
            if (string.IsNullOrWhiteSpace(taskKey)) return fallbackSeconds;
            // Zero or negative entries also fall back, so a key mapped to 0 returns 60 by default.
            return _map.TryGetValue(taskKey, out var v) && v > 0 ? v : fallbackSeconds;
        }
    }
}
