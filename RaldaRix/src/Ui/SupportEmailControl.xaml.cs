/*
 * Lets a signed-in user send a support message with optional file attachments and logs.
 * Attachments live in an observable collection bound to the list box. Files arrive from the picker
 * or by drag and drop and pass through AddFilesToList, which skips missing and duplicate paths,
 * runs the picker's validation and warns when the total passes 50 MB. Send_Click re-checks the
 * count and size limits, resolves the sender's address and name from the cached sign-in or
 * environment fallbacks, and awaits SupportEmailClient.SendAsync with progress reporting and a
 * five-minute timeout. Each outcome is shown in a single status line whose colour marks info,
 * success or error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RaldaRix.Services;

namespace RaldaRix.Ui
{
    public partial class SupportEmailControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Bound as the list's ItemsSource in the constructor; any change toggles the Clear button.
        /// </summary>
        private readonly ObservableCollection<AttachmentItem> _attachments = new ObservableCollection<AttachmentItem>();
        private readonly SupportEmailClient _emailClient;
        private readonly FilePicker _filePicker;
        /// <summary>
        /// Set once SendAsync returns or fails, so progress callbacks still queued on the UI thread
        /// are ignored.
        /// </summary>
        private bool _sendFinished = false;

        public SupportEmailControl()
        {
            InitializeComponent();
            // Use AI base for email API (same as AI client uses)
            var aiBase = Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/') ?? "https://api.lanretia.example";
            // The base address comes from LANRETIA_API_BASE with trailing slashes trimmed, so
            // forms with and without a final slash give the same base. When the variable is unset,
            // a fixed default is used.
            var aiClient = new AiClient(aiBase);
            _emailClient = new SupportEmailClient(aiClient);
            _filePicker = new FilePicker();
            
            AttachmentsListBox.ItemsSource = _attachments;
            _attachments.CollectionChanged += (s, e) => 
            {
                // Keeps Clear enabled only while there is something to clear.
                ClearFilesButton.IsEnabled = _attachments.Count > 0;
            };
            
            MessageTextBox.TextChanged += (s, e) => UpdateCharacterCount();
            
            // The initial call shows "0 characters" before any typing.
            UpdateCharacterCount();
            UpdateSubtext();
        }

        private void UpdateSubtext()
        {
            try
            {
                // Uses the display variant, which returns null rather than building an address, so
                // the subtext names an address only when one passes IsValidEmail.
                var userEmail = GetSignedInUserEmailForDisplay();
                if (!string.IsNullOrEmpty(userEmail))
                {
                    SubtextLabel.Text = $"Your message will be sent from your signed-in email address ({userEmail}).";
                }
                else
                {
                    SubtextLabel.Text = "Your message will be sent from your signed-in email address.";
                }
            }
            catch
            {
                // Any error while resolving the address falls back to the generic wording.
                SubtextLabel.Text = "Your message will be sent from your signed-in email address.";
            }
        }

        /// <summary>
        /// Checks the cached signed-in user's email, then the LANRETIA_USER_ID environment
        /// variable, and returns the first that passes IsValidEmail, trimmed. It returns null when
        /// neither passes.
        /// </summary>
        private string GetSignedInUserEmailForDisplay()
        {
            var cached = AuthenticationService.GetCurrentUserCached();
            if (IsValidEmail(cached?.Email))
                return cached!.Email!.Trim();

            var userId = Environment.GetEnvironmentVariable("LANRETIA_USER_ID");
            if (IsValidEmail(userId))
                return userId!.Trim();

            return null;
        }

        /// <summary>
        /// Follows the same order as GetSignedInUserEmailForDisplay but never returns null. It next
        /// tries UserName@UserDomainName and finally a fixed placeholder address, so SendAsync
        /// always gets a sender value.
        /// </summary>
        private string GetSignedInUserEmail()
        {
            var cached = AuthenticationService.GetCurrentUserCached();
            if (IsValidEmail(cached?.Email))
                return cached!.Email!.Trim();

            var userId = Environment.GetEnvironmentVariable("LANRETIA_USER_ID");
            if (IsValidEmail(userId))
                return userId!;

            var username = Environment.UserName;
            var domain = Environment.UserDomainName;
            // A domain name such as "CORP" has no dot, so "ann@CORP" fails IsValidEmail and the
            // placeholder is used.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(domain))
            {
                var email = username + "@" + domain;
                if (IsValidEmail(email))
                    return email;
            }

            return "unknown@lanretia.example";
        }

        /// <summary>
        /// Joins the cached first and last names, trimming so a missing part leaves no stray space:
        /// FirstName "Ann" with no LastName gives "Ann". An all-blank name falls back to the
        /// Windows user name.
        /// </summary>
        private string GetSignedInUserName()
        {
            var cached = AuthenticationService.GetCurrentUserCached();
            if (cached != null)
            {
                var first = (cached.FirstName ?? string.Empty).Trim();
                var last  = (cached.LastName  ?? string.Empty).Trim();
                var full  = (first + " " + last).Trim();
                if (!string.IsNullOrWhiteSpace(full))
                    return full;
            }
            return Environment.UserName ?? "Lanretia User";
        }

        private static bool IsValidEmail(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            try
            {
                var address = new System.Net.Mail.MailAddress(value.Trim());
                var host = address.Host;

                // Must have a dot in host and not end with dot
                return host.Contains(".") && !host.EndsWith(".", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        private void UpdateCharacterCount()
        {
            // Counts raw characters, including whitespace and line breaks; null text counts as 0.
            var count = MessageTextBox?.Text?.Length ?? 0;
            CharacterCountTextBlock.Text = $"{count} characters";
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Errors from the picker itself are shown in the status line; problems with
                // individual files are reported inside AddFilesToList.
                var filePaths = _filePicker.SelectMultipleFiles();
                AddFilesToList(filePaths);
            }
            catch (Exception ex)
            {
                ShowError("Could not select files: " + ex.Message);
            }
        }

        private void ClearFiles_Click(object sender, RoutedEventArgs e)
        {
            // Clearing fires CollectionChanged, which disables the Clear button; the status line
            // is blanked to drop any size warning.
            _attachments.Clear();
            ShowStatus("");
        }

        /// <summary>
        /// Handles each path independently. Empty or missing paths and paths already attached
        /// (compared case-insensitively) are skipped silently. Files that fail
        /// _filePicker.ValidateFile or FileInfo reading are reported and skipped, and the rest are
        /// appended. Each error overwrites the status line, so after a batch only the last one
        /// stays visible.
        /// </summary>
        private void AddFilesToList(IEnumerable<string> filePaths)
        {
            foreach (var filePath in filePaths)
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    continue;

                // Check for duplicates
                if (_attachments.Any(a => a.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var validation = _filePicker.ValidateFile(filePath);
                if (!validation.IsValid)
                {
                    ShowError(validation.ErrorMessage);
                    continue;
                }

                try
                {
                    var fileInfo = new FileInfo(filePath);
                    var item = new AttachmentItem
                    {
                        FilePath = filePath,
                        FileName = Path.GetFileName(filePath),
                        SizeBytes = fileInfo.Length,
                        SizeText = FormatFileSize(fileInfo.Length)
                    };
                    _attachments.Add(item);
                }
                catch (Exception ex)
                {
                    ShowError($"Could not add file {Path.GetFileName(filePath)}: {ex.Message}");
                }
            }

            // Update total size
            var totalSize = _attachments.Sum(a => a.SizeBytes);
            // 50 * 1024 * 1024 = 52,428,800 bytes. Passing it here only warns: the files stay
            // listed, and Send_Click refuses to send until some are removed.
            if (totalSize > 50 * 1024 * 1024) // 50 MB
            {
                ShowError("Total attachment size exceeds 50 MB limit. Please remove some files.");
            }
        }

        /// <summary>
        /// Uses binary units with one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB" and
        /// 5,242,880 gives "5.0 MB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }

        /// <summary>
        /// Accepts only file drops, showing the copy cursor and a highlight; Handled is set so the
        /// Effects chosen here are the ones used.
        /// </summary>
        private void DropArea_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                DropArea.Background = new SolidColorBrush(Color.FromRgb(240, 248, 255)); // AliceBlue
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void DropArea_PreviewDrop(object sender, DragEventArgs e)
        {
            // The highlight is reset first, so it is cleared even when the drop carries no files.
            DropArea.Background = new SolidColorBrush(Color.FromRgb(249, 249, 249)); // #F9F9F9

            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;

            // FileDrop data is an array of full paths; anything else is ignored.
            var filePaths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (filePaths != null)
            {
                AddFilesToList(filePaths);
            }
        }

        private void RemoveAttachment_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the item's path, and the lookup is an exact match on that
            // string.
            if (sender is Button button && button.Tag is string filePath)
            {
                var item = _attachments.FirstOrDefault(a => a.FilePath == filePath);
                if (item != null)
                {
                    _attachments.Remove(item);
                    ShowStatus("");
                }
            }
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            // A message that is empty after trimming is rejected before any attachment checks.
            var message = MessageTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(message))
            {
                ShowError("Please enter a message.");
                MessageTextBox.Focus();
                return;
            }

            // Validate attachments
            if (_attachments.Count > 10)
            {
                // The limit of 10 files is enforced only at send time; AddFilesToList accepts any
                // number.
                ShowError("Too many attachments. Maximum 10 files allowed.");
                return;
            }

            // Recomputed here because the add-time check only warns.
            var totalSize = _attachments.Sum(a => a.SizeBytes);
            if (totalSize > 50 * 1024 * 1024) // 50 MB
            {
                ShowError("Total attachment size exceeds 50 MB limit.");
                return;
            }

            // Reset state
            _sendFinished = false;
            // Controls stay disabled for the whole send; the finally block restores them whatever
            // the outcome.
            SetControlsEnabled(false);
            ProgressBar.Visibility = Visibility.Visible;
            ShowStatus("Sending email...");

            try
            {
                var userEmail = GetSignedInUserEmail();
                var userName  = GetSignedInUserName();

                var filePaths = _attachments.Select(a => a.FilePath).ToList();
                var includeLogs = IncludeLogsCheckBox.IsChecked == true;

                // Progress<T> posts each report to the UI thread, so a report can arrive after
                // SendAsync has returned; _sendFinished drops those so the reset bar is not
                // refilled. A fraction of 0.42 sets the bar to 42 and the status to a whole
                // percentage. At 1.0 the text is left for the result message.
                var progress = new Progress<double>(p =>
                {
                    if (_sendFinished) return; // ignore late progress
                    ProgressBar.Value = p * 100;
                    if (p < 1.0)
                    {
                        ShowStatus($"Sending email... {p:P0}");
                    }
                });

                using (var cts = new System.Threading.CancellationTokenSource())
                {
                    // After five minutes the token is cancelled; an OperationCanceledException
                    // raised from it is reported as a timeout below.
                    cts.CancelAfter(TimeSpan.FromMinutes(5));

                    var result = await _emailClient.SendAsync(
                        userEmail,
                        userName,
                        message ?? "",
                        filePaths,
                        includeLogs,
                        progress,
                        cts.Token);

                    // Set before the result is shown so a queued progress report cannot overwrite
                    // the bar.
                    _sendFinished = true;

                    if (result.Success)
                    {
                        ShowSuccess("Sent");
                        // The form is cleared only on success; on failure the message and
                        // attachments stay so the user can resend.
                        ClearForm();
                    }
                    else
                    {
                        ShowError($"Couldn't send email: {result.Error}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                ShowError("Email sending timed out. Please try again.");
            }
            catch (Exception ex)
            {
                ShowError($"Couldn't send email: {ex.Message}");
            }
            finally
            {
                // Also covers the exception paths, where the assignment after the await was not
                // reached.
                _sendFinished = true;   // belt & braces
                SetControlsEnabled(true);
                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressBar.Value      = 0;
            }
        }

        private void SetControlsEnabled(bool enabled)
        {
            MessageTextBox.IsEnabled = enabled;
            AddFilesButton.IsEnabled = enabled;
            // Clear is re-enabled only if attachments remain, matching the CollectionChanged rule.
            ClearFilesButton.IsEnabled = enabled && _attachments.Count > 0;
            SendButton.IsEnabled = enabled;
            IncludeLogsCheckBox.IsEnabled = enabled;
        }

        private void ClearForm()
        {
            // Clearing the text raises TextChanged, and clearing the collection disables the Clear
            // button through its handler.
            MessageTextBox.Clear();
            _attachments.Clear();
            IncludeLogsCheckBox.IsChecked = false;
            UpdateCharacterCount();
        }

        /// <summary>
        /// Status, success and error all write the same text block, so the latest call replaces any
        /// earlier message; ShowStatus("") blanks it.
        /// </summary>
        private void ShowStatus(string message)
        {
            StatusTextBlock.Text = message;
            StatusTextBlock.Foreground = Brushes.Black;
        }

        private void ShowSuccess(string message)
        {
            StatusTextBlock.Text = message;
            StatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(30, 70, 32)); // Green
        }

        private void ShowError(string message)
        {
            StatusTextBlock.Text = message;
            StatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(211, 47, 47)); // Red
        }

        /// <summary>
        /// One attachment row. SizeBytes feeds the limit checks, SizeText is the preformatted label
        /// from FormatFileSize, and FilePath identifies the item for duplicate checks and removal.
        /// </summary>
        public class AttachmentItem
        {
            public string FilePath { get; set; } = string.Empty;
            public string FileName { get; set; } = string.Empty;
            public long SizeBytes { get; set; }
            public string SizeText { get; set; } = string.Empty;
        }
    }
}
