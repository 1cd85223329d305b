/*
 * net48 compatibility for the client: what the .NET 6+ Windows Forms SDK and runtime give that
 * .NET Framework 4.8 lacks. Polyfill's Environment members are replaced here (the csproj leaves its
 * file out), because under Mono the process is mono itself and the program's path is the entry
 * assembly's.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RemoteSupport.Client;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}

internal static class Compat
{
    private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    private const int EM_SETCUEBANNER = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();
    private static string? _processPath;

    extension(Application)
    {
        /// Per-monitor awareness on Windows 10 1703 and later, system awareness before that.
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            if (!Windows || mode == HighDpiMode.DpiUnaware) return false;
            try
            {
                // DPI_AWARENESS_CONTEXT values: -2 system aware, -3 per monitor, -4 per monitor v2, -5 GDI scaled.
                var context = mode switch { HighDpiMode.SystemAware => -2, HighDpiMode.PerMonitor => -3, HighDpiMode.DpiUnawareGdiScaled => -5, _ => -4 };
                return SetProcessDpiAwarenessContext(new IntPtr(context));
            }
            catch (EntryPointNotFoundException) { return SetProcessDPIAware(); }
        }
    }

    extension(Environment)
    {
        public static int ProcessId => Process.GetCurrentProcess().Id;

        /// The program's own exe: under Mono the entry assembly, not the runtime that runs it.
        public static string? ProcessPath => _processPath ??= Type.GetType("Mono.Runtime") is not null
            ? Assembly.GetEntryAssembly()?.Location
            : Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(TextBox box)
    {
        /// The grey hint an empty box shows (the edit control's cue banner on Windows).
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value);
                if (!Windows) return;
                if (box.IsHandleCreated) SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
                else box.HandleCreated += (_, _) => SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
            }
        }
    }
}
