using System.Drawing;
using System.Runtime.InteropServices;

namespace RemoteSupport.Host;

/// <summary>
/// The strip along the top of every screen that tells whoever sits at the machine
/// that it is being controlled remotely.
///
/// It is made of plain Win32 windows on a thread of its own, so it stays up and keeps
/// itself on top whatever the rest of the host is doing.
/// </summary>
public sealed class ControlledNotice : IDisposable
{
    const int WS_POPUP = unchecked((int)0x80000000), WS_EX_TOPMOST = 0x08, WS_EX_TRANSPARENT = 0x20,
              WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000, SW_SHOWNOACTIVATE = 4;
    const uint WM_PAINT = 0x0F, WM_TIMER = 0x0113, WM_QUIT = 0x12, LWA_ALPHA = 0x2,
        SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40,
        WDA_EXCLUDEFROMCAPTURE = 0x11,
        DT_CENTER = 0x1, DT_VCENTER = 0x4, DT_SINGLELINE = 0x20, DT_CALCRECT = 0x400;
    static readonly nint HWND_TOPMOST = new IntPtr(-1);

// The native strip, a dark orange that reads clearly over a colourful desktop.
    const uint Back = 0x0953B4, Fore = 0x00FFFFFF; // 0xBBGGRR

    readonly List<nint> _windows = new();
    Thread? _thread;
    uint _threadId;
    readonly object _lock = new();
    string _message = "";
    nint _font;
    readonly Dictionary<nint, int> _px = new();
    WndProc? _proc; // GC: must stay rooted for as long as native code can call it
    ushort _atom; // the window class while it is registered, so DestroyAll unregisters only what Build registered
    // The window class's name carries the process id.
    static readonly string ClassName = "RsNotice" + Environment.ProcessId;

    /// <summary>One strip per connected screen, not one strip placed on one screen.</summary>
    public IReadOnlyList<Rectangle> Bars { get; private set; } = Array.Empty<Rectangle>();

    public bool On { get { lock (_lock) return _windows.Count > 0; } }
    public string Message { get { lock (_lock) return _windows.Count > 0 ? _message : ""; } }

    /// <summary>
    /// False when the strip could not be hidden from capture, or was not asked to be,
    /// so that somebody can see a strip running unhidden rather than have it go unnoticed.
    /// </summary>
    public bool ExcludedFromCapture { get; private set; }
    public IReadOnlyList<nint> Windows { get { lock (_lock) return _windows.ToList(); } }

/// <summary>
    /// What is actually happening, in the words a visitor should be shown.
    ///
    /// This states a FACT about the connection, not a request for consent — consent is
    /// the prompt. By the time this is on screen the person has already allowed it, so
    /// it does not ask for anything (which would be a second demand in the same place,
    /// and would train a person to disregard the bar). It names who, not that somebody.
    /// </summary>
    public static string Wording(IReadOnlyCollection<string> technicians) =>
        technicians.Count == 0 ? "Being controlled remotely"
        : "Being controlled remotely by " + string.Join(", ", technicians);
    private readonly object _setLock = new();
    bool _exclude = true;

    [DllImport("user32.dll")] static extern nint SetThreadDpiAwarenessContext(nint ctx);

