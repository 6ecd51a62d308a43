/*
 * Shared intent fields; Kind is settable only from derived classes, RawText and Layer by anyone.
 */
namespace RaldaRix.Services
{
    public abstract class IntentBase : IIntent
    {
        public IntentKind Kind { get; protected set; }
        public string RawText { get; set; }
        public string Layer { get; set; }
    }
}
