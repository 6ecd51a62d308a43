/*
 * Holds the code, state or error returned by an OAuth authorization step.
 */
namespace RaldaRix.Ui
{
    public class OAuthResult
    {
        public string Code { get; set; }
        public string State { get; set; }
        public string Error { get; set; }
    }
}
