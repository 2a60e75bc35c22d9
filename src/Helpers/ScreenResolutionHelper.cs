/*
 * Returns the primary screen's pixel size through a native API chosen by platform:
 * GetSystemMetrics on Windows, the CoreGraphics main display on macOS, and the X11 default screen
 * elsewhere. Each native function is resolved on its first call, so only the running platform's
 * library is loaded. A missing library or entry point yields (0, 0) instead of an exception.
 */
using System.Runtime.InteropServices;

namespace PelreZo.Flux.Helpers;

/// <summary>
/// Reads the size of the primary screen; (0, 0) when it cannot be read
/// </summary>
public static class ScreenResolutionHelper
{
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")] private static extern uint CGMainDisplayID();
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")] private static extern nuint CGDisplayPixelsWide(uint display);
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")] private static extern nuint CGDisplayPixelsHigh(uint display);
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XDefaultScreen(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XDisplayWidth(IntPtr display, int screen);
    [DllImport("libX11.so.6")] private static extern int XDisplayHeight(IntPtr display, int screen);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

    public static (int width, int height) GetPrimaryScreenResolution()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return (GetSystemMetrics(0), GetSystemMetrics(1)); // SM_CXSCREEN, SM_CYSCREEN
            if (OperatingSystem.IsMacOS())
            {
                var display = CGMainDisplayID();
                return ((int)CGDisplayPixelsWide(display), (int)CGDisplayPixelsHigh(display));
            }
            // X11, or XWayland under Wayland; $DISPLAY names the server.
            var x = XOpenDisplay(IntPtr.Zero);
            // If no X server is reachable, for example a Wayland session without XWayland, the
            // result is (0, 0).
            if (x == IntPtr.Zero)
                return (0, 0);
            var screen = XDefaultScreen(x);
            // Both sizes are read before the display connection is closed, because the pointer is
            // invalid afterwards.
            var size = (XDisplayWidth(x, screen), XDisplayHeight(x, screen));
            XCloseDisplay(x);
            return size;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (0, 0);
        }
    }
}
