/*
 * Gives a form a dark title bar when its theme is dark, through the Desktop Window Manager. The
 * attribute goes on a window handle, so it is set at once when the handle exists and otherwise
 * when it is created. Only on Windows: elsewhere there is no DWM and the call is skipped.
 */
using System.Runtime.InteropServices;

namespace RemoteSupport.UI;

public static class NativeDark
{
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    // 20 from Windows 10 20H1 on; 19 is the same attribute on the builds before it.
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;

    public static void Apply(Form f, Theme t)
    {
        if (!t.IsDark || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        if (f.IsHandleCreated) Dark(f.Handle);
        else f.HandleCreated += (_, _) => Dark(f.Handle);
    }

    private static void Dark(IntPtr hwnd)
    {
        try
        {
            int on = 1;
            if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, 4) != 0)
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref on, 4);
            // A window already on screen keeps its old caption until its frame is redrawn.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
        }
        catch { } // no dwmapi (older Windows): the title bar stays light
    }
}
