/*
 * AddHandlers registers a handler with the shell's input pane for a window and keeps the returned
 * cookie until the window closes. The pane then calls Showing with the keyboard's screen rectangle
 * or Hiding with none. Each call is queued to the window's dispatcher, where the rectangle is
 * converted to window coordinates before the caller's action runs.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Tells a window when the Windows touch keyboard shows or hides, with the part of the window it
/// covers (in window coordinates; empty when hiding). Uses the shell's input pane (IFrameworkInputPane).
/// </summary>
internal static class TouchKeyboardEventManager
{
    public static void AddHandlers(Window window, Action<Window, Rect> showing, Action<Window, Rect> hiding)
    {
        // EnsureHandle creates the window handle even before the window is shown, so handlers can
        // be added early.
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        var inputPane = (IFrameworkInputPane)new FrameworkInputPane();
        // A failing HRESULT throws here, and no Closed handler is attached then.
        Marshal.ThrowExceptionForHR(inputPane.AdviseWithHWND(hwnd, new InputPaneHandler(window, showing, hiding), out var cookie));
        // Unregistering with the cookie on close stops callbacks to a window that no longer
        // exists.
        window.Closed += (_, _) =>
        {
            inputPane.Unadvise(cookie);
            Marshal.ReleaseComObject(inputPane);
        };
    }

    private sealed class InputPaneHandler(Window window, Action<Window, Rect> showing, Action<Window, Rect> hiding) : IFrameworkInputPaneHandler
    {
        public int Showing(ref RECT screenLocation, bool ensureFocusedElementInView)
        {
            // A ref parameter cannot be captured by a lambda, so the rectangle is copied first.
            var location = screenLocation;
            // BeginInvoke queues the work on the window's UI thread and returns without waiting
            // for it.
            window.Dispatcher.BeginInvoke(() =>
            {
                var topLeft = window.PointFromScreen(new Point(location.Left, location.Top));
                var bottomRight = window.PointFromScreen(new Point(location.Right, location.Bottom));
                showing(window, new Rect(topLeft, bottomRight));
            });
            // Zero is the success HRESULT returned to the pane.
            return 0;
        }

        public int Hiding(bool ensureFocusedElementInView)
        {
            window.Dispatcher.BeginInvoke(() => hiding(window, Rect.Empty));
            return 0;
        }
    }

    /// <summary>
    /// Sequential layout of four ints in this order matches the native RECT the pane passes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [ComImport]
    [Guid("D5120AA3-46BA-44C5-822D-CA8092C1FC72")]
    private class FrameworkInputPane
    {
    }

    [ComImport]
    [Guid("5752238B-24F0-495A-82F1-2FD593056796")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFrameworkInputPane
    {
        /// <summary>
        /// Methods must keep the native interface's order, since COM calls them by slot, including
        /// those not called here.
        /// </summary>
        [PreserveSig]
        int Advise([MarshalAs(UnmanagedType.IUnknown)] object window, IFrameworkInputPaneHandler handler, out int cookie);

        [PreserveSig]
        int AdviseWithHWND(IntPtr hwnd, IFrameworkInputPaneHandler handler, out int cookie);

        [PreserveSig]
        int Unadvise(int cookie);

        [PreserveSig]
        int Location(out RECT inputPaneScreenLocation);
    }

    [ComImport]
    [Guid("226C537B-1E76-4D9E-A760-33DB29922F18")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFrameworkInputPaneHandler
    {
        [PreserveSig]
        int Showing(ref RECT inputPaneScreenLocation, [MarshalAs(UnmanagedType.Bool)] bool ensureFocusedElementInView);

        [PreserveSig]
        int Hiding([MarshalAs(UnmanagedType.Bool)] bool ensureFocusedElementInView);
    }
}