    /// <summary>Asks GDI for every connected monitor and its bounds.</summary>
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnum cb, nint data);
    delegate bool MonitorEnum(nint h, nint hdc, ref RECT r, nint d);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool UnregisterClass(string cls, nint inst);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateWindowEx(int ex, string cls, string name, int style, int x, int y, int w, int h,
        nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SetWindowDisplayAffinity(nint h, uint affinity);
    [DllImport("user32.dll")] static extern int SetWindowRgn(nint h, nint rgn, bool redraw);
    [DllImport("user32.dll")] static extern nint DefWindowProc(nint h, uint msg, nint w, nint l);
    [DllImport("user32.dll")] static extern int GetMessage(out MSG m, nint h, uint min, uint max);
    [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")] static extern nint DispatchMessage(ref MSG m);
    [DllImport("user32.dll")] static extern bool PostThreadMessage(uint tid, uint msg, nint w, nint l);
    [DllImport("user32.dll")] static extern nint SetTimer(nint h, nint id, uint ms, nint fn);
    [DllImport("user32.dll")] static extern nint BeginPaint(nint h, out PAINTSTRUCT ps);
    [DllImport("user32.dll")] static extern bool EndPaint(nint h, ref PAINTSTRUCT ps);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32.dll")] static extern int FillRect(nint dc, ref RECT r, nint brush);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int DrawText(nint dc, string s, int n, ref RECT r, uint fmt);
    [DllImport("user32.dll")] static extern nint LoadCursor(nint inst, int id);
    [DllImport("user32.dll")] static extern nint GetDC(nint h);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint h, nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateSolidBrush(uint colour);
    [DllImport("gdi32.dll")] static extern nint CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateFont(int h, int w, int esc, int orient, int weight, uint italic, uint underline,
        uint strike, uint charset, uint outPrec, uint clipPrec, uint quality, uint pitch, string face);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint o);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint o);
    [DllImport("gdi32.dll")] static extern int SetBkMode(nint dc, int mode);
    [DllImport("gdi32.dll")] static extern uint SetTextColor(nint dc, uint colour);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string name);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

    /// <summary>Shows the banner, or replaces what it says. An empty message removes it.</summary>
    public void Set(string message, bool excludeFromCapture = true)
    {
        lock (_setLock) // the check and the change are one step
        {
            if (message.Length == 0) { Hide(); return; }
            if (On && Message == message && _exclude == excludeFromCapture) return;
            Hide();
            _exclude = excludeFromCapture;
            Show(message);
        }
    }

    private void Show(string message)
    {
        _message = message;
        // Not disposed: the thread may still set it after the wait below has given up.
        var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            try
            {
                _threadId = GetCurrentThreadId();
                SetThreadDpiAwarenessContext(-4); // PER_MONITOR_AWARE_V2 (Windows 10 1607 and later)
                Build();
            }
            catch (Exception ex)
            {
                // A viewer who sees nothing needs to know why.
                HostTrace.Write($"notice: could not be shown — {ex.GetType().Name}: {ex.Message}");
                DestroyAll();
                ready.Set();
                return;
            }
            ready.Set();

            SetTimer(0, 0, 500, 0);
            while (GetMessage(out var msg, 0, 0, 0) > 0)
            {
                // The timer keeps the strip above windows that came up after it.
                if (msg.message == WM_TIMER) KeepOnTop();

                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
            DestroyAll();
        }) { IsBackground = true, Name = "rs-notice" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        ready.Wait(5000);
        HostTrace.Write($"notice: \"{message}\" on {Bars.Count} monitor(s)" + (ExcludedFromCapture ? "" : " — NOT hidden from capture"));
    }

    /// <summary>Removes the strip and waits for its thread to finish.</summary>
    public void Hide()
    {
        var t = _thread;
        if (t is null) return;
        PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        t.Join(3000); // it must be GONE, not merely asked to go
        _thread = null;
    }

    private void Build()
    {
// One strip per CONNECTED screen, not one on the working one.
        var monitors = new List<Rectangle>();
        MonitorEnum cb = (h, hdc, ref r, d) =>
        {
            monitors.Add(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
            return true;
        };
        EnumDisplayMonitors(0, 0, cb, 0);
        GC.KeepAlive(cb);
// KEPT IN A FIELD, ROOTED FOR THE WINDOW'S LIFE. Registering a pointer only stores
        // it: after Build() returns, the delegate is unreachable apart from that pointer,
        // and a collection could reclaim it.
        // The class goes with its windows (DestroyAll), so each Build registers it again with the
        // delegate of the notice that shows it.
        _proc ??= Paint;

        nint inst = GetModuleHandle(null);
        var wc = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = inst, lpszClassName = ClassName, hCursor = LoadCursor(0, 32512),
        };
        _atom = RegisterClassEx(ref wc);

var bars = new List<Rectangle>();
        bool allExcluded = true;
        foreach (var screen in monitors)
        {
            int pt = Math.Max(15, screen.Height / 62); // about 17px on a 1080 screen
            if (_font != 0) DeleteObject(_font);
            _font = CreateFont(-pt, 0, 0, 0, 600, 0, 0, 0, 0, 0, 0, 5 /*CLEARTYPE*/, 0, "Segoe UI");
            var mdc = GetDC(0); var prev = SelectObject(mdc, _font);
            RECT measure = default;
            DrawText(mdc, _message, -1, ref measure, DT_SINGLELINE | DT_CALCRECT);
            SelectObject(mdc, prev); ReleaseDC(0, mdc);

            int w = Math.Min(screen.Width - pt * 2, measure.Right - measure.Left + pt * 3);
            var h = measure.Bottom - measure.Top + pt;
            var bar = new Rectangle(screen.X + (screen.Width - w) / 2, screen.Y + pt / 2, w, h);

            // Clicks pass straight through, and the strip stays off the taskbar.
            var hwnd = CreateWindowEx(WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED,
                ClassName, "Being controlled remotely", WS_POPUP,
                bar.X, bar.Y, bar.Width, bar.Height, 0, 0, inst, 0);
            if (hwnd == 0) throw new InvalidOperationException($"CreateWindowEx failed ({Marshal.GetLastWin32Error()})");
            // Tracked at once, so that a failure further down still leaves it to be destroyed.
            lock (_lock) _windows.Add(hwnd);
            _px[hwnd] = pt;
            SetLayeredWindowAttributes(hwnd, 0, 242, LWA_ALPHA); // 95%
            // Rounded ends: a pill rather than a box.
            SetWindowRgn(hwnd, CreateRoundRectRgn(0, 0, bar.Width + 1, bar.Height + 1, h / 2, h / 2), true);

            // When asked, the strip is kept out of captured pictures of the screen.
            if (_exclude && SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE)) { }
            else allExcluded = false;

ShowWindow(hwnd, SW_SHOWNOACTIVATE);
            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);

