/*
 * Runs an action on the WPF UI thread: inline when already on it or when no application dispatcher
 * exists, otherwise queued asynchronously.
 */
using System.Windows;

namespace HuggingFaceDownloader.Infrastructure;

public static class DispatcherHelpers
{
    public static void BeginInvoke(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            action();
            return;
        }

        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }
}
