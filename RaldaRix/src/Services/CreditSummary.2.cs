/*
 * Plain mutable holder for one credit-balance snapshot: credit counts, an alert text, plan
 * details, agent chat spending figures, and the per-message agent chat credit costs.
 */
namespace RaldaRix.Services
{
    public sealed class CreditSummary
    {
        public int RemainingCredits { get; set; }
        public int ChargedCredits { get; set; }
        public int GrantedCredits { get; set; }
        public string Alert { get; set; } = string.Empty;
        public string PlanTier { get; set; } = OfficialModelCatalog.BasicPlan;
        public bool PremiumModelsEnabled { get; set; }

        public double AgentChatCogsSpentUsd { get; set; }
        public double AgentChatCogsLimitUsd { get; set; }
        public double AgentChatCogsRemainingUsd { get; set; }
        public bool AgentChatCogsBlocked { get; set; }

        /// <summary>
        /// These defaults of 1000 and 4000 are the same fallbacks CreditsService applies when the
        /// server omits these costs or sends non-positive values.
        /// </summary>
        public int AgentChatCreditsStandard { get; set; } = 1000;
        public int AgentChatCreditsThinking { get; set; } = 4000;
    }
}
