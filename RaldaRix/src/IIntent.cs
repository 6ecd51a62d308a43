namespace RaldaRix
{
    /// <summary>
    /// A typed chat request as IntentParser reads it; the Services intents (IntentBase) are IIntents too.
    /// </summary>
    public interface IIntent { }
}
