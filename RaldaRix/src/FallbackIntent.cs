namespace RaldaRix
{
    // Free-form request: the text goes to the agent or to Q&A as typed.
    public sealed class FallbackIntent : IIntent
    {
        public string Original { get; set; }
    }
}
