/*
 * Wraps an intent as an action; From rejects null and copies the intent's kind, but both
 * properties stay settable, so they can diverge.
 */
using System;

namespace RaldaRix.Services
{
    public sealed class ChatAction
    {
        public IntentKind Kind { get; set; }
        public IntentBase Intent { get; set; }

        public static ChatAction From(IntentBase intent)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            return new ChatAction { Kind = intent.Kind, Intent = intent };
        }
    }
}
