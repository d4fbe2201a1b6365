/*
 * Sets up the WPF application: it merges the Aero2 theme and catches unhandled exceptions, writing
 * UI-thread ones to the log, a crash file and a message box and logging AppDomain-wide ones. On
 * startup it applies the saved language, then uses a session-local named mutex so that a second
 * launch signals the running copy through a named auto-reset event and shuts itself down. The
 * first instance waits on that event on a thread-pool thread and hands window activation to the
 * dispatcher. Five seconds after startup, a background task deletes stale, unlocked extraction
 * folders under the temp directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using HuggingFaceDownloader.Localization;
using HuggingFaceDownloader.Services;

namespace HuggingFaceDownloader {
    
    
    public partial class App : Application {
        
        // Named mutex name — app allows only ONE instance.
        private const string InstanceMutexName = @"Local\HuggingFaceDownloader_SingleInstance";
        /// <summary>
        /// A later launch sets this event to wake the first instance.
        /// </summary>
        private const string ActivateEventName = @"HuggingFaceDownloader_Activate";
        private Mutex? _instanceMutex;
        private EventWaitHandle? _activateEvent;
        
        public App() {
            this.Resources.MergedDictionaries.Add(new ResourceDictionary {Source = new Uri("/PresentationFramework.Aero2;component/themes/Aero2.NormalColor.xaml", UriKind.Relative)});
            
            // Setting e.Handled at the end keeps the app running after the error is reported.
            this.DispatcherUnhandledException += (_, e) =>
            {
                LogService.Error("Unhandled exception: " + e.Exception.Message, e.Exception);
                // Failures such as a missing folder are swallowed so that the message box is still
                // shown.
                try
                {
                    var path = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "HuggingFaceDownloader", "crash.log");
                    File.AppendAllText(path, $"\n===== {DateTime.Now:O} =====\n{e.Exception}\n");
                }
                catch { }
                MessageBox.Show(
                    LocalizationService.Instance.Format("Error.Prefix", e.Exception.Message + "\n\n" + e.Exception.StackTrace), 
                    "Crash", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };
            
            // Only logging happens here, because an unhandled exception on a non-UI thread still
            // ends the process.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                    LogService.Error("AppDomain exception: " + ex.Message, ex);
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // This runs before base.OnStartup, so the startup window loads in the saved language.
            LocalizationService.Instance.SetLanguage(SettingsService.Load().Language);

            // The Local\ prefix scopes the mutex to the user session, and isFirstInstance is false
            // when another process there already created it.
            _instanceMutex = new Mutex(true, InstanceMutexName, out bool isFirstInstance);
            if (!isFirstInstance)
            {
                // Another copy is running: ask it to come to the front, then quit.
                try
                {
                    // Opens or creates the event by name, and Set releases the first instance's
                    // registered wait.
                    using var signal = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
                    signal.Set();
                }
                catch { }
                // Clearing StartupUri keeps this second process from creating a main window.
                StartupUri = null;
                Shutdown();
                return;
            }

            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            // A timeout of -1 waits forever, and executeOnlyOnce false re-arms the wait, so every
            // later launch activates the window again. The callback runs on a pool thread, so it
            // posts to the UI dispatcher.
            ThreadPool.RegisterWaitForSingleObject(_activateEvent, (state, _) =>
            {
                var app = (App)state!;
                app.Dispatcher.BeginInvoke(new Action(app.ActivateMainWindow));
            }, this, -1, false);

            base.OnStartup(e);

            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                CleanupExtractionCache();
            });
        }

        // Removes extraction folders of older builds that were not touched for a week.
        private static void CleanupExtractionCache()
        {
            try
            {
                var cacheRoot = Path.Combine(Path.GetTempPath(), ".net", "HuggingFaceDownloader");
                if (!Directory.Exists(cacheRoot))
                    return;

                var folders = new List<(string Dir, DateTime LastWrite)>();
                foreach (var dir in Directory.GetDirectories(cacheRoot))
                {
                    try
                    {
                        // A folder's age is the newest write time of the folder or of any file
                        // below it. For example, a folder written 10 days ago that holds a file
                        // written 2 days ago counts as 2 days old and is kept.
                        var newest = new DirectoryInfo(dir).LastWriteTime;
                        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        {
                            var written = File.GetLastWriteTime(file);
                            if (written > newest)
                                newest = written;
                        }
                        folders.Add((dir, newest));
                    }
                    catch { }
                }

                var cutoff = DateTime.Now.AddDays(-7);
                foreach (var (dir, lastWrite) in folders)
                {
                    // A folder is deleted only when its newest write is older than 7 days and no
                    // file in it is locked.
                    if (lastWrite >= cutoff || IsCacheDirInUse(dir))
                        continue;
                    try { Directory.Delete(dir, true); }
                    catch { }
                }
            }
            catch { }
        }

        // A folder is in use when any of its files cannot be opened exclusively.
        private static bool IsCacheDirInUse(string dir)
        {
            try
            {
                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // FileShare.None throws IOException while another handle is open. Other
                        // errors, such as denied access, do not count as in use.
                        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                    }
                    catch (IOException)
                    {
                        return true;
                    }
                    catch { }
                }
            }
            catch { }
            // This is also returned when listing the folder fails.
            return false;
        }

        private void ActivateMainWindow()
        {
            // When there is no main window yet, the activation signal is ignored.
            var window = MainWindow;
            if (window == null)
                return;

            // A minimized window is restored first, so Show and Activate bring back a visible
            // window.
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Show();
            window.Activate();
            // Switching Topmost on and then off lifts the window above others, then leaves it
            // non-topmost.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }
    }
}
