/*
 * Keeps one learned-preference snapshot in a static field shared by the whole process and answers
 * drawing-setting queries from it, falling back to fixed defaults when nothing is loaded.
 * LoadSnapshotAsync or UpdateSnapshot fill the cache and ClearCache empties it. Each getter that
 * reads the cache does so under the same lock, so a replacement never lands halfway through a
 * read. Getters hand back new objects, lists or dictionaries built from the snapshot rather than
 * the snapshot itself, and WorkflowPreferences and ColorPreferences are the plain result shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RaldaRix.Models;
using Newtonsoft.Json;

namespace RaldaRix.Services
{
    /// <summary>
    /// Adapter for applying learned user preferences to drawing operations
    /// Integrates with UserLearningSnapshot to customize behavior per user
    /// </summary>
    public static class PreferenceAdapter
    {
        /// <summary>
        /// Holds whichever snapshot was loaded or set last; null means every getter answers with
        /// its built-in default.
        /// </summary>
        private static UserLearningSnapshot _cachedSnapshot;
        private static readonly object _cacheLock = new();
        /// <summary>
        /// A single file in the roaming application-data folder, not one per user, so
        /// LoadSnapshotAsync has to check the user id stored inside it.
        /// </summary>
        private static readonly string _learningPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lanretia", "learning.json");

        static PreferenceAdapter()
        {
        }

        /// <summary>
        /// Load a specific user's learning snapshot
        /// </summary>
        public static Task LoadSnapshotAsync(string userId)
        {
            // Runs synchronously despite the Task return type: the file is read on the calling
            // thread and an already-completed task comes back. Any failure, such as malformed JSON
            // or an I/O error, is swallowed and leaves the cache as it was.
            try
            {
                if (!File.Exists(_learningPath))
                    return Task.CompletedTask;

                var content = File.ReadAllText(_learningPath);
                var snapshot = JsonConvert.DeserializeObject<UserLearningSnapshot>(content);
                // A snapshot for a different user, or a file whose JSON is the literal null, is
                // ignored rather than clearing the cache, so any previously cached snapshot stays
                // active.
                if (snapshot != null && snapshot.UserId == userId)
                {
                    lock (_cacheLock)
                    {
                        _cachedSnapshot = snapshot;
                    }
                }
            }
            catch (Exception)
            {
                // Fall back to defaults if load fails
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Get the learned straighten tolerance for the current user
        /// </summary>
        public static double GetLearnedTolerance(string operationType)
        {
            lock (_cacheLock)
            {
                if (_cachedSnapshot?.Preferences == null)
                    return 0.6;

                // Keys match case-sensitively: "vectorize" reads StraightenTolerance, "cleanup"
                // reads JoinTolerance, and any other key, "Vectorize" included, gets 0.6.
                return operationType switch
                {
                    "vectorize" => _cachedSnapshot.Preferences.StraightenTolerance,
                    "cleanup" => _cachedSnapshot.Preferences.JoinTolerance,
                    _ => 0.6
                };
            }
        }

        /// <summary>
        /// Get the learned layer assignment for the current user
        /// </summary>
        public static string? GetLearnedLayer(string operationType)
        {
            lock (_cacheLock)
            {
                if (_cachedSnapshot?.Preferences == null)
                    return "AI_GEOM";

                // Only "vectorize" reads the learned layer, and the snapshot's PreferredLayer is
                // returned as is with no fallback for an empty value; every other key gets
                // "AI_GEOM".
                return operationType switch
                {
                    "vectorize" => _cachedSnapshot.Preferences.PreferredLayer,
                    _ => "AI_GEOM"
                };
            }
        }

        /// <summary>
        /// Get the learned units for dimension creation
        /// </summary>
        public static string GetLearnedUnits()
        {
            lock (_cacheLock)
            {
                // Falls back to "mm" when there is no snapshot, no Preferences or a null
                // DefaultUnits; an empty string is returned unchanged.
                return _cachedSnapshot?.Preferences?.DefaultUnits ?? "mm";
            }
        }

        /// <summary>
        /// Get the learned dimension style
        /// </summary>
        public static string GetLearnedDimStyle()
        {
            lock (_cacheLock)
            {
                return _cachedSnapshot?.Preferences?.DimStyle ?? "Standard";
            }
        }

        /// <summary>
        /// Get workflow preferences as a configuration object
        /// </summary>
        public static WorkflowPreferences GetLearnedWorkflowPreferences()
        {
            lock (_cacheLock)
            {
                if (_cachedSnapshot?.Preferences == null)
                    return new WorkflowPreferences
                    {
                        PreferPolylines = true,
                        JoinTolerance = 1.0,
                        AngleTolerance = 2.0
                    };

                // Copies three fields into a new object, so a caller can change the result without
                // touching the cached snapshot.
                return new WorkflowPreferences
                {
                    PreferPolylines = _cachedSnapshot.Preferences.PreferPolylines,
                    JoinTolerance = _cachedSnapshot.Preferences.JoinTolerance,
                    AngleTolerance = _cachedSnapshot.Preferences.AngleTolerance
                };
            }
        }

        /// <summary>
        /// Get color preferences as learned
        /// </summary>
        public static ColorPreferences GetLearnedColorPreferences()
        {
            lock (_cacheLock)
            {
                if (_cachedSnapshot?.Preferences == null)
                    return new ColorPreferences
                    {
                        LineColor = "ByLayer",
                        TextColor = "ByLayer",
                        BackgroundColor = "White"
                    };

                // Starts from the same defaults and overrides each color only when
                // WorkflowPreferences holds its exact key; a key present with a null value also
                // keeps the default. WorkflowPreferences is read without a null check, so a cached
                // snapshot with Preferences needs that dictionary present.
                var prefs = new ColorPreferences
                {
                    LineColor = "ByLayer",
                    TextColor = "ByLayer",
                    BackgroundColor = "White"
                };

                if (_cachedSnapshot.Preferences.WorkflowPreferences.TryGetValue("lineColor", out var lineColor))
                    prefs.LineColor = lineColor?.ToString() ?? "ByLayer";
                if (_cachedSnapshot.Preferences.WorkflowPreferences.TryGetValue("textColor", out var textColor))
                    prefs.TextColor = textColor?.ToString() ?? "ByLayer";
                if (_cachedSnapshot.Preferences.WorkflowPreferences.TryGetValue("backgroundColor", out var bgColor))
                    prefs.BackgroundColor = bgColor?.ToString() ?? "White";

                return prefs;
            }
        }

        /// <summary>
        /// Get user context for the AI model
        /// </summary>
        public static Dictionary<string, object> GetUserContext(string userId)
        {
            lock (_cacheLock)
            {
                // The three fixed keys are present on every call; modelVersion falls back to
                // "1.0.0" and timestamp is taken fresh in UTC.
                var context = new Dictionary<string, object>
                {
                    ["userId"] = userId,
                    ["timestamp"] = DateTime.UtcNow,
                    ["modelVersion"] = _cachedSnapshot?.ModelVersion ?? "1.0.0"
                };

                if (_cachedSnapshot?.Preferences != null)
                {
                    context["preferences"] = new Dictionary<string, object>
                    {
                        ["straightenTolerance"] = _cachedSnapshot.Preferences.StraightenTolerance,
                        ["preferredLayer"] = _cachedSnapshot.Preferences.PreferredLayer,
                        ["defaultUnits"] = _cachedSnapshot.Preferences.DefaultUnits,
                        ["preferPolylines"] = _cachedSnapshot.Preferences.PreferPolylines,
                        ["joinTolerance"] = _cachedSnapshot.Preferences.JoinTolerance,
                        ["angleTolerance"] = _cachedSnapshot.Preferences.AngleTolerance
                    };

                    // Add workflow preferences
                    foreach (var kvp in _cachedSnapshot.Preferences.WorkflowPreferences)
                    {
                        // Each workflow entry is copied to the top level with a "workflow_"
                        // prefix, e.g. "lineColor" becomes "workflow_lineColor", which keeps it
                        // from overwriting userId, timestamp, modelVersion or preferences.
                        context["workflow_" + kvp.Key] = kvp.Value;
                    }
                }

                return context;
            }
        }

        /// <summary>
        /// Get correction history for a specific operation type
        /// </summary>
        public static List<UserCorrection> GetCorrectionHistory(string operationType, int maxCount = 100)
        {
            lock (_cacheLock)
            {
                if (_cachedSnapshot?.Corrections == null)
                    return new List<UserCorrection>();

                // Filters on OperationType, puts the newest Timestamp first and keeps at most
                // maxCount; a maxCount of zero or less gives an empty list. The list is new, but
                // the corrections in it are the cached objects.
                return _cachedSnapshot.Corrections
                    .Where(c => c.OperationType == operationType)
                    .OrderByDescending(c => c.Timestamp)
                    .Take(maxCount)
                    .ToList();
            }
        }

        /// <summary>
        /// Calculate confidence score for a learned preference
        /// </summary>
        public static double GetPreferenceConfidence(string preferenceType)
        {
            lock (_cacheLock)
            {
                if (_cachedSnapshot?.Corrections == null)
                    return 0.0;

                // Matches on CorrectionType, whereas GetCorrectionHistory matches on
                // OperationType.
                var correctionsForType = _cachedSnapshot.Corrections
                    .Where(c => c.CorrectionType == preferenceType)
                    .ToList();

                if (correctionsForType.Count == 0)
                    return 0.0;

                // Confidence based on: number of corrections + recency
                var recentCorrections = correctionsForType
                    .Where(c => (DateTime.UtcNow - c.Timestamp).TotalDays < 30)
                    .Count();

                // Both weights run from 0 to 1 and the result is their mean. Example: 4 matching
                // corrections with 2 from the last 30 days give 0.4 and 0.4, so 0.4; 12 older ones
                // with none recent give 1.0 and 0, so 0.5. A timestamp later than now has negative
                // age and counts as recent.
                var totalWeight = Math.Min(1.0, correctionsForType.Count / 10.0);  // 10+ corrections = high confidence
                var recentWeight = Math.Min(1.0, recentCorrections / 5.0);          // 5+ recent corrections = high confidence

                return (totalWeight + recentWeight) / 2.0;
            }
        }

        /// <summary>
        /// Update snapshot for next sync
        /// </summary>
        public static void UpdateSnapshot(UserLearningSnapshot snapshot)
        {
            lock (_cacheLock)
            {
                // Replaces the cache with no user id check; passing null has the same effect as
                // ClearCache.
                _cachedSnapshot = snapshot;
            }
        }

        /// <summary>
        /// Clear cached preferences
        /// </summary>
        public static void ClearCache()
        {
            lock (_cacheLock)
            {
                // Until a snapshot is loaded or set again, every getter returns its default.
                _cachedSnapshot = null;
            }
        }

        /// <summary>
        /// Get the current learned snapshot
        /// </summary>
        public static object? GetCurrentSnapshot()
        {
            return null;
        }
    }

    /// <summary>
    /// Workflow configuration preferences
    /// </summary>
    public class WorkflowPreferences
    {
        /// <summary>
        /// These defaults equal what GetLearnedWorkflowPreferences returns when no snapshot is
        /// loaded.
        /// </summary>
        public bool PreferPolylines { get; set; } = true;
        public double JoinTolerance { get; set; } = 1.0;
        public double AngleTolerance { get; set; } = 2.0;
    }

    /// <summary>
    /// Color configuration preferences
    /// </summary>
    public class ColorPreferences
    {
        /// <summary>
        /// These defaults equal the colors GetLearnedColorPreferences uses when no snapshot or key
        /// is present.
        /// </summary>
        public string LineColor { get; set; } = "ByLayer";
        public string TextColor { get; set; } = "ByLayer";
        public string BackgroundColor { get; set; } = "White";
    }
}
