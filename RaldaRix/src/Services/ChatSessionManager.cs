using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using RaldaRix.Models;

namespace RaldaRix.Services
{
    // Chat state per drawing: each open document maps to a project session
    // holding its threads and tab index. Sessions of closed or foreign-user
    // documents are kept in a short detached list, and every change is written
    // through the chat store.
    internal sealed class ChatSessionManager
    {
        public const int MaxOpenTabs = 8;
        public const int MaxStoredThreads = 50;

        private readonly ChatStore _store = new ChatStore();
        private readonly object _gate = new object();
        private readonly Dictionary<Document, ChatProjectSession> _byDocument = new Dictionary<Document, ChatProjectSession>();
        private readonly List<ChatProjectSession> _detached = new List<ChatProjectSession>();
        private ChatProjectSession _active;

        // Active document's current thread (instant; async callers read on their own schedule).
        public ChatThread ActiveThread
        {
            get
            {
                lock (_gate)
                {
                    return _active?.ActiveThread;
                }
            }
        }

        /// <summary>
        /// Both EnsureProject and Activate take the gate and then share EnsureProjectUnlocked, so
        /// two documents opened at the same path end up sharing one session.
        /// </summary>
        public ChatProjectSession EnsureProject(Document doc, string knownName = null)
        {
            lock (_gate)
            {
                return EnsureProjectUnlocked(doc, knownName);
            }
        }

        public ChatProjectSession Activate(Document doc, string knownName = null)
        {
            lock (_gate)
            {
                ChatProjectSession session = EnsureProjectUnlocked(doc, knownName);
                _active = session;
                return session;
            }
        }

