namespace RaldaRix.Config
{
    /// <summary>
    /// A newer plug-in version offered to the user: its version, release notes and installer address.
    /// </summary>
    public sealed class UpdateInfo
    {
        public string Version { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
    }
}
