using System.Threading.Tasks;

namespace RaldaRix.Services
{
    /// <summary>
    /// One user's learning feedback for a palette session: what was learned from the user's
    /// corrections is loaded into PreferenceAdapter when the session starts.
    /// </summary>
    public class FeedbackSession
    {
        private readonly string _userId;

        public FeedbackSession(string userId)
        {
            _userId = userId;
        }

        /// <summary>A snapshot of another user is not loaded; the adapter keeps its defaults.</summary>
        public Task StartAsync() => PreferenceAdapter.LoadSnapshotAsync(_userId);
    }
}
