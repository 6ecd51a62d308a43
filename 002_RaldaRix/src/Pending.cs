// Temporary declarations (issue 2, item 7): names that later issues write; each throws
// NotImplementedException naming its issue. None may remain when that issue is resolved.
namespace RaldaRix.Services
{
}
namespace RaldaRix.Ui
{
    internal class ChatPanel : System.Windows.Controls.UserControl { public ChatPanel() { throw new System.NotImplementedException("issue 9"); } }
}
namespace RaldaRix
{
    public interface IIntent { }
    public class VersionedModelClient { }
    public class FeedbackSession { }
}
namespace RaldaRix.Config
{
    public class UpdateInfo { }
    public static class VersionInfo { }
}
