/*
 * Runs the interactive sign-in dialog through HuggingFaceAuthService. The browser sign-in is tried
 * first, and the dialog switches to a device-code flow when the service reports the browser flow
 * unavailable. A manual panel checks a pasted token by looking up its user name. On success Result
 * holds the token with the user name attached and the window closes; cancelling or closing leaves
 * Result null. Each login attempt creates its own CancellationTokenSource, and the Closed handler
 * cancels it to stop a pending browser wait or device-code poll.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using HuggingFaceDownloader.Localization;
using HuggingFaceDownloader.Services;

namespace HuggingFaceDownloader.Auth
{
    /// <summary>
    /// Modal sign-in window: the default flow is the browser sign-in, with a device-code
    /// fallback; the manual-token panel is a collapsible fallback.
    /// </summary>
    internal sealed partial class LoginWindow : Window
    {
        private readonly HuggingFaceAuthService _auth;
        /// <summary>
        /// Created fresh on each login click and cancelled from the Closed handler; it is null
        /// until the first attempt, hence the null-conditional cancel.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The page last handed to the browser, either the browser sign-in URL or the device
        /// verification URL. The reopen button reuses it, and OpenUrl ignores it while it is null.
        /// </summary>
        private string? _pageUrl;

        /// <summary>The token on success (null if cancelled).</summary>
        public AuthToken? Result { get; private set; }

        public LoginWindow(HuggingFaceAuthService auth)
        {
            InitializeComponent();
            AuthTitleBar.Apply(this);
            _auth = auth;

            // Modal, but never centred over a hidden/empty main window.
            // Owner it only when the app is really up.
            var main = Application.Current?.MainWindow;
            if (main != null && main.IsVisible && main != this)
            {
                Owner = main;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            if (!auth.IsConfigured)
            {
                // No client_id in build: hide the flows that can't work, keep manual paste.
                LoginBtn.Visibility = Visibility.Collapsed;
                // Without configuration the manual panel is the only way in, so the button that
                // reveals it is hidden as well.
                HaveTokenBtn.Visibility = Visibility.Collapsed;
                ManualPanel.Visibility = Visibility.Visible;
            }

            LoginBtn.Click += OnLoginClick;
            ReopenBtn.Click += (_, _) => OpenUrl(_pageUrl);
            CancelBtn.Click += (_, _) => Close();

            HaveTokenBtn.Click += (_, _) =>
            {
                ManualPanel.Visibility = Visibility.Visible;
                HaveTokenBtn.Visibility = Visibility.Collapsed;
            };
            UseTokenBtn.Click += OnUseTokenClick;
            GetTokenBtn.Click += (_, _) => OpenUrl("https://huggingface.co/settings/tokens");

            // Closing mid-login cancels the token, so the awaiting login code throws
            // OperationCanceledException and exits quietly.
            Closed += (_, _) =>
            {
                try { _cts?.Cancel(); } catch { /* ignore */ }
            };
        }

        private async void OnLoginClick(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops a second concurrent attempt from replacing _cts; it is
            // re-enabled only on the failure paths.
            LoginBtn.IsEnabled = false;
            ReopenBtn.Visibility = Visibility.Collapsed;
            CodeText.Visibility = Visibility.Collapsed;
            CopyHint.Visibility = Visibility.Collapsed;
            _cts = new CancellationTokenSource();

            try
            {
                SetStatus(LocalizationService.Instance["Login.Status.OpenBrowser"]);

                // Default path: browser flow. If it is unavailable (BrowserFlowUnavailable)
                // fall back to the device code.
                AuthToken token;
                try
                {
                    // The callback runs when the service has a page to show: it remembers the URL,
                    // shows the reopen button and launches the browser.
                    token = await _auth.LoginWithBrowserAsync(url =>
                    {
                        _pageUrl = url;
                        ReopenBtn.Visibility = Visibility.Visible;
                        OpenUrl(url);
                    }, _cts.Token);
                }
                catch (AuthFlowException ex) when (ex.Kind == AuthFailure.BrowserFlowUnavailable)
                {
                    // Only BrowserFlowUnavailable switches to the device code; other
                    // AuthFlowExceptions skip this handler and reach the outer catch.
                    token = await LoginWithCodeAsync(_cts.Token);
                }

                string? name = null;
                // A failed name lookup is swallowed, which leaves UserName null instead of failing
                // the whole sign-in.
                try { name = await _auth.GetUserNameAsync(token.AccessToken, _cts.Token); } catch { /* optional */ }
                // The with expression copies the returned token record and sets only the looked-up
                // name.
                Result = token with { UserName = name };
                // Brings the owner window forward before this dialog closes.
                Owner?.Activate();
                Close();
            }
            catch (OperationCanceledException)
            {
                // window closed during login — nothing to report
            }
            catch (AuthFlowException ex)
            {
                // Auth failures show the service's own message and reset the panel so the user can
                // press login again.
                SetStatus(ex.Message, error: true);
                ReopenBtn.Visibility = Visibility.Collapsed;
                CodeText.Visibility = Visibility.Collapsed;
                CopyHint.Visibility = Visibility.Collapsed;
                LoginBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged, and the user sees a generic message instead of the
                // exception text.
                LogService.Error("Login window failed", ex);
                SetStatus(LocalizationService.Instance["Login.Status.LoginFailed"], error: true);
                LoginBtn.IsEnabled = true;
            }
        }

        // Device-code fallback: show and copy the code, open the verification page, then poll.
        private async Task<AuthToken> LoginWithCodeAsync(CancellationToken ct)
        {
            // The code is requested first; the complete verification URI is preferred when the
            // service supplies one, otherwise the plain one is used.
            var dc = await _auth.RequestDeviceCodeAsync(ct);
            _pageUrl = dc.VerificationUriComplete ?? dc.VerificationUri;
            CodeText.Text = dc.UserCode;
            CodeText.Visibility = Visibility.Visible;
            ReopenBtn.Visibility = Visibility.Visible;

            bool copied = false;
            // Clipboard access can throw when another process holds the clipboard, so the copy
            // hint appears only if copying succeeded.
            try { Clipboard.SetText(dc.UserCode); copied = true; } catch { /* clipboard unavailable */ }
            CopyHint.Visibility = copied ? Visibility.Visible : Visibility.Collapsed;

            SetStatus(LocalizationService.Instance["Login.Status.DeviceCode"]);

            // Topmost keeps the code visible above the browser window that opens next.
            Topmost = true;
            OpenUrl(_pageUrl);
            // Polling continues until the service returns a token or throws; cancellation comes
            // from the window's Closed handler.
            return await _auth.PollForTokenAsync(dc, ct);
        }

        private async void OnUseTokenClick(object sender, RoutedEventArgs e)
        {
            // Input that is whitespace only trims to empty and is ignored without any message.
            var token = TokenBox.Text.Trim();
            if (token.Length == 0)
            {
                return;
            }

            UseTokenBtn.IsEnabled = false;
            SetStatus(LocalizationService.Instance["Login.Status.CheckToken"]);
            try
            {
                // A null name means the token was rejected.
                var name = await _auth.GetUserNameAsync(token);
                if (name == null)
                {
                    SetStatus(LocalizationService.Instance["Login.Status.TokenBad"], error: true);
                    UseTokenBtn.IsEnabled = true;
                    return;
                }

                // Builds the token from the pasted text and the checked name, with null and 0 for
                // the two middle fields.
                Result = new AuthToken(token, null, 0, name);
                Close();
            }
            catch (AuthFlowException ex)
            {
                SetStatus(ex.Message, error: true);
                UseTokenBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                LogService.Error("Token check failed", ex);
                SetStatus(LocalizationService.Instance["Login.Status.LoginFailed"], error: true);
                UseTokenBtn.IsEnabled = true;
            }
        }

        private void SetStatus(string text, bool error = false)
        {
            // Both brushes come from the window's resources, and the error flag selects Error
            // instead of TextSecondary.
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "Error" : "TextSecondary");
            StatusText.Text = text;
        }

        // Only https URLs are opened; failure to launch a browser is ignored.
        private static void OpenUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url) ||
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
                // no shell handler registered — the user still has the text field
            }
        }
    }
}
