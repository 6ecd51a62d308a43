/*
 * Stores chat projects per user as protected JSON files under the roaming application data folder.
 * Each project gets one directory holding an index file and one file per thread. Public methods
 * take a lock per user and project from a shared gate table before touching files, so calls on the
 * same project run one at a time. A file that fails to unprotect or deserialize is renamed aside
 * with a .corrupt suffix and treated as missing. Writes protect the text first, then write a
 * temporary file and swap it in. ChatProjectSession holds one loaded index with its threads, and
 * ChatReplyScope carries a reply's target thread along an async flow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using RaldaRix.Models;

namespace RaldaRix.Services
{
	internal sealed class ChatStore
	{
		/// <summary>
		/// Lock objects keyed by user key and project key joined with a newline; entries are added
		/// on first use and never removed, so a key always maps to the same lock.
		/// </summary>
		private readonly ConcurrentDictionary<string, object> _gates
			= new ConcurrentDictionary<string, object>(StringComparer.Ordinal);

		/// <summary>
		/// Reads the index, then each listed thread, all under one hold of the project gate. A
		/// listed thread whose file is missing or unreadable is rebuilt empty with the summary's
		/// title, but it is not written back here. The savedToDisk flag is only copied onto the
		/// session.
		/// </summary>
		public ChatProjectSession LoadOrCreate(string projectKey, string displayName, bool savedToDisk)
		{
			string userKey = CurrentUserKey();
			lock (Gate(userKey, projectKey))
			{
				// A missing or quarantined index yields a fresh one. The stored display name is
				// kept unless a non-blank one is passed in.
				ChatProjectIndex index = ReadIndex(userKey, projectKey)
					?? new ChatProjectIndex { SchemaVersion = 1, ProjectKey = projectKey, DisplayName = displayName ?? "" };
				index.ProjectKey = projectKey;
				if (!string.IsNullOrWhiteSpace(displayName)) index.DisplayName = displayName;
				index.UserKey = userKey;

				ChatProjectSession session = new ChatProjectSession
				{
					ProjectKey = projectKey,
					DisplayName = index.DisplayName ?? displayName ?? "",
					SavedToDisk = savedToDisk,
					Index = index,
					UserKey = userKey
				};
				if (index.Threads == null) index.Threads = new List<ChatThreadSummary>();
				for (int i = 0; i < index.Threads.Count; i++)
				{
					ChatThreadSummary summary = index.Threads[i];
					// Summaries with a null or blank id are skipped rather than loaded.
					if (summary == null || string.IsNullOrWhiteSpace(summary.Id)) continue;
					ChatThread thread = ReadThread(userKey, projectKey, summary.Id)
						?? NewThread(projectKey, summary.Id, summary.Title);
					thread.ProjectKey = projectKey; thread.UserKey = userKey;
					// Keyed by the thread's own id, so duplicate summaries collapse to one entry
					// and the last one read wins.
					session.Threads[thread.Id] = thread;
				}
				if (session.Threads.Count == 0)
				{
					// An empty project always ends up with one thread, and both its file and the
					// index are written at once so the next load finds it.
					ChatThread thread = NewThread(projectKey, Guid.NewGuid().ToString("N"), "New chat");
					thread.UserKey = userKey;
					session.Threads[thread.Id] = thread;
					index.Threads.Add(new ChatThreadSummary { Id = thread.Id, Title = thread.Title, UpdatedUtc = thread.UpdatedUtc });
					index.ActiveThreadId = thread.Id;
					WriteIndex(index); WriteThread(thread);
				}
				else if (string.IsNullOrWhiteSpace(index.ActiveThreadId) || !session.Threads.ContainsKey(index.ActiveThreadId))
				{
					// An active id that is blank or names no loaded thread is replaced by
					// whichever thread enumeration yields first, and the index is rewritten.
					foreach (KeyValuePair<string, ChatThread> pair in session.Threads) { index.ActiveThreadId = pair.Key; break; }
					WriteIndex(index);
				}
				session.UserKey = userKey;
				if (session.Index != null) session.Index.UserKey = userKey;
				foreach (KeyValuePair<string, ChatThread> pair in session.Threads) pair.Value.UserKey = userKey;
				return session;
			}
		}

		/// <summary>
		/// The index, when given, is written before the thread file. When it is null only the
		/// thread is written and no summary is refreshed.
		/// </summary>
		public void SaveThread(ChatThread thread, ChatProjectIndex index)
		{
			if (thread == null || string.IsNullOrWhiteSpace(thread.ProjectKey)) return;
			string userKey = string.IsNullOrEmpty(thread.UserKey) ? CurrentUserKey() : thread.UserKey;
			if (index != null && string.IsNullOrEmpty(index.UserKey)) index.UserKey = userKey;
			lock (Gate(userKey, thread.ProjectKey))
			{
				if (index != null)
				{
					UpsertSummary(index, thread);
					index.ProjectKey = thread.ProjectKey;
					WriteIndex(index);
				}
				WriteThread(thread);
			}
		}

		/// <summary>
		/// Writes every thread file, then the index last, all within one hold of the gate.
		/// </summary>
		public void SaveSession(ChatProjectSession session)
		{
			if (session == null || string.IsNullOrWhiteSpace(session.ProjectKey)) return;
			string userKey = string.IsNullOrEmpty(session.UserKey) ? CurrentUserKey() : session.UserKey;
			session.UserKey = userKey;
			if (session.Index != null) session.Index.UserKey = userKey;
			lock (Gate(userKey, session.ProjectKey))
			{
				session.Index.ProjectKey = session.ProjectKey;
				session.Index.DisplayName = session.DisplayName ?? "";
				if (session.Index.Threads == null) session.Index.Threads = new List<ChatThreadSummary>();
				foreach (KeyValuePair<string, ChatThread> pair in session.Threads)
				{
					pair.Value.ProjectKey = session.ProjectKey; pair.Value.UserKey = userKey;
					UpsertSummary(session.Index, pair.Value);
					WriteThread(pair.Value);
				}
				WriteIndex(session.Index);
			}
		}

		/// <summary>
		/// Renames a project directory, deleting any existing target directory and its contents
		/// first. Both gates are taken in ordinal key order, so two moves between the same pair in
		/// opposite directions lock in the same order. For example, moving "b" to "a" locks "a"
		/// then "b".
		/// </summary>
		public void MoveProject(string userKey, string fromKey, string toKey)
		{
			if (string.IsNullOrWhiteSpace(fromKey) || string.IsNullOrWhiteSpace(toKey) || string.Equals(fromKey, toKey, StringComparison.Ordinal)) return;
			if (string.IsNullOrEmpty(userKey)) userKey = CurrentUserKey();
			string first = string.CompareOrdinal(fromKey, toKey) <= 0 ? fromKey : toKey;
			string second = string.Equals(first, fromKey, StringComparison.Ordinal) ? toKey : fromKey;
			lock (Gate(userKey, first)) lock (Gate(userKey, second))
			{
				string from = ProjectDirectory(userKey, fromKey), to = ProjectDirectory(userKey, toKey);
				// With no source directory nothing changes, and an existing target is kept.
				if (!Directory.Exists(from)) return;
				if (Directory.Exists(to)) Directory.Delete(to, true);
				// Creates the parent folder in case the user root does not exist yet.
				Directory.CreateDirectory(Path.GetDirectoryName(to) ?? RootFor(userKey)); Directory.Move(from, to);
			}
		}

		public void DeleteProject(string userKey, string projectKey)
		{
			if (string.IsNullOrWhiteSpace(projectKey)) return;
			if (string.IsNullOrEmpty(userKey)) userKey = CurrentUserKey();
			// Removes the whole project directory, including its index, threads and any .corrupt
			// or .tmp leftovers.
			lock (Gate(userKey, projectKey)) { string d = ProjectDirectory(userKey, projectKey); if (Directory.Exists(d)) Directory.Delete(d, true); }
		}

		public void DeleteThreadFile(string userKey, string projectKey, string threadId)
		{
			if (string.IsNullOrWhiteSpace(projectKey) || string.IsNullOrWhiteSpace(threadId)) return;
			if (string.IsNullOrEmpty(userKey)) userKey = CurrentUserKey();
			lock (Gate(userKey, projectKey))
			{
				string p = ThreadPath(userKey, projectKey, threadId);
				// A failed delete is logged, not thrown.
				try { if (File.Exists(p)) File.Delete(p); } catch (Exception ex) { StartupDiagnostics.LogException("ChatStore.DeleteThreadFile", ex); }
			}
		}

		/// <summary>
		/// Writes only the index and leaves thread files untouched.
		/// </summary>
		public void SaveIndex(ChatProjectIndex index)
		{
			if (index == null || string.IsNullOrWhiteSpace(index.ProjectKey)) return;
			if (string.IsNullOrEmpty(index.UserKey)) index.UserKey = CurrentUserKey();
			lock (Gate(index.UserKey, index.ProjectKey))
			{
				if (index.Threads == null) index.Threads = new List<ChatThreadSummary>();
				WriteIndex(index);
			}
		}

		private static ChatThread NewThread(string projectKey, string id, string title)
		{
			return new ChatThread { Id = id, ProjectKey = projectKey,
				Title = string.IsNullOrWhiteSpace(title) ? "New chat" : title,
				CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow };
		}

		/// <summary>
		/// Finds the summary by ordinal id and adds one if missing. The active id is set only when
		/// the index has none, so saving a thread never moves focus away from another active
		/// thread.
		/// </summary>
		private static void UpsertSummary(ChatProjectIndex index, ChatThread thread)
		{
			// Runs before the copy so the summary takes the title as updated by TouchTitle.
			thread.TouchTitle();
			ChatThreadSummary found = null;
			for (int i = 0; i < index.Threads.Count; i++)
				if (string.Equals(index.Threads[i].Id, thread.Id, StringComparison.Ordinal)) { found = index.Threads[i]; break; }
			if (found == null)
			{
				found = new ChatThreadSummary { Id = thread.Id };
				index.Threads.Add(found);
			}
			found.Title = thread.Title;
			found.UpdatedUtc = thread.UpdatedUtc;
			if (string.IsNullOrWhiteSpace(index.ActiveThreadId)) index.ActiveThreadId = thread.Id;
		}

		/// <summary>
		/// Returns null for a missing, unreadable or undeserializable index. In the last case the
		/// file is moved aside, so the next save starts it fresh.
		/// </summary>
		private ChatProjectIndex ReadIndex(string userKey, string projectKey)
		{
			string json = ReadJson(IndexPath(userKey, projectKey));
			if (string.IsNullOrWhiteSpace(json)) return null;
			try
			{
				ChatProjectIndex index = JsonConvert.DeserializeObject<ChatProjectIndex>(json);
				if (index != null) index.UserKey = userKey;
				return index;
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogException("ChatStore.ReadIndex", ex);
				Quarantine(IndexPath(userKey, projectKey));
				return null;
			}
		}

		private ChatThread ReadThread(string userKey, string projectKey, string threadId)
		{
			string json = ReadJson(ThreadPath(userKey, projectKey, threadId));
			if (string.IsNullOrWhiteSpace(json)) return null;
			try
			{
				ChatThread thread = JsonConvert.DeserializeObject<ChatThread>(json);
				if (thread == null) return null;
				// A file with no stored id takes the id it was looked up by.
				if (string.IsNullOrWhiteSpace(thread.Id)) thread.Id = threadId;
				thread.UserKey = userKey;
				if (thread.Messages == null) thread.Messages = new List<ChatMessageRecord>();
				if (thread.AgentConversation == null)
					thread.AgentConversation = new List<Dictionary<string, string>>();
				// Resume stable ids past anything already on disk.
				ChatMessageIds.Note(thread.NextMessageId);
				for (int i = 0; i < thread.Messages.Count; i++)
					ChatMessageIds.Note(thread.Messages[i].Id);
				return thread;
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogException("ChatStore.ReadThread", ex);
				Quarantine(ThreadPath(userKey, projectKey, threadId));
				return null;
			}
		}

		private void WriteIndex(ChatProjectIndex index)
		{
			// A missing user key is filled in on the index object itself, so it stays set after
			// the write.
			string userKey = string.IsNullOrEmpty(index.UserKey) ? CurrentUserKey() : index.UserKey;
			index.UserKey = userKey;
			WriteAtomic(IndexPath(userKey, index.ProjectKey), JsonConvert.SerializeObject(index));
		}

		private void WriteThread(ChatThread thread)
		{
			string userKey = string.IsNullOrEmpty(thread.UserKey) ? CurrentUserKey() : thread.UserKey;
			thread.UserKey = userKey;
			// What goes to disk is the copy from ToPersistedCopy, and the path uses that copy's
			// project key and id.
			ChatThread toPersist = thread.ToPersistedCopy();
			WriteAtomic(ThreadPath(userKey, toPersist.ProjectKey, toPersist.Id),
				JsonConvert.SerializeObject(toPersist));
		}
		/// <summary>
		/// An unprotect failure or any exception quarantines the file, and the caller sees null
		/// just as for a missing file.
		/// </summary>
		private string ReadJson(string path)
		{
			try
			{
				if (!File.Exists(path)) return null;
				string json;
				if (!ChatFileProtector.TryUnprotect(File.ReadAllBytes(path), out json))
				{
					Quarantine(path); return null;
				}
				return json;
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogException("ChatStore.ReadJson", ex);
				Quarantine(path);
				return null;
			}
		}

		private static void WriteAtomic(string path, string json)
		{
			// The temporary file sits next to the target, so the swap stays within one directory.
			string tmp = path + ".tmp";
			try
			{
				// protect first - if it fails, don't touch the existing file
				byte[] protectedBytes;
				try { protectedBytes = ChatFileProtector.Protect(json); }
				catch (Exception ex)
				{
					StartupDiagnostics.LogException("ChatStore DPAPI protect failed; chat kept in memory", ex);
					return;
				}

				string dir = Path.GetDirectoryName(path);
				if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
				File.WriteAllBytes(tmp, protectedBytes);
				// File.Replace needs an existing destination, so a first write moves the temporary
				// file into place instead. Passing null as the backup keeps no backup copy.
				if (File.Exists(path)) File.Replace(tmp, path, null);
				else File.Move(tmp, path);
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogException("ChatStore.WriteAtomic", ex);
				// Temp cleanup is best effort, and its own failure is swallowed so only the write
				// error is logged.
				try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
			}
		}

		/// <summary>
		/// Keeps only the latest corrupt copy. An older .corrupt file is deleted first because
		/// File.Move fails when the destination exists.
		/// </summary>
		private static void Quarantine(string path)
		{
			try
			{
				if (!File.Exists(path)) return;
				string dest = path + ".corrupt";
				if (File.Exists(dest)) File.Delete(dest);
				File.Move(path, dest);
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogException("ChatStore.Quarantine", ex);
			}
		}

		private object Gate(string userKey, string projectKey)
		{
			// The separator keeps pairs apart that would otherwise join to the same text, such as
			// user "ab" with project "c" and user "a" with project "bc".
			return _gates.GetOrAdd(userKey + "\n" + projectKey, _ => new object());
		}
		private static string CurrentUserKey()
		{
			// The user key comes from the signed-in API user id, mapped through
			// ChatProjectResolver.UserKey.
			return ChatProjectResolver.UserKey(AuthenticationService.GetApiUserId());
		}

		public static string UserRoot()
		{
			return RootFor(CurrentUserKey());
		}

		private static string RootFor(string userKey)
		{
			// An empty user key falls back to the current user. The result is
			// ApplicationData\Lanretia\chats\<userKey>.
			string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			return Path.Combine(appData, "Lanretia", "chats",
				string.IsNullOrEmpty(userKey) ? CurrentUserKey() : userKey);
		}

		private static string ProjectDirectory(string userKey, string projectKey)
		{
			return Path.Combine(RootFor(userKey), projectKey);
		}

		private static string IndexPath(string userKey, string projectKey)
		{
			return Path.Combine(ProjectDirectory(userKey, projectKey), "index.json");
		}

		private static string ThreadPath(string userKey, string projectKey, string threadId)
		{
			// A blank thread id maps to "thread.json".
			string name = string.IsNullOrWhiteSpace(threadId) ? "thread" : threadId;
			return Path.Combine(ProjectDirectory(userKey, projectKey), name + ".json");
		}
	}

	/// <summary>One loaded project workspace with all its threads.</summary>
	internal sealed class ChatProjectSession
	{
		public bool SavedToDisk { get; set; }
		public string ProjectKey { get; set; } = "";
		public string UserKey { get; set; } = "";
		public string DisplayName { get; set; } = "";
		public ChatProjectIndex Index { get; set; } = new ChatProjectIndex();
		public Dictionary<string, ChatThread> Threads { get; } = new Dictionary<string, ChatThread>(StringComparer.Ordinal);

		/// <summary>
		/// Returns the thread named by the active id when it is loaded, otherwise the first thread
		/// enumerated, or null when there are no threads.
		/// </summary>
		public ChatThread ActiveThread
		{
			get
			{
				ChatThread thread;
				if (Index != null && !string.IsNullOrEmpty(Index.ActiveThreadId) && Threads.TryGetValue(Index.ActiveThreadId, out thread))
					return thread;
				foreach (KeyValuePair<string, ChatThread> pair in Threads)
					return pair.Value;
				return null;
			}
		}
	}

	/// <summary>
	/// The thread a chat reply should be rendered into. Set by the client a message was sent
	/// from, and read on the reply's continuations.
	/// </summary>
	internal static class ChatReplyScope
	{
		/// <summary>
		/// An AsyncLocal value set in a flow is seen by that flow's continuations. Changes made
		/// inside a called async method do not flow back to its caller.
		/// </summary>
		private static readonly AsyncLocal<Scope> CurrentLocal = new AsyncLocal<Scope>();
		/// <summary>
		/// A shared disposable that does nothing, handed out by Empty.
		/// </summary>
		private static readonly IDisposable Unbound = new Restore(null, false);

		internal sealed class Scope
		{
			public Scope(string projectKey, string threadId, Autodesk.AutoCAD.ApplicationServices.Document document)
			{
				ProjectKey = projectKey ?? "";
				ThreadId = threadId ?? "";
				Document = document;
			}

			public string ProjectKey { get; }
			public string ThreadId { get; }
			public Autodesk.AutoCAD.ApplicationServices.Document Document { get; }
			/// <summary>
			/// A null thread id becomes empty in the constructor, so such a scope counts as
			/// unbound.
			/// </summary>
			public bool IsBound { get { return ThreadId.Length > 0; } }
		}

		private sealed class Restore : IDisposable
		{
			private readonly Scope _previous;
			private readonly bool _restore;
			private bool _disposed;

			public Restore(Scope previous, bool restore)
			{
				_previous = previous;
				_restore = restore;
			}

			/// <summary>
			/// Restores the scope saved at Enter once, and later Dispose calls do nothing.
			/// Restoring sets the saved value rather than popping, so nested scopes must be
			/// disposed in reverse order to unwind correctly.
			/// </summary>
			public void Dispose()
			{
				if (_disposed || !_restore) return;
				_disposed = true;
				CurrentLocal.Value = _previous;
			}
		}

		public static Scope Current { get { return CurrentLocal.Value; } }

		/// <summary>Binds the current scope only inside this flow until disposed.</summary>
		public static IDisposable Enter(string projectKey, string threadId,
			Autodesk.AutoCAD.ApplicationServices.Document document)
		{
			Scope previous = CurrentLocal.Value;
			CurrentLocal.Value = new Scope(projectKey, threadId, document);
			return new Restore(previous, true);
		}

		/// <summary>
		/// Lets callers keep the same using pattern when there is no thread to bind, without
		/// changing the current scope.
		/// </summary>
		public static IDisposable Empty { get { return Unbound; } }
	}
}
