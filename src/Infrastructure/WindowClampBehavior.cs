/*
 * Hooks a WPF window's Win32 messages to limit where it can be dragged and to block maximizing.
 * Attach wires two handlers. StateChanged reverts a maximize at once. SourceInitialized runs once
 * the window handle exists; it installs the move hook and clears the maximize-box style bit.
 * Attach must therefore run before the handle is created, or the hook never installs.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace HuggingFaceDownloader.Infrastructure;

/// <summary>
/// Keeps a borderless (WindowStyle="None") window usable: while it is dragged,
/// its top stays inside the monitor's working area and at least 80px of its
/// width stays reachable horizontally.
/// </summary>
public static class WindowClampBehavior
{
    private const int WM_MOVING = 0x0216;
    private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
    private const int GWL_STYLE = -16;
    private const int WS_MAXIMIZEBOX = 0x00010000;

    [DllImport("user32.dll")] private static extern nint MonitorFromRect(ref RECT lprc, uint dwFlags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int nIndex);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int nIndex, int dwNewLong);

    /// <summary>Borderless windows must never maximize: a maximize request
    /// is reverted and the maximize box is removed from the window style.</summary>
    public static void Attach(Window window)
    {
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Maximized)
                window.WindowState = WindowState.Normal;
        };
        window.SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(window).Handle;
            HwndSource.FromHwnd(handle)?.AddHook((nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
            {
                if (msg == WM_MOVING)
                {
                    // WM_MOVING passes a pointer to the proposed screen rectangle; editing it in
                    // place changes where the window actually goes.
                    var rect = Marshal.PtrToStructure<RECT>(lParam);
                    var width = rect.Right - rect.Left;
                    var height = rect.Bottom - rect.Top;
                    if (width <= 0 || height <= 0)
                        return IntPtr.Zero;

                    var framedRect = rect;
                    // The nearest monitor is used, so a window dragged off every screen is clamped
                    // to the closest work area.
                    var monitor = MonitorFromRect(ref framedRect, MONITOR_DEFAULTTONEAREST);
                    var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                    GetMonitorInfo(monitor, ref info);
                    var wa = info.rcWork;

                    int left = rect.Left;
                    int top = rect.Top;
                    const int minVisible = 80;
                    // Nothing clamps the bottom edge, so a tall window may extend below the work
                    // area.
                    if (top < wa.Top) top = wa.Top;
                    // Take a work area from 0 to 1920 and a width of 800. A left of -750 leaves
                    // 50px visible and becomes -720, so 80px remain. A left of 1900 becomes 1840.
                    if (left + width < wa.Left + minVisible) left = wa.Left + minVisible - width;
                    if (left > wa.Right - minVisible) left = wa.Right - minVisible;

                    // Writing back shifts all four edges together, so the window keeps its size.
                    if (left != rect.Left || top != rect.Top)
                    {
                        rect.Left = left;
                        rect.Top = top;
                        rect.Right = left + width;
                        rect.Bottom = top + height;
                        Marshal.StructureToPtr(rect, lParam, true);
                    }
                    handled = true;
                    return IntPtr.Zero;
                }
                return IntPtr.Zero;
            });
            var style = GetWindowLong(handle, GWL_STYLE);
            // Clearing WS_MAXIMIZEBOX removes the maximize capability from the window style; the
            // StateChanged handler still resets any maximize that gets through.
            SetWindowLong(handle, GWL_STYLE, style & ~WS_MAXIMIZEBOX);
        };
    }

    private struct RECT { public int Left, Top, Right, Bottom; }
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }
}
