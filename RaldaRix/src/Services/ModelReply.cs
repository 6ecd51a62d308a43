using RaldaRix.Models;

namespace RaldaRix.Services
{
    /// <summary>
    /// Outcome of one model call. On success Message is the whole reply; otherwise it is the
    /// reason, to be shown through AiClient.FormatUserChatError. Usage is null when the service
    /// sent none.
    /// </summary>
    public class ModelReply
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public UsageInfo Usage { get; set; }
    }
}
