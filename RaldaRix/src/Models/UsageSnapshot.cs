/*
 * Keeps a user's running totals of time saved and counts; TimeSaved turns stored seconds into a
 * TimeSpan, so 90 becomes 1.5 minutes.
 */
using System;

namespace RaldaRix.Models
{
    public sealed class UsageSnapshot
    {
        public string UserId { get; set; } = string.Empty;
        public double TotalSecondsSaved { get; set; }
        public long QueriesAnswered { get; set; }
        public long TasksExecuted { get; set; }
        public DateTime LastUpdatedUtc { get; set; }

        public TimeSpan TimeSaved => TimeSpan.FromSeconds(TotalSecondsSaved);
    }
}
