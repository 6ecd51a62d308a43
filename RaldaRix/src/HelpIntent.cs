namespace RaldaRix
{
    // Request for help; Topic is the text as typed.
    public sealed class HelpIntent : IIntent
    {
        public string Topic { get; set; }
    }
}
