/*
 * Requests a dark title bar from the desktop window manager for a WPF window. The call is deferred
 * to SourceInitialized because the native window handle exists only from that point on.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace HuggingFaceDownloader.Auth
{
    /// <summary>
    /// Dark title bar for the sign-in and terms dialogs.
    /// </summary>
    internal static class AuthTitleBar
    {
        [DllImport("dwmapi.dll", SetLastError = false, EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        public static void Apply(Window window)
        {
            window.SourceInitialized += (_, _) =>
            {
                try
                {
                    var hwnd = new WindowInteropHelper(window).Handle;
                    // The attribute value is passed by reference as a 4-byte int, and 1 turns dark
                    // mode on.
                    int enabled = 1;
                    // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE (20H1+); 19 = the pre-20H1 value.
                    if (DwmSetWindowAttribute(hwnd, 20, ref enabled, sizeof(int)) != 0)
                    {
                        // A non-zero HRESULT from attribute 20 means this Windows build rejected
                        // it, so the older attribute id is tried once.
                        DwmSetWindowAttribute(hwnd, 19, ref enabled, sizeof(int));
                    }
                }
                catch
                {
                    // cosmetic; ignore failures
                }
            };
        }
    }
}
