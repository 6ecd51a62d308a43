/*
 * Runs an OAuth sign-in inside an embedded browser. On load it navigates to the start URL and then
 * watches every navigation. When one reaches the callback address, it cancels that navigation,
 * copies code, state and error from the query string into Result, and closes. DialogResult is true
 * only when no error came back; cancelling or closing early leaves an error in Result.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Windows;
using System.Windows.Navigation;

namespace RaldaRix.Ui
{
    public partial class OAuthWindow : Window
    {
        private readonly string _startUrl;
        private readonly Uri _callbackUri;
        /// <summary>
        /// Set only once the callback is reached, so OnClosed keeps the parsed result instead of
        /// replacing it.
        /// </summary>
        private bool _completed;

        public OAuthResult Result { get; private set; }

        public OAuthWindow(string startUrl, Uri callbackUri)
        {
            InitializeComponent();

            _startUrl = startUrl;
            _callbackUri = callbackUri;

            Loaded += OAuthWindow_Loaded;
            Browser.Navigating += Browser_Navigating;
        }

        private void OAuthWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Browser.Navigate(_startUrl);
            }
            catch (Exception ex)
            {
                Result = new OAuthResult { Error = ex.Message };
                DialogResult = false;
                Close();
            }
        }

        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (e.Uri == null)
            {
                return;
            }

            if (IsCallbackUri(e.Uri))
            {
                // Cancelling means the browser never requests the callback address itself.
                e.Cancel = true;

                NameValueCollection query = HttpUtility.ParseQueryString(e.Uri.Query);
                Result = new OAuthResult
                {
                    Code = query?["code"],
                    State = query?["state"],
                    Error = query?["error"]
                };

                _completed = true;
                // For example, "?code=abc&state=xyz" has no error and gives true, while
                // "?error=access_denied" gives false.
                DialogResult = string.IsNullOrEmpty(Result?.Error);
                Close();
            }
        }

        /// <summary>
        /// Compares scheme, host and path without regard to case, ignoring port and query; trailing
        /// slashes are trimmed so "/cb/" matches "/cb".
        /// </summary>
        private bool IsCallbackUri(Uri uri)
        {
            if (!string.Equals(uri.Scheme, _callbackUri.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(uri.Host, _callbackUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var path = uri.AbsolutePath.TrimEnd('/');
            var expectedPath = _callbackUri.AbsolutePath.TrimEnd('/');

            return string.Equals(path, expectedPath, StringComparison.OrdinalIgnoreCase);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = new OAuthResult { Error = "User canceled sign-in." };
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Covers closing from the title bar; a Result already set by cancel or a failed load
            // is kept.
            if (!_completed && Result == null)
            {
                Result = new OAuthResult { Error = "Sign-in window closed before completion." };
            }

            base.OnClosed(e);
        }
    }
}
