using System.Text.RegularExpressions;

namespace RaldaRix.Services
{
    /// <summary>A request to have something described back, e.g. "describe the selection".</summary>
    public static class DescribeBackCommand
    {
        /// <summary>What is to be described ("the selection"; "it" when nothing follows); null when the text asks for no description.</summary>
        public static string TryExtract(string text)
        {
            var m = Regex.Match(text ?? "", @"\bdescribe\b(.*)$", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            var what = m.Groups[1].Value.Trim().TrimEnd('.', '?', '!').Trim();
            return what.Length > 0 ? what : "it";
        }

        /// <summary>Follows the reply: the interactive call writes what it found or did on the command line.</summary>
        public static string BuildDescribeIntro() => "The details are on the command line.";
    }
}
