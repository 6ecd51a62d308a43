using System;
using System.Threading.Tasks;
using RaldaRix.Models;

namespace RaldaRix.Services
{
    /// <summary>
    /// The learning model as the service versions it: asks, through the learning manager, whether
    /// the service offers another model than the one the user's snapshot was built for.
    /// </summary>
    public class VersionedModelClient
    {
        private readonly LearningManager _learning;
        private ModelVersionInfo _update;

        public VersionedModelClient(LearningManager learning)
        {
            _learning = learning ?? throw new ArgumentNullException(nameof(learning));
            _learning.OnModelUpdateAvailable += info => _update = info;
        }

        /// <summary>
        /// The model the service reports when it differs from the snapshot's, or null when it is
        /// the same or the service cannot be reached.
        /// </summary>
        public async Task<ModelVersionInfo> CheckForUpdateAsync()
        {
            _update = null;
            await _learning.CheckForModelUpdatesAsync().ConfigureAwait(false);
            return _update;
        }
    }
}
