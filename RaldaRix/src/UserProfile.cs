using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RaldaRix
{
    /// <summary>Local preference + habit store.</summary>
    public sealed class UserProfile
    {
        /// <summary>Stable user id (GUID) generated once per profile.</summary>
        public string StableUserId { get; set; } = Guid.NewGuid().ToString();
        /// <summary>AutoCAD/Windows login id of the user.</summary>
        public string LoginId { get; set; }
        /// <summary>
        /// Both timestamps are round-trip ("o") UTC strings, as written by TouchUpdatedUtc.
        /// </summary>
        public string CreatedUtc { get; set; }
        public string UpdatedUtc { get; set; }
        /// <summary>Default units (mm or in).</summary>
        public string Units { get; set; } = "mm";
        /// <summary>Preferred layer for generated geometry when user stays silent.</summary>
        public string PreferredLayer { get; set; } = "AI_GEOM";
        /// <summary>Intern display name.</summary>
        public string InternName { get; set; } = "Milo";
        /// <summary>Cursor pacing delay in milliseconds.</summary>
        public int CursorPacingMs { get; set; } = 60;
        /// <summary>Default wall thickness suggested when user does not specify (model units).</summary>
        public double? DefaultWallThicknessMm { get; set; }
        /// <summary>Command name -> use count.</summary>
        public Dictionary<string, int> CommandUseCount { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Opt out of local learning package updates.</summary>
        public bool LearningOptOut { get; set; }
        /// <summary>Whether the drawing agent animates its steps.</summary>
        public bool AgentAnimationEnabled { get; set; } = true;
        /// <summary>Speed factor of the agent's animation.</summary>
        public double AgentSpeed { get; set; } = 1.0;
        /// <summary>Free-form key-value packages.</summary>
        public Dictionary<string, string> Kv { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void TouchUpdatedUtc() => UpdatedUtc = DateTime.UtcNow.ToString("o");
    }
}
