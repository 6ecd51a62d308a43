/*
 * Gates credit-consuming task features on a cached login and the cached credit balance, and sends
 * insufficient-credit failures to a subscribe view that the host supplies.
 */
using System;

namespace RaldaRix.Services
{
    public static class FeatureAccessService
    {
        /// <summary>
        /// The balance that TryBeginTaskFeature requires before a task may start.
        /// </summary>
        public const int TaskCreditCost = 600;

        /// <summary>Set by hosts to switch to the Subscribe view when credits are insufficient.</summary>
        public static Action NavigateToSubscribe { get; set; }

        public static bool TryBeginTaskFeature(string featureName)
        {
            if (!AuthenticationService.RequireAuthenticationCached(featureName))
                return false;

            var summary = CreditsService.GetCachedSummary();
            // A null summary, meaning credits were never loaded, lets the task proceed. With 599
            // credits remaining and a cost of 600, the host is sent to Subscribe and false is
            // returned.
            if (summary != null && summary.RemainingCredits < TaskCreditCost)
            {
                NavigateToSubscribe?.Invoke();
                return false;
            }

            return true;
        }

        public static bool IsInsufficientCreditsError(Exception ex)
        {
            var message = ex?.Message ?? string.Empty;
            // Matches by case-insensitive substring in the exception message; a null exception
            // matches nothing.
            return message.IndexOf("(402)", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("INSUFFICIENT_CREDITS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("Not enough credits", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void HandleInsufficientCredits(Exception ex)
        {
            if (!IsInsufficientCreditsError(ex))
                return;

            NavigateToSubscribe?.Invoke();
        }
    }
}
