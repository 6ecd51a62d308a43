/*
 * Keeps one chat conversation in memory and shapes it for JSON storage with Newtonsoft. Append and
 * FindMessage take the thread's Sync lock, and new message ids come from the shared ChatMessageIds
 * counter rather than from the thread itself. ToPersistedCopy trims the live thread, refreshes its
 * title, then builds a deep copy under the same lock, so the copy can be serialized while other
 * code keeps using the original. The smaller types carry per-project tab order, summaries and
 * history rows built from threads.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RaldaRix.Models
{
    /// <summary>
    /// A single AI chat conversation.
    /// </summary>
    public sealed class ChatThread
    {
        /// <summary>
        /// Scans Messages in order under Sync and returns the first record with the given id, or
        /// null if none matches.
        /// </summary>
        public ChatMessageRecord FindMessage(int id)
        {
            lock (Sync)
            {
                for (int i = 0; i < Messages.Count; i++)
                {
                    if (Messages[i].Id == id)
                    {
                        return Messages[i];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Takes Sync and returns the new message's id, which callers can later pass to
        /// FindMessage.
        /// </summary>
        public int Append(string role, string kind, string text, string attachmentPath, bool delivered, bool liveOnly)
        {
            lock (Sync)
            {
                return AppendUnlocked(role, kind, text, attachmentPath, delivered, liveOnly);
            }
        }

        /// <summary>
        /// The caller must already hold Sync, because this adds to Messages and changes UpdatedUtc
        /// and Title.
        /// </summary>
        private int AppendUnlocked(string role, string kind, string text, string attachmentPath, bool delivered, bool liveOnly)
        {
            // Ids come from one counter shared by every thread in the session, so ids in one
            // thread are unique but not consecutive.
            int id = ChatMessageIds.Next();
            // NextMessageId only moves upward. For example, if the counter hands out 42,
            // NextMessageId becomes 43 unless it is already higher.
            if (id + 1 > NextMessageId)
            {
                NextMessageId = id + 1;
            }

            // A null role becomes "assistant", and a null or empty kind becomes "text".
            ChatMessageRecord msg = new ChatMessageRecord
            {
                Id = id,
                Role = role ?? "assistant",
                Kind = string.IsNullOrEmpty(kind) ? "text" : kind,
                CreatedUtc = DateTime.UtcNow,
                Delivered = delivered,
                AttachmentPath = attachmentPath
            };
            // Live-only text goes into LiveText and leaves Text empty, so the persisted copy drops
            // such a message unless its Kind is "image".
            if (liveOnly)
            {
                msg.LiveText = text ?? "";
            }
            else
            {
                msg.Text = text ?? "";
            }
            Messages.Add(msg);
            UpdatedUtc = DateTime.UtcNow;
            // Runs after the add so that, in a thread still titled "New chat", the first user text
            // message can become the title at once.
            TouchTitle();
            return id;
        }

        /// <summary>
        /// Replaces a blank or non-GUID key with a new GUID in hyphenated "D" form and keeps it, so
        /// every later call returns the same key.
        /// </summary>
        public string EnsureTranscriptKey()
        {
            lock (Sync)
            {
                Guid parsed;
                if (string.IsNullOrWhiteSpace(TranscriptKey) || !Guid.TryParse(TranscriptKey, out parsed))
                {
                    parsed = Guid.NewGuid();
                    TranscriptKey = parsed.ToString("D");
                }
                return TranscriptKey;
            }
        }

        /// <summary>Update the title from the first user message.</summary>
        public void TouchTitle()
        {
            // Only a blank title or the exact default "New chat" gets replaced, so a title that
            // was already set is never overwritten here.
            if (!string.IsNullOrWhiteSpace(Title) && !string.Equals(Title, "New chat", StringComparison.Ordinal))
            {
                return;
            }
            for (int i = 0; i < Messages.Count; i++)
            {
                ChatMessageRecord record = Messages[i];
                if (!string.Equals(record.Role, "user", StringComparison.Ordinal)) continue;
                if (!string.Equals(record.Kind, "text", StringComparison.Ordinal)) continue;
                if (string.IsNullOrWhiteSpace(record.Text)) continue;
                // Line breaks become spaces, so a "\r\n" pair turns into two spaces.
                string trimmed = record.Text.Trim().Replace("\r", " ").Replace("\n", " ");
                // A 55-character message is cut to 40 characters, stripped of trailing spaces, and
                // given an ellipsis. A 30-character message is used whole.
                Title = trimmed.Length <= 40 ? trimmed : trimmed.Substring(0, 40).TrimEnd() + "…";
                return;
            }
        }

        /// <summary>
        /// Takes no lock itself; ToPersistedCopy calls it while holding Sync. With 403 messages,
        /// the first three (the oldest) are removed.
        /// </summary>
        public void TrimMessages()
        {
            if (Messages.Count <= MaxMessages) return;
            Messages.RemoveRange(0, Messages.Count - MaxMessages);
        }

        /// <summary>
        /// Cap the AI agent conversation at <see cref="MaxAgentTurns"/> entries,
        /// dropping the oldest ones first.
        /// </summary>
        public void TrimAgentConversation()
        {
            // With 11 entries, the loop removes index 0 three times and keeps the newest 8.
            while (AgentConversation.Count > MaxAgentTurns)
            {
                AgentConversation.RemoveAt(0);
            }
        }

        /// <summary>Trimmed deep copy for disk, taken under <see cref="Sync"/>.</summary>
        public ChatThread ToPersistedCopy()
        {
            // This changes the live thread as well as the copy: messages and agent entries are
            // trimmed, the title may change, and UpdatedUtc is set.
            lock (Sync)
            {
                TrimMessages();
                TrimAgentConversation();
                TouchTitle();
                UpdatedUtc = DateTime.UtcNow;
                return CopyUnlocked();
            }
        }

        /// <summary>
        /// The caller must hold Sync. A missing or invalid TranscriptKey is repaired on the live
        /// thread first, so the copy and the original share the same key.
        /// </summary>
        private ChatThread CopyUnlocked()
        {
            if (string.IsNullOrWhiteSpace(TranscriptKey) || !Guid.TryParse(TranscriptKey, out Guid tk))
            {
                tk = Guid.NewGuid();
                TranscriptKey = tk.ToString("D");
            }

            // Draft, UserKey and IsBusy are not copied and keep their defaults in the copy. The
            // copy also gets its own Sync object.
            ChatThread copy = new ChatThread
            {
                Id = Id,
                TranscriptKey = TranscriptKey,
                ProjectKey = ProjectKey,
                Title = Title,
                CreatedUtc = CreatedUtc,
                UpdatedUtc = UpdatedUtc,
                NextMessageId = NextMessageId,
                OpenAgentTaskId = OpenAgentTaskId,
                PendingWallHandles = PendingWallHandles == null ? null : new List<string>(PendingWallHandles),
                LastImagePath = LastImagePath,
                LastAiJson = LastAiJson,
                AgentConversation = new List<Dictionary<string, string>>()
            };
            // Each dictionary is copied, so later edits to the live agent conversation do not show
            // up in the copy.
            for (int i = 0; i < AgentConversation.Count; i++)
            {
                copy.AgentConversation.Add(new Dictionary<string, string>(AgentConversation[i]));
            }
            for (int i = 0; i < Messages.Count; i++)
            {
                ChatMessageRecord m = Messages[i];
                // Keeps messages that have text, plus image messages even without text; empty
                // live-only messages are dropped.
                if (!string.IsNullOrEmpty(m.Text) || string.Equals(m.Kind, "image", StringComparison.Ordinal))
                {
                    copy.Messages.Add(m.ToPersistedCopy());
                }
            }
            return copy;
        }

        /// <summary>
        /// By default, a new GUID in "N" form, which has no hyphens; TranscriptKey instead uses the
        /// hyphenated "D" form.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        [JsonProperty("transcriptKey")]
        public string TranscriptKey { get; set; } = Guid.NewGuid().ToString("D");
        /// <summary>Key used to group threads by project.</summary>
        [JsonProperty("projectKey")]
        public string ProjectKey { get; set; } = "";
        [JsonProperty("title")]
        public string Title { get; set; } = "New chat";
        [JsonProperty("createdUtc")]
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        [JsonProperty("updatedUtc")]
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Holds one more than the highest id appended to this thread; it is serialized with the
        /// thread.
        /// </summary>
        [JsonProperty("nextMessageId")]
        public int NextMessageId { get; set; } = 1;
        /// <summary>
        /// Guarded by Sync in Append, FindMessage and ToPersistedCopy.
        /// </summary>
        [JsonProperty("messages")]
        public List<ChatMessageRecord> Messages { get; set; } = new List<ChatMessageRecord>();
        /// <summary>
        /// Persisted AI agent conversation, so the thread can resume where it left off.
        /// </summary>
        [JsonProperty("agentConversation")]
        public List<Dictionary<string, string>> AgentConversation { get; set; } = new List<Dictionary<string, string>>();
        [JsonProperty("openAgentTaskId")]
        public string OpenAgentTaskId { get; set; }
        [JsonProperty("pendingWallHandles")]
        public List<string> PendingWallHandles { get; set; }
        [JsonProperty("lastImagePath")]
        public string LastImagePath { get; set; }
        [JsonProperty("lastAiJson")]
        public string LastAiJson { get; set; }

        /// <summary>
        /// This and the following ignored members exist only in memory and are not written to disk.
        /// </summary>
        [JsonIgnore]
        public string Draft { get; set; } = "";
        [JsonIgnore]
        public string UserKey { get; set; } = "";
        [JsonIgnore]
        public bool IsBusy { get; set; }
        /// <summary>
        /// The lock object for Messages and the other members changed by the locked methods above.
        /// </summary>
        [JsonIgnore]
        internal readonly object Sync = new object();

        /// <summary>Maximum number of messages stored per thread before trimming oldest.</summary>
        public const int MaxMessages = 400;

        /// <summary>
        /// Maximum number of entries kept in the AI agent conversation per thread.
        /// </summary>
        public const int MaxAgentTurns = 8;
    }

    /// <summary>One message inside a thread.</summary>
    public sealed class ChatMessageRecord
    {
        /// <summary>
        /// Set by ChatThread.Append from ChatMessageIds, so it is unique in the session and not
        /// only in its thread.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("role")]
        public string Role { get; set; } = "user";     // "user" | "assistant"
        [JsonProperty("kind")]
        public string Kind { get; set; } = "text";     // "text" | "image"
        [JsonProperty("text")]
        public string Text { get; set; } = "";
        /// <summary>
        /// Not serialized; Append fills it instead of Text when liveOnly is true.
        /// </summary>
        [JsonIgnore]
        public string LiveText { get; set; }
        [JsonProperty("attachmentPath")]
        public string AttachmentPath { get; set; }
        [JsonProperty("createdUtc")]
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        [JsonProperty("delivered")]
        public bool Delivered { get; set; }

        /// <summary>
        /// Shows LiveText when it is non-null, even if it is empty; otherwise Text; otherwise an
        /// empty string.
        /// </summary>
        [JsonIgnore]
        public string DisplayText => LiveText ?? Text ?? "";

        /// <summary>
        /// Leaves out LiveText and turns a null Text into "".
        /// </summary>
        public ChatMessageRecord ToPersistedCopy()
        {
            return new ChatMessageRecord
            {
                Id = Id,
                Role = Role,
                Kind = Kind,
                Text = Text ?? "",
                AttachmentPath = AttachmentPath,
                CreatedUtc = CreatedUtc,
                Delivered = Delivered
            };
        }
    }

    /// <summary>Thread-safe allocator for unique message ids in one session.</summary>
    internal static class ChatMessageIds
    {
        /// <summary>
        /// Shared by every thread in the process; it starts at 1.
        /// </summary>
        private static int _next = 1;

        /// <summary>
        /// Interlocked.Increment returns the value after adding one, so the first id handed out is
        /// 2.
        /// </summary>
        public static int Next()
        {
            return System.Threading.Interlocked.Increment(ref _next);
        }

        /// <summary>
        /// Raises the counter to at least id, so the next id is above it. For example, Note(57)
        /// with the counter at 10 sets it to 57, and Next() then returns 58.
        /// </summary>
        public static void Note(int id)
        {
            int current;
            do
            {
                current = _next;
                // Returns without writing when the counter is already past id. The
                // compare-exchange retries if another thread changed the counter between the read
                // and the write.
                if (id < current) return;
            } while (System.Threading.Interlocked.CompareExchange(ref _next, id, current) != current);
        }
    }

    /// <summary>
    /// One entry in ChatProjectIndex.Threads: the small per-thread data the tab index keeps without
    /// loading the whole thread.
    /// </summary>
    public sealed class ChatThreadSummary
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";
        [JsonProperty("title")]
        public string Title { get; set; } = "New chat";
        [JsonProperty("updatedUtc")]
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        [JsonProperty("hasUnread")]
        public bool HasUnread { get; set; }
        [JsonProperty("closed")]
        public bool Closed { get; set; }
    }

    /// <summary>
    /// View-model row for one tab in the chat UI.
    /// </summary>
    public sealed class ChatTabEntry
    {
        /// <summary>
        /// Built for display only; it has no JSON attributes, unlike ChatThreadSummary.
        /// </summary>
        public string Id { get; set; } = "";
        public string TranscriptKey { get; set; } = "";
        public string Title { get; set; } = "New chat";
        public bool HasUnread { get; set; }
        public bool IsBusy { get; set; }
    }

    /// <summary>Ordered open tabs plus closed conversations for one project.</summary>
    public sealed class ChatTabSnapshot
    {
        /// <summary>
        /// Open keeps tab order, and Closed lists the project's closed conversations separately.
        /// </summary>
        public string ActiveThreadId { get; set; } = "";
        public List<ChatTabEntry> Open { get; set; } = new List<ChatTabEntry>();
        public List<ChatTabEntry> Closed { get; set; } = new List<ChatTabEntry>();
    }

    /// <summary>
    /// One entry in the "Chat History" list — either an open tab or a closed
    /// conversation for the current project.
    /// </summary>
    public sealed class ChatHistoryEntry
    {
        public string Id { get; set; } = "";
        public string TranscriptKey { get; set; } = "";
        public string Title { get; set; } = "New chat";
        public DateTime UpdatedUtc { get; set; }
        /// <summary>
        /// Separates closed conversations from open tabs in one combined history list.
        /// </summary>
        public bool Closed { get; set; }
        public bool HasUnread { get; set; }
        public bool IsBusy { get; set; }
        /// <summary>
        /// The first user message in the thread.
        /// </summary>
        public string FirstUserText { get; set; } = "";
        /// <summary>
        /// Text of the messages in this thread, for searching.
        /// </summary>
        public List<string> Texts { get; set; } = new List<string>();
    }

    /// <summary>
    /// Per-project chat-tab state: ordered threads, the active thread and
    /// cached display titles / unread flags.
    /// </summary>
    public sealed class ChatProjectIndex
    {
        /// <summary>
        /// Written with the index; new instances start at 1.
        /// </summary>
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;
        [JsonProperty("projectKey")]
        public string ProjectKey { get; set; } = "";
        [JsonProperty("displayName")]
        public string DisplayName { get; set; } = "";
        [JsonProperty("activeThreadId")]
        public string ActiveThreadId { get; set; } = "";
        /// <summary>
        /// The list order is the tab order.
        /// </summary>
        [JsonProperty("threads")]
        public List<ChatThreadSummary> Threads { get; set; } = new List<ChatThreadSummary>();

        /// <summary>
        /// Not serialized, so it must be set again after loading.
        /// </summary>
        [JsonIgnore]
        public string UserKey { get; set; } = "";
    }
}