        // Unbinds the document sessions that belong to any user other than the
        // one now signed in, moves them to the detached list and saves them.
        public bool ReleaseOtherUsers()
        {
            // The current user's key is read before taking the gate, so the lookup stays outside
            // the lock.
            string currentKey = ChatProjectResolver.UserKey(AuthenticationService.GetApiUserId());
            var released = new List<ChatProjectSession>();
            lock (_gate)
            {
                // The keys are copied first because removing entries while enumerating the
                // dictionary would throw.
                var stale = new List<Document>();
                foreach (var pair in _byDocument)
                {
                    stale.Add(pair.Key);
                }
                for (int i = 0; i < stale.Count; i++)
                {
                    ChatProjectSession session;
                    if (!_byDocument.TryGetValue(stale[i], out session) || session == null)
                    {
                        continue;
                    }
                    // A session with no user key counts as the current user's and stays bound.
                    if (string.Equals(string.IsNullOrEmpty(session.UserKey) ? currentKey : session.UserKey, currentKey, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    _byDocument.Remove(stale[i]);
                    if (ReferenceEquals(_active, session))
                    {
                        _active = null;
                    }
                    // Several documents can map to the same session, so one session can turn up
                    // more than once here; it is collected and detached only once.
                    bool isDup = false;
                    for (int j = 0; j < released.Count; j++)
                    {
                        if (ReferenceEquals(released[j], session))
                        {
                            isDup = true;
                        }
                    }
                    if (!isDup)
                    {
                        released.Add(session);
                    }
                }
                for (int i = 0; i < released.Count; i++)
                {
                    bool inDetached = false;
                    for (int j = 0; j < _detached.Count; j++)
                    {
                        if (ReferenceEquals(_detached[j], released[i]))
                        {
                            inDetached = true;
                        }
                    }
                    if (!inDetached)
                    {
                        _detached.Add(released[i]);
                    }
                    // The detached list is capped at MaxOpenTabs and drops its oldest entry first.
                    // With 8 detached sessions, adding a ninth evicts the one at index 0.
                    while (_detached.Count > MaxOpenTabs)
                    {
                        _detached.RemoveAt(0);
                    }
                }
            }
            // Saving happens after the gate is released so file I/O never blocks other callers. A
            // failed save is logged and the rest are still attempted.
            for (int i = 0; i < released.Count; i++)
            {
                try { _store.SaveSession(released[i]); }
                catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.ReleaseOtherUsers", ex); }
            }
            return released.Count > 0;
        }

        // Looks a thread up in the named project first, then in every open
        // or detached session.
        public ChatThread FindThread(string projectKey, string threadId)
        {
            if (string.IsNullOrEmpty(threadId))
            {
                return null;
            }
            lock (_gate)
            {
                // Prefer the project the caller names.
                if (!string.IsNullOrEmpty(projectKey))
                {
                    ChatProjectSession bound = FindSessionUnlocked(projectKey);
                    ChatThread boundThread;
                    if (bound != null && bound.Threads.TryGetValue(threadId, out boundThread))
                    {
                        return boundThread;
                    }
                }
                foreach (var pair in _byDocument)
                {
                    ChatThread thread;
                    if (pair.Value.Threads.TryGetValue(threadId, out thread))
                    {
                        return thread;
                    }
                }
                for (int i = 0; i < _detached.Count; i++)
                {
                    ChatThread thread;
                    if (_detached[i].Threads.TryGetValue(threadId, out thread))
                    {
                        return thread;
                    }
                }
                return null;
            }
        }

        public void PersistThread(ChatThread thread)
        {
            if (thread == null || string.IsNullOrWhiteSpace(thread.ProjectKey))
            {
                return;
            }
            ChatProjectIndex index;
            lock (_gate)
            {
                // The owner is matched by reference, so a copy with the same id in another session
                // is not treated as the owner. When no owner is found, the index passed to the
                // store is null.
                ChatProjectSession owner = FindOwnerUnlocked(thread);
                index = owner?.Index;
                if (owner != null)
                {
                    // A thread with no user key takes its owner's, so the stored file lands under
                    // the same user as its project.
                    if (string.IsNullOrEmpty(thread.UserKey))
                    {
                        thread.UserKey = owner.UserKey;
                    }
                    // The session keeps the index's display name when it has one; a null index
                    // name leaves the current name unchanged.
                    owner.DisplayName = owner.Index.DisplayName ?? owner.DisplayName;
                }
            }
            // The write goes through the store outside the gate; failures are logged and never
            // thrown to the caller.
            try { _store.SaveThread(thread, index); }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.PersistThread", ex); }
        }

        public void Release(Document doc)
        {
            if (doc == null)
            {
                return;
            }
            ChatProjectSession session;
            bool remove = false;
            lock (_gate)
            {
                if (!_byDocument.TryGetValue(doc, out session))
                {
                    return;
                }
                _byDocument.Remove(doc);
                // Documents at one saved path share a session. While another document still maps
                // to it, it stays active, and it is neither detached nor saved here.
                bool stillMapped = false;
                foreach (var pair in _byDocument)
                {
                    if (ReferenceEquals(pair.Value, session))
                    {
                        stillMapped = true;
                        break;
                    }
                }
                if (ReferenceEquals(_active, session) && !stillMapped)
                {
                    _active = null;
                }
                if (stillMapped || session == null)
                {
                    return;
                }
                // A drawing that was never saved cannot be matched again once it
                // closes, so its project is dropped; saved ones stay detached.
                remove = !session.SavedToDisk;
                // Saved sessions go to the detached list, which keeps at most MaxOpenTabs entries
                // and drops the oldest first.
                if (!remove)
                {
                    _detached.Add(session);
                    while (_detached.Count > MaxOpenTabs)
                    {
                        _detached.RemoveAt(0);
                    }
                }
            }
            try
            {
                // The session is saved even when its project is about to be deleted. The delete
                // runs only after a successful save, because an exception skips it.
                _store.SaveSession(session);
                if (remove)
                {
                    _store.DeleteProject(session.UserKey, session.ProjectKey);
                }
            }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.Release", ex); }
        }

        // Repoint a document's project at its saved path. When that path gives a
        // new project key, the stored project is moved and its threads follow.
        // Returns true only when the project key changed.
        public bool NoteSaved(Document doc, string savedPath = null)
        {
            if (doc == null)
            {
                return false;
            }
            ChatProjectSession session;
            string path, previousKey, nextKey, label;
            lock (_gate)
            {
                // An explicit saved path wins over the document name. Only a path the resolver
                // accepts as saved goes on; anything else returns false with nothing changed.
                path = !string.IsNullOrWhiteSpace(savedPath) ? savedPath : SafeDocumentName(doc);
                if (!ChatProjectResolver.IsSavedPath(path))
                {
                    return false;
                }
                ChatProjectSession existing;
                // A document not yet bound is registered here under the saved path.
                session = _byDocument.TryGetValue(doc, out existing) ? existing : EnsureProjectUnlocked(doc, path);
            }
            nextKey = ChatProjectResolver.KeyForSavedPath(path);
            label = ChatProjectResolver.FileLabel(path);
            previousKey = session.ProjectKey;
            try
            {
                // The stored project is moved before any in-memory key changes. If the move
                // throws, the session keeps its old keys and false is returned, so memory and
                // store stay in step.
                if (!string.Equals(previousKey, nextKey, StringComparison.Ordinal))
                {
                    _store.MoveProject(session.UserKey, previousKey, nextKey);
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("ChatSessionManager.NoteSaved move", ex);
                return false;
            }
            lock (_gate)
            {
                // Every thread gets the new key too; otherwise later PersistThread calls would
                // write under the old project.
                session.ProjectKey = nextKey;
                session.SavedToDisk = true;
                session.DisplayName = label;
                session.Index.ProjectKey = nextKey;
                session.Index.DisplayName = label;
                foreach (var pair in session.Threads)
                {
                    pair.Value.ProjectKey = nextKey;
                }
            }
            try { _store.SaveSession(session); }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.NoteSaved save", ex); }
            // A save that keeps the same key still updates the label and SavedToDisk flag but
            // reports false.
            return !string.Equals(previousKey, nextKey, StringComparison.Ordinal);
        }

        // Active document tabs, split into open and closed in index order.
        public ChatTabSnapshot ActiveSnapshot()
        {
            // With no active session, or one without an index, an empty snapshot is returned
            // rather than null.
            var snapshot = new ChatTabSnapshot();
            lock (_gate)
            {
                ChatProjectSession session = _active;
                if (session?.Index?.Threads == null)
                {
                    return snapshot;
                }
                snapshot.ActiveThreadId = session.Index.ActiveThreadId ?? "";
                for (int i = 0; i < session.Index.Threads.Count; i++)
                {
                    ChatThreadSummary summary = session.Index.Threads[i];
                    // Index entries with no id are skipped. An entry whose thread is not loaded
                    // still shows, with an empty transcript key and not busy.
                    if (summary == null || string.IsNullOrWhiteSpace(summary.Id))
                    {
                        continue;
                    }
                    ChatThread thread;
                    if (!session.Threads.TryGetValue(summary.Id, out thread))
                    {
                        thread = null;
                    }
                    var entry = new ChatTabEntry
                    {
                        Id = summary.Id,
                        TranscriptKey = thread?.EnsureTranscriptKey() ?? "",
                        Title = string.IsNullOrWhiteSpace(summary.Title) ? "New chat" : summary.Title,
                        HasUnread = summary.HasUnread,
                        IsBusy = thread != null && thread.IsBusy
                    };
                    if (summary.Closed)
                    {
                        snapshot.Closed.Add(entry);
                    }
                    else
                    {
                        snapshot.Open.Add(entry);
                    }
                }
            }
            return snapshot;
        }

        public List<ChatHistoryEntry> HistorySnapshot()
        {
            var entries = new List<ChatHistoryEntry>();
            lock (_gate)
            {
                ChatProjectSession session = _active;
                if (session?.Index?.Threads == null)
                {
                    return entries;
                }
                for (int i = 0; i < session.Index.Threads.Count; i++)
                {
                    ChatThreadSummary summary = session.Index.Threads[i];
                    if (summary == null || string.IsNullOrWhiteSpace(summary.Id))
                    {
                        continue;
                    }
                    ChatThread thread;
                    if (!session.Threads.TryGetValue(summary.Id, out thread))
                    {
                        thread = null;
                    }
                    // The history list applies the same "New chat" default title as the tabs, and
                    // the custom-title test below compares against it.
                    string title = string.IsNullOrWhiteSpace(summary.Title) ? "New chat" : summary.Title;
                    var texts = new List<string>();
                    string firstUserText = "";
                    if (thread != null)
                    {
                        // Here thread.Sync is taken while _gate is held, as RenameThread also
                        // does. Keeping this order (_gate, then thread.Sync) avoids a deadlock
                        // with code that locks in the opposite order.
                        lock (thread.Sync)
                        {
                            for (int idx = 0; idx < thread.Messages.Count; idx++)
                            {
                                ChatMessageRecord msg = thread.Messages[idx];
                                // Only non-blank text messages from the user or the assistant
                                // count. firstUserText is the earliest such user message in
                                // message order.
                                if (msg == null || !string.Equals(msg.Kind, "text", StringComparison.Ordinal))
                                {
                                    continue;
                                }
                                if (!(string.Equals(msg.Role, "user", StringComparison.Ordinal)
                                      || string.Equals(msg.Role, "assistant", StringComparison.Ordinal)))
                                {
                                    continue;
                                }
                                if (string.IsNullOrWhiteSpace(msg.Text))
                                {
                                    continue;
                                }
                                texts.Add(msg.Text);
                                if (firstUserText.Length == 0 && string.Equals(msg.Role, "user", StringComparison.Ordinal))
                                {
                                    firstUserText = msg.Text;
                                }
                            }
                        }
                    }
                    bool hasCustomTitle = !string.Equals(title, "New chat", StringComparison.Ordinal);
                    // A chat with no countable text and the default title is left out of the
                    // history entirely.
                    if (texts.Count == 0 && !hasCustomTitle)
                    {
                        continue;
                    }
                    entries.Add(new ChatHistoryEntry
                    {
                        Id = summary.Id,
                        TranscriptKey = thread?.EnsureTranscriptKey() ?? "",
                        Title = title,
                        UpdatedUtc = summary.UpdatedUtc,
                        Closed = summary.Closed,
                        HasUnread = summary.HasUnread,
                        IsBusy = thread != null && thread.IsBusy,
                        FirstUserText = firstUserText,
                        Texts = texts
                    });
                }
            }
            return entries;
        }

        // Create a fresh chat right after the active tab and make it active.
        public ChatThread CreateThread()
        {
            ChatThread created = null;
            ChatProjectIndex index = null;
            var removedIds = new List<string>();
            string projectKey = null;
            string userKey = null;
            bool indexOnly = false;
            lock (_gate)
            {
                ChatProjectSession session = _active;
                if (session == null)
                {
                    return null;
                }
                projectKey = session.ProjectKey;
                userKey = session.UserKey;
                // Trimming runs first so there is room for a new entry. It only removes closed,
                // idle threads, so the count can stay at the cap.
                removedIds.AddRange(TrimStoredUnlocked(session));
                // Nothing could be trimmed: the store is full, no new chat.
                if (session.Index.Threads.Count >= MaxStoredThreads)
                {
                    // When the index is full, the index is still saved so the trim is persisted,
                    // and null is returned.
                    indexOnly = true;
                    index = session.Index;
                }
                else
                {
                    created = new ChatThread
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        ProjectKey = session.ProjectKey,
                        UserKey = session.UserKey,
                        Title = "New chat",
                        CreatedUtc = DateTime.UtcNow,
                        UpdatedUtc = DateTime.UtcNow
                    };
                    session.Threads[created.Id] = created;
                    var summary = new ChatThreadSummary
                    {
                        Id = created.Id,
                        Title = created.Title,
                        UpdatedUtc = created.UpdatedUtc
                    };
                    // The new tab goes right after the active tab. With no active tab found (-1),
                    // it is appended at the end.
                    int activeAt = FindSummaryIndex(session, session.Index.ActiveThreadId);
                    int insertAt = activeAt < 0 ? session.Index.Threads.Count : activeAt + 1;
                    session.Index.Threads.Insert(insertAt, summary);
                    session.Index.ActiveThreadId = created.Id;
                    // Adding a tab can push the open count past MaxOpenTabs; the cap closes
                    // another tab, never the new active one.
                    EnforceOpenCapUnlocked(session);
                    index = session.Index;
                }
            }
            // Files of trimmed threads are deleted after the gate is released, alongside the save.
            DeleteRemovedFiles(userKey, projectKey, removedIds);
            try
            {
                if (indexOnly)
                {
                    _store.SaveIndex(index);
                }
                else if (created != null)
                {
                    _store.SaveThread(created, index);
                }
            }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.CreateThread", ex); }
            return created;
        }

        public ChatThread SelectThread(string threadId)
        {
            if (string.IsNullOrWhiteSpace(threadId))
            {
                return null;
            }
            ChatThread show = null;
            ChatProjectIndex index = null;
            lock (_gate)
            {
                ChatProjectSession session = _active;
                ChatThread thread;
                if (session == null || !session.Threads.TryGetValue(threadId, out thread))
                {
                    return null;
                }
                ChatThreadSummary summary = FindSummary(session, threadId);
                // A closed tab cannot be selected this way; ReopenThread must open it first.
                if (summary == null || summary.Closed)
                {
                    return null;
                }
                summary.HasUnread = false;
                session.Index.ActiveThreadId = threadId;
                show = thread;
                index = session.Index;
            }
            try { _store.SaveIndex(index); }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.SelectThread", ex); }
            return show;
        }

        public void ClearUnread(string projectKey, string threadId)
        {
            if (string.IsNullOrWhiteSpace(projectKey) || string.IsNullOrWhiteSpace(threadId))
            {
                return;
            }
            ChatProjectIndex index = null;
            lock (_gate)
            {
                ChatProjectSession session = FindSessionUnlocked(projectKey);
                ChatThreadSummary summary = FindSummary(session, threadId);
                // When the flag is already clear, nothing is written.
                if (summary == null || !summary.HasUnread)
                {
                    return;
                }
                summary.HasUnread = false;
                // The index comes from the session found by project key, which may be a detached
                // or inactive one.
                index = session?.Index;
            }
            try { _store.SaveIndex(index); }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.ClearUnread", ex); }
        }

        public void MarkUnread(string projectKey, string threadId)
        {
            if (string.IsNullOrWhiteSpace(projectKey) || string.IsNullOrWhiteSpace(threadId))
            {
                return;
            }
            ChatProjectIndex index = null;
            lock (_gate)
            {
                ChatProjectSession session = FindSessionUnlocked(projectKey);
                ChatThreadSummary summary = FindSummary(session, threadId);
                // When the flag is already set, nothing is written.
                if (summary == null || summary.HasUnread)
                {
                    return;
                }
                summary.HasUnread = true;
                index = session?.Index;
            }
            try { _store.SaveIndex(index); }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.MarkUnread", ex); }
        }

        // Close a tab. When it was the active one, the nearest open tab takes
        // over, or a fresh chat is started when none is left.
        public ChatThread HideThread(string threadId)
        {
            if (string.IsNullOrWhiteSpace(threadId))
            {
                // An empty id changes nothing and returns the current active thread.
                return ActiveThread;
            }
            ChatThread created = null;
            ChatThread resultThread = null;
            ChatProjectIndex index = null;
            string projectKey = null;
            string userKey = null;
            var removedIds = new List<string>();
            lock (_gate)
            {
                ChatProjectSession session = _active;
                if (session == null)
                {
                    return null;
                }
                projectKey = session.ProjectKey;
                userKey = session.UserKey;
                ChatThreadSummary summary = FindSummary(session, threadId);
                // An unknown or already closed tab leaves everything as it was.
                if (summary == null || summary.Closed)
                {
                    return session.ActiveThread;
                }
                summary.Closed = true;
                bool wasActive = string.Equals(session.Index.ActiveThreadId, threadId, StringComparison.Ordinal);
                if (wasActive)
                {
                    // The replacement is the nearest open tab after the closed one, else before
                    // it. Its unread mark is cleared because it becomes visible.
                    string next = NearestOpenId(session, threadId);
                    if (string.IsNullOrEmpty(next))
                    {
                        // Only closed tabs remain: open a fresh chat.
                        created = InsertNewThreadUnlocked(session, removedIds);
                        resultThread = created;
                    }
                    else
                    {
                        session.Index.ActiveThreadId = next;
                        ChatThreadSummary nextSummary = FindSummary(session, next);
                        if (nextSummary != null)
                        {
                            nextSummary.HasUnread = false;
                        }
                        session.Threads.TryGetValue(next, out resultThread);
                    }
                }
                else
                {
                    resultThread = session.ActiveThread;
                }
                index = session.Index;
            }
            DeleteRemovedFiles(userKey, projectKey, removedIds);
            try
            {
                // A created thread is saved with the index; otherwise only the index is written.
                if (created != null)
                {
                    _store.SaveThread(created, index);
                }
                else
                {
                    _store.SaveIndex(index);
                }
            }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.HideThread", ex); }
            return resultThread;
        }

        public ChatThread ReopenThread(string threadId)
        {
            if (string.IsNullOrWhiteSpace(threadId))
            {
                return null;
            }
            ChatThread opened = null;
            ChatProjectIndex index = null;
            lock (_gate)
            {
                ChatProjectSession session = _active;
                if (session == null || !session.Threads.TryGetValue(threadId, out opened))
                {
                    return null;
                }
                ChatThreadSummary summary = FindSummary(session, threadId);
                if (summary == null)
                {
                    return null;
                }
                // Reopening makes the tab active and may close another idle tab to respect
                // MaxOpenTabs.
                summary.Closed = false;
                summary.HasUnread = false;
                session.Index.ActiveThreadId = threadId;
                EnforceOpenCapUnlocked(session);
                index = session.Index;
            }
            try { _store.SaveIndex(index); }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.ReopenThread", ex); }
            return opened;
        }

        // Remove a thread and its stored file; a busy thread is left alone.
        public bool DeleteThread(string threadId, out ChatThread show)
        {
            show = null;
            if (string.IsNullOrWhiteSpace(threadId))
            {
                return false;
            }
            ChatThread replacement = null;
            ChatProjectIndex index = null;
            string projectKey = null;
            string userKey = null;
            var removedIds = new List<string>();
            lock (_gate)
            {
                ChatProjectSession session = _active;
                ChatThread thread;
                if (session == null || !session.Threads.TryGetValue(threadId, out thread))
                {
                    return false;
                }
                // A busy thread is never deleted, so an in-flight reply keeps its owner.
                if (thread.IsBusy)
                {
                    return false;
                }
                session.Threads.Remove(threadId);
                // The loop walks backwards so RemoveAt does not skip entries, and it removes every
                // summary carrying this id.
                for (int i = session.Index.Threads.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(session.Index.Threads[i].Id, threadId, StringComparison.Ordinal))
                    {
                        session.Index.Threads.RemoveAt(i);
                    }
                }
                bool wasActive = string.Equals(session.Index.ActiveThreadId, threadId, StringComparison.Ordinal);
                // A new active tab is chosen when the deleted one was active, or when no open tab
                // remains. The first open tab in index order is used, or a fresh chat is started.
                if (wasActive || session.Index.Threads.Count == 0 || CountOpen(session) == 0)
                {
                    string next = FirstOpenId(session);
                    if (string.IsNullOrEmpty(next))
                    {
                        replacement = InsertNewThreadUnlocked(session, removedIds);
                        show = replacement;
                    }
                    else
                    {
                        session.Index.ActiveThreadId = next;
                        ChatThreadSummary nextSummary = FindSummary(session, next);
                        if (nextSummary != null)
                        {
                            nextSummary.HasUnread = false;
                        }
                        session.Threads.TryGetValue(next, out show);
                    }
                }
                else
                {
                    show = session.ActiveThread;
                }
                projectKey = session.ProjectKey;
                userKey = session.UserKey;
                index = session.Index;
            }
            try
            {
                // The thread file is removed only when the session has a project key. Errors are
                // logged and true is still returned, since memory has already changed.
                if (!string.IsNullOrEmpty(projectKey))
                {
                    _store.DeleteThreadFile(userKey, projectKey, threadId);
                }
                DeleteRemovedFiles(userKey, projectKey, removedIds);
                if (replacement != null)
                {
                    _store.SaveThread(replacement, index);
                }
                else
                {
                    _store.SaveIndex(index);
                }
            }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.DeleteThread", ex); }
            return true;
        }

        // Drag reorder among open tabs: openIndex is the drop position among the
        // open tabs only; closed tabs keep their places in the index.
        public void MoveThread(string threadId, int openIndex)
        {
            if (string.IsNullOrWhiteSpace(threadId))
            {
                return;
            }
            ChatProjectIndex index = null;
            lock (_gate)
            {
                ChatProjectSession session = _active;
                if (session == null)
                {
                    return;
                }
                int fromSummary = FindSummaryIndex(session, threadId);
                if (fromSummary < 0)
                {
                    return;
                }
                ChatThreadSummary moved = session.Index.Threads[fromSummary];
                if (moved.Closed)
                {
                    return;
                }
                // fromOpen is the tab's position among open tabs only, matching how openIndex is
                // counted.
                int fromOpen = 0;
                for (int i = 0; i < fromSummary; i++)
                {
                    if (!session.Index.Threads[i].Closed)
                    {
                        fromOpen++;
                    }
                }
                session.Index.Threads.RemoveAt(fromSummary);
                // A slot after the moved tab's own position shifts down by one
                // once the tab is removed.
                if (openIndex > fromOpen)
                {
                    openIndex--;
                }
                // Negative drop positions clamp to the first open slot.
                if (openIndex < 0)
                {
                    openIndex = 0;
                }
                int openPos = 0;
                // A position past the last open tab leaves insertAt at the end of the whole list,
                // after any trailing closed tabs.
                int insertAt = session.Index.Threads.Count;
                for (int i = 0; i < session.Index.Threads.Count; i++)
                {
                    if (!session.Index.Threads[i].Closed)
                    {
                        if (openPos == openIndex)
                        {
                            insertAt = i;
                            break;
                        }
                        openPos++;
                    }
                }
                session.Index.Threads.Insert(insertAt, moved);
                index = session.Index;
            }
            try { _store.SaveIndex(index); }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.MoveThread", ex); }
        }

        public bool RenameThread(string threadId, string title)
        {
            // The title is trimmed and capped at 40 characters, with trailing spaces of the cut
            // removed. For example, a 45-character title keeps its first 40 characters minus any
            // spaces left at the cut.
            title = (title ?? "").Trim();
            if (string.IsNullOrWhiteSpace(threadId) || string.IsNullOrWhiteSpace(title))
            {
                return false;
            }
            if (title.Length > 40)
            {
                title = title.Substring(0, 40).TrimEnd();
            }
            ChatThread thread = null;
            ChatProjectIndex index = null;
            lock (_gate)
            {
                ChatProjectSession session = _active;
                if (session == null || !session.Threads.TryGetValue(threadId, out thread))
                {
                    return false;
                }
                ChatThreadSummary summary = FindSummary(session, threadId);
                if (summary == null)
                {
                    return false;
                }
                // The thread's fields are changed under its own lock while _gate is held, in the
                // same order as HistorySnapshot.
                lock (thread.Sync)
                {
                    thread.Title = title;
                    thread.UpdatedUtc = DateTime.UtcNow;
                }
                summary.Title = title;
                summary.UpdatedUtc = thread.UpdatedUtc;
                index = session.Index;
            }
            try { _store.SaveThread(thread, index); }
            catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.RenameThread", ex); }
            return true;
        }

        // Keeps the stored thread count below the limit by dropping the least
        // recently updated closed, idle threads. Returns the dropped ids.
        private List<string> TrimStoredUnlocked(ChatProjectSession session)
        {
            var removed = new List<string>();
            // The loop runs while the count is at or above the limit, so it ends with room for one
            // more. With 50 threads, it removes one.
            while (session.Index.Threads.Count >= MaxStoredThreads)
            {
                ChatThreadSummary candidate = null;
                int candidateIndex = -1;
                for (int i = 0; i < session.Index.Threads.Count; i++)
                {
                    ChatThreadSummary summary = session.Index.Threads[i];
                    // Open tabs and busy threads are never trimmed. With none left to pick, the
                    // loop stops and the count can stay at or above the limit.
                    if (summary == null || !summary.Closed)
                    {
                        continue;
                    }
                    ChatThread thread;
                    if (session.Threads.TryGetValue(summary.Id, out thread) && thread.IsBusy)
                    {
                        continue;
                    }
                    // On equal UpdatedUtc values, the earliest in index order is picked.
                    if (candidate == null || summary.UpdatedUtc < candidate.UpdatedUtc)
                    {
                        candidate = summary;
                        candidateIndex = i;
                    }
                }
                if (candidate == null || candidateIndex < 0)
                {
                    break;
                }
                session.Index.Threads.RemoveAt(candidateIndex);
                session.Threads.Remove(candidate.Id);
                removed.Add(candidate.Id);
            }
            return removed;
        }

        // Tabs stay bounded by closing the first idle open tab that is not the
        // active one.
        private void EnforceOpenCapUnlocked(ChatProjectSession session)
        {
            // The active tab and busy tabs are never closed, so the open count can remain above
            // MaxOpenTabs when no other tab qualifies.
            while (CountOpen(session) > MaxOpenTabs)
            {
                string closeId = null;
                // The first qualifying tab in index order closes, so the leftmost idle tabs go
                // first.
                for (int i = 0; i < session.Index.Threads.Count; i++)
                {
                    ChatThreadSummary candidate = session.Index.Threads[i];
                    if (candidate.Closed || string.Equals(candidate.Id, session.Index.ActiveThreadId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    ChatThread cand;
                    if (session.Threads.TryGetValue(candidate.Id, out cand) && cand.IsBusy)
                    {
                        continue;
                    }
                    closeId = candidate.Id;
                    break;
                }
                if (string.IsNullOrEmpty(closeId))
                {
                    break;
                }
                ChatThreadSummary summary = FindSummary(session, closeId);
                if (summary == null)
                {
                    break; // should not happen, but never loop forever
                }
                summary.Closed = true;
            }
        }

        /// <summary>
        /// The same as CreateThread, except the tab is appended at the end and the new thread is
        /// not saved here; the caller saves it.
        /// </summary>
        private ChatThread InsertNewThreadUnlocked(ChatProjectSession session, List<string> removed)
        {
            removed.AddRange(TrimStoredUnlocked(session));
            var created = new ChatThread
            {
                Id = Guid.NewGuid().ToString("N"),
                ProjectKey = session.ProjectKey,
                UserKey = session.UserKey,
                Title = "New chat",
                CreatedUtc = DateTime.UtcNow,
                UpdatedUtc = DateTime.UtcNow
            };
            session.Threads[created.Id] = created;
            session.Index.Threads.Add(new ChatThreadSummary
            {
                Id = created.Id,
                Title = created.Title,
                UpdatedUtc = created.UpdatedUtc
            });
            session.Index.ActiveThreadId = created.Id;
            EnforceOpenCapUnlocked(session);
            return created;
        }

        private static int CountOpen(ChatProjectSession session)
        {
            int n = 0;
            for (int i = 0; i < session.Index.Threads.Count; i++)
            {
                if (!session.Index.Threads[i].Closed)
                {
                    n++;
                }
            }
            return n;
        }

        private static string FirstOpenId(ChatProjectSession session)
        {
            for (int i = 0; i < session.Index.Threads.Count; i++)
            {
                if (!session.Index.Threads[i].Closed)
                {
                    return session.Index.Threads[i].Id;
                }
            }
            return null;
        }

        // The nearest open tab after the closed one in the displayed order,
        // else the nearest before it.
        private static string NearestOpenId(ChatProjectSession session, string closedId)
        {
            // An id not in the index gives -1, and the scan then covers the whole list from the
            // start.
            int at = FindSummaryIndex(session, closedId);
            for (int i = at + 1; i < session.Index.Threads.Count; i++)
            {
                if (!session.Index.Threads[i].Closed && !string.Equals(session.Index.Threads[i].Id, closedId, StringComparison.Ordinal))
                {
                    return session.Index.Threads[i].Id;
                }
            }
            for (int i = at - 1; i >= 0; i--)
            {
                if (!session.Index.Threads[i].Closed && !string.Equals(session.Index.Threads[i].Id, closedId, StringComparison.Ordinal))
                {
                    return session.Index.Threads[i].Id;
                }
            }
            return null;
        }

        private static int FindSummaryIndex(ChatProjectSession session, string threadId)
        {
            if (string.IsNullOrEmpty(threadId) || session.Index?.Threads == null)
            {
                return -1;
            }
            for (int i = 0; i < session.Index.Threads.Count; i++)
            {
                if (string.Equals(session.Index.Threads[i].Id, threadId, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        private static ChatThreadSummary FindSummary(ChatProjectSession session, string threadId)
        {
            if (session?.Index?.Threads == null || string.IsNullOrEmpty(threadId))
            {
                return null;
            }
            int i = FindSummaryIndex(session, threadId);
            return i >= 0 ? session.Index.Threads[i] : null;
        }

        private void DeleteRemovedFiles(string userKey, string projectKey, List<string> threadIds)
        {
            if (string.IsNullOrWhiteSpace(projectKey))
            {
                return;
            }
            for (int i = 0; i < threadIds.Count; i++)
            {
                // Each deletion is tried on its own, so one failure does not stop the rest.
                try { _store.DeleteThreadFile(userKey, projectKey, threadIds[i]); }
                catch (Exception ex) { StartupDiagnostics.LogException("ChatSessionManager.DeleteRemovedFiles", ex); }
            }
        }

        private ChatProjectSession EnsureProjectUnlocked(Document doc, string knownName)
        {
            ChatProjectSession existing;
            if (_byDocument.TryGetValue(doc, out existing))
            {
                // A bound document keeps its session; a non-blank known name only refreshes the
                // label.
                if (!string.IsNullOrWhiteSpace(knownName))
                {
                    existing.DisplayName = ChatProjectResolver.FileLabel(knownName);
                }
                return existing;
            }

            string name = knownName ?? SafeDocumentName(doc);
            bool saved = ChatProjectResolver.IsSavedPath(name);
            // Saved drawings get a key derived from their path, so they can be matched again.
            // Unsaved ones get a fresh key each time.
            string primaryKey = saved ? ChatProjectResolver.KeyForSavedPath(name) : ChatProjectResolver.NewUnsavedKey();

            if (saved)
            {
                // A second document at the same saved path shares the existing session instead of
                // loading a copy.
                foreach (var pair in _byDocument)
                {
                    if (string.Equals(pair.Value.ProjectKey, primaryKey, StringComparison.Ordinal))
                    {
                        _byDocument[doc] = pair.Value;
                        return pair.Value;
                    }
                }
            }

            string label = ChatProjectResolver.FileLabel(name);
            ChatProjectSession session;
            try
            {
                session = _store.LoadOrCreate(primaryKey, label, saved);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("ChatSessionManager.EnsureProject", ex);
                session = new ChatProjectSession
                {
                    ProjectKey = primaryKey,
                    DisplayName = label,
                    SavedToDisk = saved,
                    Index = new ChatProjectIndex { ProjectKey = primaryKey, DisplayName = label }
                };
                string key = ChatProjectResolver.UserKey(AuthenticationService.GetApiUserId());
                ChatThread thread = new ChatThread { ProjectKey = primaryKey, UserKey = key, Title = "New chat" };
                session.UserKey = key;
                session.Index.UserKey = key;
                session.Index.ActiveThreadId = thread.Id;
                session.Index.Threads.Add(new ChatThreadSummary { Id = thread.Id, Title = thread.Title, UpdatedUtc = thread.UpdatedUtc });
                session.Threads[thread.Id] = thread;
            }
            // The saved flag and label come from the current name, overriding whatever the store
            // returned.
            session.SavedToDisk = saved;
            session.DisplayName = label;
            _byDocument[doc] = session;
            return session;
        }

        private ChatProjectSession FindOwnerUnlocked(ChatThread thread)
        {
            if (thread == null)
            {
                return null;
            }
            foreach (var pair in _byDocument)
            {
                ChatThread owned;
                if (pair.Value.Threads.TryGetValue(thread.Id, out owned) && ReferenceEquals(owned, thread))
                {
                    return pair.Value;
                }
            }
            for (int i = 0; i < _detached.Count; i++)
            {
                ChatThread owned;
                if (_detached[i].Threads.TryGetValue(thread.Id, out owned) && ReferenceEquals(owned, thread))
                {
                    return _detached[i];
                }
            }
            return null;
        }

        private ChatProjectSession FindSessionUnlocked(string projectKey)
        {
            foreach (var pair in _byDocument)
            {
                if (string.Equals(pair.Value.ProjectKey, projectKey, StringComparison.Ordinal))
                {
                    return pair.Value;
                }
            }
            for (int i = 0; i < _detached.Count; i++)
            {
                if (string.Equals(_detached[i].ProjectKey, projectKey, StringComparison.Ordinal))
                {
                    return _detached[i];
                }
            }
            return null;
        }

        private static string SafeDocumentName(Document doc)
        {
            // doc.Name may throw for a closing document; an empty name is returned in its place.
            try { return doc.Name ?? ""; }
            catch { return ""; }
        }
    }
}
