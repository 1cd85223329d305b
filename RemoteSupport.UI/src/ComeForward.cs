/*
 * Brings a window in front of the others. ToFront shows, restores and activates it; StayOnTop puts
 * it back above other topmost windows without taking the focus; Now is ToFront for a window that
 * must take the focus while another program has it. On Windows through user32, behind an OS check;
 * elsewhere the plain Windows Forms calls.
 */
using System.Runtime.InteropServices;

namespace RemoteSupport.UI;

public static class ComeForward
{
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    private const int SW_SHOW = 5, SW_RESTORE = 9;
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    private static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    public static void ToFront(Form f)
    {
        if (!f.Visible) f.Show();
        if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
        if (Windows)
        {
            IntPtr h = f.Handle;
            ShowWindow(h, IsIconic(h) ? SW_RESTORE : SW_SHOW);
            BringWindowToTop(h);
            SetForegroundWindow(h);
        }
        f.BringToFront();
        f.Activate();
    }

    public static void StayOnTop(Form f)
    {
        if (Windows) SetWindowPos(f.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        else if (!f.TopMost) f.TopMost = true;
    }

    public static void Now(Form f)
    {
        if (!Windows) { ToFront(f); return; }
        // Windows hands the foreground only to the thread that has the input; sharing that
        // thread's input for a moment lets this window take it.
        uint me = GetCurrentThreadId();
        uint them = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        bool joined = them != 0 && them != me && AttachThreadInput(me, them, true);
        try { ToFront(f); }
        finally { if (joined) AttachThreadInput(me, them, false); }
    }
}
