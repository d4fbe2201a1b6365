using System.Windows;
using HuggingFaceDownloader.Auth;
using HuggingFaceDownloader.Services;

namespace HuggingFaceDownloader.Infrastructure;

/// <summary>
/// Login and terms dialogs marshalled onto the UI thread; the calling
/// coordinator task simply awaits the answer.
/// </summary>
public sealed class WpfAuthPrompt : IAuthPrompt
{
    public Task<AuthToken?> LoginAsync(HuggingFaceAuthService auth, string repoUrl) =>
        OnUi(() =>
        {
            var window = new LoginWindow(auth);
            window.ShowDialog();
            return window.Result;
        });

    public Task<bool> AcceptTermsAsync(string repoUrl, string? userName) =>
        OnUi(() =>
        {
            var window = new AcceptTermsWindow(repoUrl, userName);
            window.ShowDialog();
            return window.Retry;
        });

    /// <summary>
    /// Runs the dialog on the UI thread and hands the caller a task, so a background caller can
    /// await it without blocking the dispatcher.
    /// </summary>
    private static Task<T> OnUi<T>(Func<T> func) =>
        Application.Current.Dispatcher.InvokeAsync(func).Task;
}
