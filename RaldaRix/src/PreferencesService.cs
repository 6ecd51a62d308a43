/*
 * Keeps one login's preferences in a static in-memory UserProfile and saves it as indented JSON
 * under the local application data folder. Initialize works out the file path from the login id,
 * then loads that file or builds a new profile. It must run before any setter, because setters
 * throw otherwise, while getters fall back to defaults. One ReaderWriterLockSlim guards every read
 * and write of the shared profile and path. Each setter checks its input, changes the profile and
 * rewrites the whole file while still holding the write lock.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace RaldaRix
{
    /// <summary>
    /// Local-only preferences & profile service.
    /// - Writes JSON to %LOCALAPPDATA%\Lanretia\profiles\<LoginId>.json
    /// - Call PreferencesService.Initialize("loginId") right after login completes.
    /// - Thread-safe access via ReaderWriterLockSlim.
    /// </summary>
    public static class PreferencesService
    {
        /// <summary>
        /// Guards _current and _currentPath. It uses the default no-recursion policy, so code that
        /// already holds the write lock must not call a method that takes it again.
        /// </summary>
        private static readonly ReaderWriterLockSlim _rw = new ReaderWriterLockSlim();
        /// <summary>
        /// Null until Initialize succeeds; getters treat null as a signal to return their fallback.
        /// </summary>
        private static UserProfile _current;
        private static string _currentPath;
        public const string StoreTranscriptsKey = "transcript_consent";

        // Call once after successful login (pass your canonical LoginId so profiles are stable per role/email)
        public static void Initialize(string loginId)
        {
            if (string.IsNullOrWhiteSpace(loginId)) throw new ArgumentException("loginId must be non-empty", nameof(loginId));
            // The path is resolved before the lock is taken; GetProfilePath also creates the
            // profiles folder on disk.
            var path = GetProfilePath(loginId);
            _rw.EnterWriteLock();
            try
            {
                // Calling Initialize again replaces the active profile and path, so later saves go
                // to the new login's file; a fresh profile is not written until the first save.
                _currentPath = path;
                _current = LoadOrCreate(loginId, path);
            }
            finally { _rw.ExitWriteLock(); }
        }

        public static bool IsInitialized
        {
            get
            {
                _rw.EnterReadLock();
                try { return _current != null; }
                finally { _rw.ExitReadLock(); }
            }
        }

        public static UserProfile GetProfile()
        {
            _rw.EnterReadLock();
            // Returns a deep copy made by a JSON round trip, so a caller's edits never reach the
            // shared profile; changes must go through the setters.
            try { return _current == null ? null : JsonClone(_current); }
            finally { _rw.ExitReadLock(); }
        }

        public static void Save()
        {
            _rw.EnterWriteLock();
            try
            {
                // Unlike the setters, Save returns quietly instead of throwing when Initialize has
                // not run.
                if (_current == null || string.IsNullOrEmpty(_currentPath)) return;
                _current?.TouchUpdatedUtc();
                Directory.CreateDirectory(Path.GetDirectoryName(_currentPath));
                var json = JsonConvert.SerializeObject(_current, Formatting.Indented);
                File.WriteAllText(_currentPath, json);
            }
            finally { _rw.ExitWriteLock(); }
        }

        // Convenience setters (auto-save)
        public static void SetPreferredLayer(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer)) return;
            _rw.EnterWriteLock();
            try
            {
                EnsureInitialized();
                if (_current != null) _current.PreferredLayer = layer.Trim();
                // Save_NoLock is used because the write lock is already held; calling Save here
                // would try to enter the lock again and throw.
                Save_NoLock();
            }
            finally { _rw.ExitWriteLock(); }
        }

        public static void SetUnits(string units)
        {
            if (string.IsNullOrWhiteSpace(units)) return;
            // Input is trimmed and lower-cased first, so " CM " is stored as "cm"; anything else,
            // such as "inch", is ignored without error.
            var norm = units.Trim().ToLowerInvariant();
            if (norm != "mm" && norm != "cm" && norm != "m") return;
            _rw.EnterWriteLock();
            try
            {
                EnsureInitialized();
                if (_current != null) _current.Units = norm; 
                Save_NoLock();
            }
            finally { _rw.ExitWriteLock(); }
        }

        /// <summary>
        /// This setter has no range check; null is stored as given.
        /// </summary>
        public static void SetDefaultWallThickness(double? thicknessMm)
        {
            _rw.EnterWriteLock();
            try
            {
                EnsureInitialized();
                if (_current != null) _current.DefaultWallThicknessMm = thicknessMm;
                Save_NoLock();
            }
            finally { _rw.ExitWriteLock(); }
        }

        public static void SetCursorPacingMs(int pacingMs)
        {
            // Values outside 0 to 2000 inclusive are dropped silently: 2000 is stored, 2001 is
            // not.
            if (pacingMs < 0 || pacingMs > 2000) return;
            _rw.EnterWriteLock();
            try
            {
                EnsureInitialized();
                if (_current != null) _current.CursorPacingMs = pacingMs;
                Save_NoLock();
            }
            finally { _rw.ExitWriteLock(); }
        }

        public static void BumpCommandUse(string commandName)
        {
            if (string.IsNullOrWhiteSpace(commandName)) return;
            _rw.EnterWriteLock();
            try
            {
                EnsureInitialized();
                var key = commandName.Trim();
                if (_current != null)
                {
                    // A command seen for the first time starts from 0, so its first bump records
                    // 1; names are trimmed, so " Line" and "Line" share one count.
                    if (!_current.CommandUseCount.TryGetValue(key, out var c)) c = 0;
                    _current.CommandUseCount[key] = c + 1;
                }
                Save_NoLock();
            }
            finally { _rw.ExitWriteLock(); }
        }

        public static string GetPreferredLayerOrDefault(string fallback = "AI_GEOM")
        {
            _rw.EnterReadLock();
            // Returns the fallback both before Initialize and when the profile holds a null layer.
            try { return _current?.PreferredLayer ?? fallback; }
            finally { _rw.ExitReadLock(); }
        }

        public static string GetUnitsOrDefault(string fallback = "mm")
        {
            _rw.EnterReadLock();
            try { return _current?.Units ?? fallback; }
            finally { _rw.ExitReadLock(); }
        }

        public static bool StoreTranscripts()
        {
            // A non-blank value under the current key wins. It means enabled unless it is "false"
            // in any letter case with any surrounding spaces, so " FALSE " disables while "no" or
            // "0" still enables.
            var enabled = GetKv(StoreTranscriptsKey, "");
            if (!string.IsNullOrWhiteSpace(enabled))
                return !string.Equals(enabled.Trim(), "false", StringComparison.OrdinalIgnoreCase);

            // Backward compatibility for old profiles.
            var legacy = GetKv("store_transcripts", "");
            // When neither key is present, the legacy lookup yields "", so transcripts default to
            // enabled.
            return !string.Equals((legacy ?? "").Trim(), "false", StringComparison.OrdinalIgnoreCase);
        }

        public static void SetStoreTranscripts(bool enabled)
        {
            SetKv(StoreTranscriptsKey, enabled ? "true" : "false");
        }

        // Generic key-value persistence helpers
        public static void SetKv(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            _rw.EnterWriteLock();
            try
            {
                EnsureInitialized();
                // A null value is stored as an empty string, so GetKv later returns "" for that
                // key rather than its default.
                if (_current != null) _current.Kv[key] = value ?? "";
                Save_NoLock();
            }
            finally { _rw.ExitWriteLock(); }
        }

        public static string GetKv(string key, string defaultValue = null)
        {
            if (string.IsNullOrWhiteSpace(key)) return defaultValue;
            _rw.EnterReadLock();
            try
            {
                // Before Initialize, _current is null and the default is returned.
                if (_current?.Kv != null && _current.Kv.TryGetValue(key, out var v)) return v;
                return defaultValue;
            }
            finally { _rw.ExitReadLock(); }
        }

        public static string GetInternNameOrDefault(string fallback = "Genta")
        {
            // The ?? only covers a null result; a stored empty string is returned as is.
            return GetKv("intern_name", fallback) ?? fallback;
        }

        public static void SetInternName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            SetKv("intern_name", name.Trim());
        }

        // ----------------- internal helpers -----------------
        private static UserProfile LoadOrCreate(string loginId, string path)
        {
            try
            {
                // Any read or parse failure, a null result or a profile without LoginId falls
                // through to a fresh profile; the stored LoginId is not compared with the one
                // passed in.
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var profile = JsonConvert.DeserializeObject<UserProfile>(json);
                    if (profile != null && !string.IsNullOrWhiteSpace(profile.LoginId))
                    {
                        // A blank units or layer value is filled with the same defaults the
                        // getters use; the refreshed UpdatedUtc stays in memory until the next
                        // save.
                        if (string.IsNullOrWhiteSpace(profile.Units)) profile.Units = "mm";
                        if (string.IsNullOrWhiteSpace(profile.PreferredLayer)) profile.PreferredLayer = "AI_GEOM";
                        profile.TouchUpdatedUtc();
                        return profile;
                    }
                }
            }
            catch { /* fall through to create fresh */ }

            // Timestamps are UTC in the round-trip "o" format.
            var now = DateTime.UtcNow.ToString("o");
            return new UserProfile { LoginId = loginId, CreatedUtc = now, UpdatedUtc = now };
        }

        private static string GetProfilePath(string loginId)
        {
            // Each of these nine characters becomes an underscore, so ids such as "a:b" and "a/b"
            // both map to a_b.json and share one profile file.
            var safe = loginId.Replace(":", "_").Replace("\\", "_").Replace("/", "_").Replace("?", "_")
                              .Replace("*", "_").Replace("\"", "_").Replace("<", "_").Replace(">", "_").Replace("|", "_");
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanretia", "profiles");
            Directory.CreateDirectory(root);
            return Path.Combine(root, safe + ".json");
        }

        private static void EnsureInitialized()
        {
            // This is thrown while the caller holds the write lock; the setters' finally blocks
            // release the lock.
            if (_current == null) throw new InvalidOperationException("PreferencesService not initialized. Call PreferencesService.Initialize(loginId) after Lanretia login.");
        }

        private static void Save_NoLock()
        {
            // Must run with the write lock held. It rewrites the full profile over the file each
            // time, and I/O errors propagate to the setter's caller.
            _current?.TouchUpdatedUtc();
            Directory.CreateDirectory(Path.GetDirectoryName(_currentPath));
            var json = JsonConvert.SerializeObject(_current, Formatting.Indented);
            File.WriteAllText(_currentPath, json);
        }

        private static T JsonClone<T>(T obj)
        {
            // The copy is made by serializing and deserializing, so only members that Json.NET
            // serializes carry over into it.
            var json = JsonConvert.SerializeObject(obj);
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
