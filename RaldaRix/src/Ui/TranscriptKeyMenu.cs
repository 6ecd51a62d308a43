using System;
using System.Windows;
using System.Windows.Controls;

namespace RaldaRix.Ui
{
    // "Copy transcript ID": copies a conversation's id as text without
    // selecting anything out of the transcript. Built in code so every place
    // that needs it - a tab's menu and the transcript text's own context
    // menu - gets the same wording and click behavior from one definition.
    internal static class TranscriptKeyMenu
    {
        public const string Header = "Copy transcript ID";

        // Append to an existing context menu, e.g. a tab's rename menu.
        public static void AddTo(ContextMenu menu, string transcriptKey)
        {
            // Blank IDs add nothing, not even the separator.
            if (menu == null || string.IsNullOrWhiteSpace(transcriptKey))
                return;
            // Trimmed once here and captured, so later clicks copy that exact string.
            string key = transcriptKey.Trim();
            menu.Items.Add(new Separator());
            menu.Items.Add(Build(() => key));
        }

        public static MenuItem Build(Func<string> transcriptKey)
        {
            var item = new MenuItem
            {
                Header = Header,
                ToolTip = "Email this ID to support@vendor.example to ask us to delete the conversation."
            };
            // The key is read at click time, so callers can hand in a source that changes.
            item.Click += (_, __) => Copy(transcriptKey());
            return item;
        }

        public static void Copy(string transcriptKey)
        {
            if (string.IsNullOrWhiteSpace(transcriptKey))
                return;
            // One retry covers a clipboard briefly held by another process; if that fails too,
            // nothing is copied and nothing is reported.
            try { System.Windows.Clipboard.SetDataObject(transcriptKey.Trim(), true); }
            catch
            {
                try { System.Windows.Clipboard.SetDataObject(transcriptKey.Trim(), true); }
                catch { }
            }
        }
    }
}
