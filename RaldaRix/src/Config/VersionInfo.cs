using RaldaRix.Services;

namespace RaldaRix.Config
{
    public static class VersionInfo
    {
        /// <summary>The running plug-in version, the one the update check reports.</summary>
        public static string Current => AutoUpdateService.GetCurrentVersion();
    }
}
