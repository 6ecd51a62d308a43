/*
 * Mutable holder for a user's credit balance, plan tier and agent-chat spending figures with no
 * logic of its own; unset properties keep their defaults, such as tier "pro", 1000 and 4000 chat
 * credits and an empty alert.
 */
namespace RaldaRix.Services
{
    public class CreditSummary
    {
        public int RemainingCredits { get; set; }
        public int ChargedCredits { get; set; }
        public int GrantedCredits { get; set; }
        public bool PremiumModelsEnabled { get; set; }
        public string Alert { get; set; } = string.Empty;

        public string PlanTier { get; set; } = "pro";
        public int AgentChatCreditsStandard { get; set; } = 1000;
        public int AgentChatCreditsThinking { get; set; } = 4000;

        public double AgentChatCogsSpentUsd { get; set; }
        public double AgentChatCogsLimitUsd { get; set; }
        public double AgentChatCogsRemainingUsd { get; set; }
        public bool AgentChatCogsBlocked { get; set; }
    }
}