bars.Add(bar);
        }

        Bars = bars;
        ExcludedFromCapture = allExcluded && bars.Count > 0;
    }

    /// <summary>
    /// Re-asserts TOPMOST without stealing focus or moving anything, which raises
    /// the strip above topmost windows that appeared later.
    /// </summary>
    private void KeepOnTop()
    {
        foreach (var h in Windows)
            SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    private void DestroyAll()
    {
        List<nint> hs;
        lock (_lock) { hs = _windows.ToList(); _windows.Clear(); }
        foreach (var h in hs) DestroyWindow(h);
        if (_atom != 0) { UnregisterClass(ClassName, GetModuleHandle(null)); _atom = 0; }
        _px.Clear(); // keyed by window handle, so stale ones can never be looked up again
        if (_font != 0) { DeleteObject(_font); _font = 0; }
    }

    nint Paint(nint h, uint msg, nint w, nint l)
    {
        if (msg == WM_PAINT)
        {
            var dc = BeginPaint(h, out var ps);
            GetClientRect(h, out var rc);
            var brush = CreateSolidBrush(Back); FillRect(dc, ref rc, brush); DeleteObject(brush);
            int pt = _px.TryGetValue(h, out var p) ? p : 15;
            var font = CreateFont(-pt, 0, 0, 0, 600, 0, 0, 0, 0, 0, 0, 5, 0, "Segoe UI");
            var prev = SelectObject(dc, font); SetBkMode(dc, 1); SetTextColor(dc, Fore);
            DrawText(dc, _message, -1, ref rc, DT_CENTER | DT_VCENTER | DT_SINGLELINE);
            SelectObject(dc, prev); DeleteObject(font);
            EndPaint(h, ref ps);
            return 0;
        }
        return DefWindowProc(h, msg, w, l);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASSEX
    {
        public int cbSize; public uint style; public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra; public nint hInstance, hIcon, hCursor, hbrBackground;
        public string lpszMenuName, lpszClassName; public nint hIconSm;
    }
    [StructLayout(LayoutKind.Sequential)] struct MSG
    { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }
    [StructLayout(LayoutKind.Sequential)] struct PAINTSTRUCT
    { public nint hdc; public int fErase; public RECT rc; public int fRestore, fIncUpdate; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgb; }
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    delegate nint WndProc(nint h, uint msg, nint w, nint l);

    public void Dispose() => Hide();
}
