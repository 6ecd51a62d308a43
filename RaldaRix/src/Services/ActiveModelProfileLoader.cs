using System;
using System.IO;

namespace RaldaRix.Services
{
    /// <summary>
    /// Finds the file of the active learned model profile: the snapshot LearningManager keeps in
    /// %APPDATA%\Lanretia\learning.json.
    /// </summary>
    internal static class ActiveModelProfileLoader
    {
        /// <summary>Null while nothing has been learned yet.</summary>
        public static string GetActiveModelFilePath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanretia", "learning.json");
            return File.Exists(path) ? path : null;
        }
    }
}
