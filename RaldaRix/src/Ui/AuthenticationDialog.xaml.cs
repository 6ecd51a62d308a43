using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using RaldaRix.Services;

namespace RaldaRix.Ui
{
    /// <summary>
    /// The sign-in window shown by AuthenticationService when a feature needs an account. Every
    /// flow that signs the user in ends in OnSignedIn; DialogResult is true once signed in.
    /// </summary>
    public partial class AuthenticationDialog : Window
    {
        /// <summary>
        /// Set once the window closes. Async handlers check it after each await, so a sign-in that
        /// finishes after Cancel neither updates the window nor sets DialogResult.
        /// </summary>
        private bool _closed;

        public AuthenticationDialog(string featureName)
        {
            InitializeComponent();
            HeaderText.Text = $"Sign in to use {featureName}.";
            Closed += (s, e) => _closed = true;
            Loaded += (s, e) => EmailBox.Focus();
        }

        private bool StaySignedIn => StaySignedInBox.IsChecked == true;

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            SetBusy("Signing in...");
            // The email is trimmed but the password is sent exactly as typed.
            var (success, message) = await AuthenticationService.AuthenticateAsync(EmailBox.Text.Trim(), PasswordBox.Password, StaySignedIn);
            // The window may have been closed while the call ran.
            if (_closed) return;
            SetIdle(message);
            if (success)
            {
                // A password sign-in never leads to the profile panel.
                OnSignedIn(false);
            }
        }

        private async void Google_Click(object sender, RoutedEventArgs e)
        {
            SetBusy("Opening Google sign-in...");
            string url;
            // Only InvalidOperationException is turned into a status message here.
            try
            {
                url = await AuthenticationService.GetGoogleOAuthUrlAsync();
            }
            catch (InvalidOperationException ex)
            {
                SetIdle(ex.Message);
                return;
            }
            if (_closed) return;

            // The OAuth window is modal and owned by this dialog, and it watches for the service's
            // callback URI.
            var window = new OAuthWindow(url, AuthenticationService.GoogleOAuthCallbackUri) { Owner = this };
            // Without a true result, Result may be null, so the fallback text is shown.
            if (window.ShowDialog() != true)
            {
                SetIdle(window.Result?.Error ?? "Google sign-in was cancelled.");
                return;
            }

            SetBusy("Completing Google sign-in...");
            Finish(await AuthenticationService.CompleteGoogleOAuthAsync(window.Result.Code, window.Result.State, StaySignedIn));
        }

        private void BrowserSignIn_Click(object sender, RoutedEventArgs e)
        {
            // Discarded on purpose, because SignInWithBrowserAsync reports its own start failures
            // in the status line.
            _ = SignInWithBrowserAsync(signup: false);
        }

        private void BrowserSignup_Click(object sender, RoutedEventArgs e)
        {
            _ = SignInWithBrowserAsync(signup: true);
        }

        /// <summary>
        /// Opens the service's page in the browser and waits for the session to complete. A sign-up
        /// that cannot start falls back to the website's sign-up page.
        /// </summary>
        private async Task SignInWithBrowserAsync(bool signup)
        {
            SetBusy(signup ? "Starting sign-up..." : "Starting sign-in...");
            string sessionId, redirectUrl;
            try
            {
                (sessionId, redirectUrl) = signup
                    ? await AuthenticationService.StartBrowserSignupAsync()
                    : await AuthenticationService.StartBrowserSignInAsync();
            }
            catch (Exception ex)
            {
                // Checked before opening a browser, so nothing launches for a window already
                // closed.
                if (_closed) return;
                // A failed sign-up start opens the website's sign-up page instead. A failed
                // sign-in start only shows the error.
                if (signup)
                {
                    OpenUrl(AuthenticationService.WebsiteSignupFallbackUrl);
                    SetIdle("Create your account on the website, then sign in here.");
                }
                else
                {
                    SetIdle(ex.Message);
                }
                return;
            }
            if (_closed) return;

            OpenUrl(redirectUrl);
            // Body stays disabled for the whole browser wait, and Cancel remains the way out.
            SetBusy("Finish in your browser; this window continues by itself.");
            Finish(await AuthenticationService.CompleteBrowserSignInAsync(sessionId, StaySignedIn));
        }

        private void Finish(AuthenticationService.GoogleAuthCompletionResult result)
        {
            if (_closed) return;
            SetIdle(result.Message);
            if (result.Success)
            {
                OnSignedIn(result.NeedsProfileCompletion);
            }
        }

        /// <summary>
        /// The one place every successful sign-in passes through (the session is already stored).
        /// </summary>
        private void OnSignedIn(bool needsProfileCompletion)
        {
            // The session is already stored, but the dialog stays open on the profile panel until
            // Continue sets DialogResult.
            if (needsProfileCompletion)
            {
                ShowPanel(ProfilePanel);
                return;
            }

            // Setting DialogResult closes the modal dialog with a signed-in result.
            DialogResult = true;
        }

        private void Forgot_Click(object sender, RoutedEventArgs e)
        {
            // The reset panel starts with the email already typed for sign-in.
            ResetEmailBox.Text = EmailBox.Text.Trim();
            ShowPanel(ResetPanel);
            SetIdle(null);
        }

        private async void SendCode_Click(object sender, RoutedEventArgs e)
        {
            SetBusy("Sending the reset code...");
            try
            {
                await AuthenticationService.RequestPasswordResetAsync(ResetEmailBox.Text.Trim());
                // The same wording is shown whether or not the account exists.
                SetIdle("If an account exists for this email, a reset code is on its way.");
            }
            catch (InvalidOperationException ex)
            {
                SetIdle(ex.Message);
            }
        }

        private async void ResetPassword_Click(object sender, RoutedEventArgs e)
        {
            SetBusy("Resetting the password...");
            try
            {
                await AuthenticationService.ResetPasswordWithOtpAsync(
                    ResetEmailBox.Text.Trim(), CodeBox.Text.Trim(), NewPasswordBox.Password, ConfirmPasswordBox.Password);
            }
            catch (InvalidOperationException ex)
            {
                SetIdle(ex.Message);
                return;
            }

            // Back on sign-in, the email field is filled from the reset and the old password is
            // cleared.
            EmailBox.Text = ResetEmailBox.Text.Trim();
            PasswordBox.Clear();
            ShowPanel(SignInPanel);
            SetIdle("Your password has been reset. Sign in with the new one.");
        }

        private void BackToSignIn_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(SignInPanel);
            SetIdle(null);
        }

        private void CompleteProfile_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(AuthenticationService.WebsiteSignupFallbackUrl);
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Signup_Link_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(AuthenticationService.WebsiteSignupFallbackUrl);
        }

        private void Pricing_Link_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(AuthenticationService.WebsitePricingUrl);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ShowPanel(UIElement panel)
        {
            SignInPanel.Visibility = panel == SignInPanel ? Visibility.Visible : Visibility.Collapsed;
            ResetPanel.Visibility = panel == ResetPanel ? Visibility.Visible : Visibility.Collapsed;
            ProfilePanel.Visibility = panel == ProfilePanel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Cancel stays usable while a call runs, so a browser wait can be abandoned.</summary>
        private void SetBusy(string status)
        {
            Body.IsEnabled = false;
            SetStatus(status);
        }

        private void SetIdle(string status)
        {
            // Does nothing after close, so late completions never touch a closed window.
            if (_closed) return;
            Body.IsEnabled = true;
            SetStatus(status);
        }

        private void SetStatus(string status)
        {
            // A null or empty status hides the status line entirely.
            StatusText.Text = status ?? string.Empty;
            StatusText.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
