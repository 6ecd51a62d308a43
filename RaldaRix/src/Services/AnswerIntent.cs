/*
 * Intent whose constructor fixes its kind to Answer and adds a hint string.
 */
namespace RaldaRix.Services
{
    public sealed class AnswerIntent : IntentBase
    {
        public AnswerIntent() { Kind = IntentKind.Answer; }
        public string AnswerHint { get; set; }
    }
}
