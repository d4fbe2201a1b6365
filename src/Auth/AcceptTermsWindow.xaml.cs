/*
 * A dialog for a user who is signed in but has not yet accepted a repository's terms. It opens
 * that repository's page in the default browser and records in Retry whether the user asked to try
 * again. Cancel or closing the window leaves Retry false.
 */
using System.Diagnostics;
using System.Windows;
using HuggingFaceDownloader.Localization;

namespace HuggingFaceDownloader.Auth
{
    // Shown when the token is valid but the user hasn't accepted this repo's terms yet.
    // Opens the repo page (where the terms pane lives) and reports whether to retry.
    internal sealed partial class AcceptTermsWindow : Window
    {
        /// <summary>
        /// Stays false unless the retry button closed the window, so callers read it after the
        /// dialog has closed.
        /// </summary>
        public bool Retry { get; private set; }

        public AcceptTermsWindow(string repoUrl, string userName)
        {
            InitializeComponent();
            AuthTitleBar.Apply(this);

            var main = Application.Current?.MainWindow;
            // The dialog centres on the main window only when that window is visible and is not
            // this dialog; otherwise it centres on the screen.
            if (main != null && main.IsVisible && main != this)
            {
                Owner = main;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // An empty or null user name falls back to the generic signed-in text, so the
            // description never shows a blank name.
            var who = string.IsNullOrEmpty(userName)
                ? LocalizationService.Instance["Terms.YouSignedIn"]
                : LocalizationService.Instance.Format("Terms.YouSignedInAs", userName);
            DescText.Text = LocalizationService.Instance.Format("Terms.DescAs", who);

            OpenBtn.Click += (_, _) => OpenUrl(repoUrl);
            RetryBtn.Click += (_, _) =>
            {
                Retry = true;
                Close();
            };
            CancelBtn.Click += (_, _) => Close();
        }

        private static void OpenUrl(string url)
        {
            // Only https URLs are handed to the shell; a null, blank or non-https value is ignored
            // without any message.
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
                // no shell handler registered
            }
        }
    }
}
