using System.Collections.Generic;
using System.Linq;
using RaldaRix.Models;

namespace RaldaRix.Services
{
    /// <summary>What the chat shows of a selection read: counts, layers and how many were left out.</summary>
    public class SelectionSummary
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public int TotalEntities { get; set; }
        /// <summary>The layers the read entities lie on, sorted.</summary>
        public List<string> Layers { get; set; } = new List<string>();
        public int SkippedCount { get; set; }
        public int ErrorCount { get; set; }

        /// <summary>A missing snapshot is a failure; an empty one succeeds with no entities.</summary>
        public static SelectionSummary FromSnapshot(DwgSnapshot snapshot)
        {
            if (snapshot == null)
                return new SelectionSummary { ErrorMessage = "The selection could not be read." };
            return new SelectionSummary
            {
                Success = true,
                TotalEntities = snapshot.Entities.Count,
                Layers = snapshot.Entities.Select(e => e.Layer).Distinct().OrderBy(n => n).ToList(),
                SkippedCount = snapshot.Meta.SkippedCount,
                ErrorCount = snapshot.Meta.ErrorCount
            };
        }
    }
}
