using RaldaRix.Services;

namespace RaldaRix
{
    public partial class PaletteHost
    {
        /// <summary>
        /// Runs on a pool thread each time the palette opens: the learning manager for the
        /// service's base (created once), this user's learned preferences, and a check for a newer
        /// model, which goes to the telemetry log.
        /// </summary>
        private static void InitializeLearningSystem(string userId)
        {
            _learningManager ??= new LearningManager(Ai.BaseUrl);
            _feedback = new FeedbackSession(userId);
            _feedback.StartAsync().GetAwaiter().GetResult();

            _modelClient ??= new VersionedModelClient(_learningManager);
            var update = _modelClient.CheckForUpdateAsync().GetAwaiter().GetResult();
            if (update != null)
            {
                Telemetry.Log("learning.model_update", "Model " + update.Version + " is available");
            }
        }
    }
}
