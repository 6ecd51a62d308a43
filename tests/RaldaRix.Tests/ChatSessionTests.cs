using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    // The chat sessions as the palette's chat panel drives them: tabs, history operations, the user
    // and the drawing's saves and closing.
    public class ChatSessionTests
    {
        public ChatSessionTests()
        {
            // Keeps the chat store in the tests' own user folders.
            TestService.Start();
        }

        /// <summary>
        /// Each document gets its own new Database.
        /// </summary>
        private static Document Doc(string name) => new Document(new Database(), name);

        /// <summary>
        /// A new path on every call, so no two tests share a drawing's chat folder.
        /// </summary>
        private static string SavedPath() => Path.Combine(TestService.Root, "dwg", Guid.NewGuid().ToString("N") + ".dwg");

        [Fact]
        public void TabOperationsAreSavedAndReadBackAfterARestart()
        {
            var path = SavedPath();
            var m = new ChatSessionManager();
            var first = m.Activate(Doc(path)).ActiveThread;
            var second = m.CreateThread();
            second.Append("user", "text", "draw the east wall", null, false, false);
            m.PersistThread(second);
            Assert.True(m.RenameThread(second.Id, "East wall"));
            var third = m.CreateThread();
            // Moving the third tab to the front gives the order third, second that is read back
            // after the restart.
            m.MoveThread(third.Id, 0);

            // Closing the active tab shows the nearest open one after it.
            Assert.Same(first, m.HideThread(third.Id));
            Assert.Equal(new[] { third.Id }, m.ActiveSnapshot().Closed.Select(e => e.Id));
            Assert.Same(second, m.SelectThread(second.Id));
            // Reopening also makes the chat active, so deleting the first tab leaves the third one
            // shown.
            Assert.Same(third, m.ReopenThread(third.Id));
            Assert.True(m.DeleteThread(first.Id, out var shown));
            Assert.Same(third, shown);

            // A new manager holds nothing in memory: order, active tab, title and messages all
            // come from the chat store.
            var restarted = new ChatSessionManager();
            var session = restarted.Activate(Doc(path));
            var snap = restarted.ActiveSnapshot();
            Assert.Equal(new[] { third.Id, second.Id }, snap.Open.Select(e => e.Id));
            Assert.Empty(snap.Closed);
            Assert.Equal(third.Id, snap.ActiveThreadId);
            Assert.Equal("East wall", snap.Open[1].Title);
            Assert.Equal("draw the east wall", session.Threads[second.Id].Messages.Single().Text);
        }

        [Fact]
        public void BusyChatIsKeptAndClosingTheLastTabStartsAFreshOne()
        {
            var m = new ChatSessionManager();
            var session = m.Activate(Doc(SavedPath()));
            var only = session.ActiveThread;

            // A chat whose reply is still streaming is not deleted.
            only.IsBusy = true;
            Assert.False(m.DeleteThread(only.Id, out _));
            only.IsBusy = false;

            // Hiding the only open tab starts a new chat, so at least one tab stays open.
            var fresh = m.HideThread(only.Id);
            Assert.NotSame(only, fresh);
            var snap = m.ActiveSnapshot();
            Assert.Equal(new[] { fresh.Id }, snap.Open.Select(e => e.Id));
            Assert.Equal(new[] { only.Id }, snap.Closed.Select(e => e.Id));

            // A closed chat is reopened, never selected; a reply landing in it marks it unread
            // until it is shown again.
            Assert.Null(m.SelectThread(only.Id));
            m.MarkUnread(session.ProjectKey, only.Id);
            Assert.True(m.ActiveSnapshot().Closed.Single().HasUnread);
            m.ReopenThread(only.Id);
            Assert.False(m.ActiveSnapshot().Open.Single(e => e.Id == only.Id).HasUnread);
        }

        [Fact]
        public void ChatsOfTheUserWhoLeftAreReleased()
        {
            var m = new ChatSessionManager();
            var doc = Doc(SavedPath());
            var before = m.Activate(doc);
            // The session was opened under the current user, so nothing is released.
            Assert.False(m.ReleaseOtherUsers());

            // The drawing's chat was opened while another user was signed in.
            before.UserKey = ChatProjectResolver.UserKey("previous-user");
            var theirs = before.ActiveThread;
            theirs.Append("user", "text", "their private plan", null, false, false);

            // Releasing drops the session and its active chat. Activating again builds a new
            // session that does not hold the previous user's messages.
            Assert.True(m.ReleaseOtherUsers());
            Assert.Null(m.ActiveThread);
            var now = m.Activate(doc);
            Assert.NotSame(before, now);
            Assert.NotSame(theirs, now.ActiveThread);
            Assert.DoesNotContain(now.ActiveThread.Messages, x => x.Text == "their private plan");
        }

        [Fact]
        public void DrawingChatFollowsSaveAsAndAnUnsavedOneIsDroppedOnClose()
        {
            var m = new ChatSessionManager();
            var drawing = Doc("Drawing1.dwg");
            var thread = m.Activate(drawing).ActiveThread;
            thread.Append("user", "text", "keep me", null, false, false);
            m.PersistThread(thread);

            var path = SavedPath();
            // True only when the drawing's path changes: saving again to the same path reports
            // false.
            Assert.True(m.NoteSaved(drawing, path));
            Assert.False(m.NoteSaved(drawing, path));
            m.Release(drawing);
            // The chat was moved with the Save As, so the saved path opens the same chat.
            var reopened = new ChatSessionManager().Activate(Doc(path)).ActiveThread;
            Assert.Equal(thread.Id, reopened.Id);
            Assert.Equal("keep me", reopened.Messages.Single().Text);

            // Drawing2.dwg is never saved, so its chat folder is deleted when it is released.
            var scratch = Doc("Drawing2.dwg");
            var key = m.Activate(scratch).ProjectKey;
            Assert.True(Directory.Exists(Path.Combine(ChatStore.UserRoot(), key)));
            m.Release(scratch);
            Assert.False(Directory.Exists(Path.Combine(ChatStore.UserRoot(), key)));
        }
    }
}
