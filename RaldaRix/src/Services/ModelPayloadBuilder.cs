using System.Collections.Generic;
using System.Threading.Tasks;
using RaldaRix.Models;

namespace RaldaRix.Services
{
    /// <summary>Builds the requests sent to the Lanretia model.</summary>
    public static class ModelPayloadBuilder
    {
        /// <summary>
        /// The read-selection request: the task, the user's learned context (their learning
        /// snapshot is loaded first), the summary and the snapshot itself.
        /// </summary>
        public static async Task<Dictionary<string, object>> BuildReadSelectionPayloadAsync(DwgSnapshot snapshot)
        {
            var userId = AuthenticationService.GetApiUserId() ?? "anon";
            await PreferenceAdapter.LoadSnapshotAsync(userId).ConfigureAwait(false);
            return new Dictionary<string, object>
            {
                ["task"] = "read_selection",
                ["context"] = PreferenceAdapter.GetUserContext(userId),
                ["summary"] = SelectionSummary.FromSnapshot(snapshot),
                ["drawing"] = snapshot
            };
        }
    }
}
