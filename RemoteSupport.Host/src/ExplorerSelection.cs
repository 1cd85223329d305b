using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace RemoteSupport.Host;

/// <summary>
/// Finds out which files their front Explorer window — or their desktop — currently has
/// selected.
///
/// No clicks and no keystrokes are ever used to get at the selection: it is read through the
/// folder's own view object.
/// </summary>
public static class ExplorerSelection
{
    // Exit codes of the helper.
    /// <summary>It answered; what it said is in the answer file.</summary>
    public const int HelperOk = 0;

    /// <summary>
    /// It could not write its answer.
    /// </summary>
    public const int HelperCrashed = 3;

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc f, nint l);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint h, StringBuilder s, int n);

    private delegate bool EnumProc(nint h, nint l);

    // Shell windows, through their service provider (SID_STopLevelBrowser), to find the window
    // a tab is shown in.
    [ComImport, Guid("6d5140c1-7436-11ce-8034-00aa006009fa"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider
    {
        [PreserveSig] int QueryService(ref Guid sid, ref Guid iid, out nint ppv);
    }

    [ComImport, Guid("000214E2-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser { [PreserveSig] int GetWindow(out nint hwnd); }

    /// <summary>
    /// What was asked and what came back.
    /// </summary>
    public sealed class Answer
    {
        public string Where { get; set; } = "";
        public string Folder { get; set; } = "";
        public List<string> Paths { get; set; } = new();
        public string Why { get; set; } = "";
    }

    /// <summary>
    /// Runs the reading on its own STA thread and waits for it a bounded time.
    /// </summary>
    private static Answer OnSta(Func<Answer> f)
    {
        Answer? result = null;
        var wt = new Thread(() =>
        {
            try { result = f(); }
            catch (Exception e) { result = new Answer { Why = $"Explorer could not be asked ({e.GetType().Name}: {e.Message})" }; }
        })
        {
            IsBackground = true,
            Name = "rs-selection",
        };
        wt.SetApartmentState(ApartmentState.STA);
        wt.Start();
        if (!wt.Join(8000) || result is null) return new Answer { Why = "Explorer did not answer in time" };
        return result;
    }

    /// <summary>
    /// Reads the selection as the person sees it: when running as SYSTEM, a helper is started in
    /// the person's own session and answers into a file; otherwise it is read here.
    /// </summary>
    public static Answer ReadAsUser()
    {
        if (!UserContext.IsSystem) return ReadHere();
        string dir = Path.Combine(UserContext.ProfileDirectory, "AppData", "Local", "Temp", "RemoteSupport", "paste");
        string answerPath = Path.Combine(dir, $"selection-{Guid.NewGuid():N}.json");
        try
        {
            Directory.CreateDirectory(dir);
            if (!UserProcess.RunAsInteractiveUser(
                    Environment.ProcessPath ?? "",
                    $"--get-selection \"{answerPath}\"",
                    12000, out int exit, out string why))
                return new Answer { Why = $"could not ask the person's session ({why})" };
            if (exit != HelperOk || !File.Exists(answerPath))
                return new Answer { Why = "the person's session did not answer" };
            return JsonSerializer.Deserialize<Answer>(File.ReadAllText(answerPath)) ?? new Answer { Why = "the answer could not be read" };
        }
        catch (Exception e) { return new Answer { Why = $"{e.GetType().Name}: {e.Message}" }; }
        // Our own answer file, removed whatever happened.
        finally { try { File.Delete(answerPath); } catch { } }
    }

    /// <summary>
    /// The helper's whole job, given a file to answer into rather than returning anything.
    /// </summary>
    public static int RunHelper(string outPath)
    {
        try
        {
            File.WriteAllText(outPath, JsonSerializer.Serialize(ReadHere()));
            return HelperOk;
        }
        catch { return HelperCrashed; }
    }

    /// <summary>
    /// Reads the selection of whatever window is in front on this desktop.
    /// </summary>
    public static Answer ReadHere() => OnSta(() => Read(FrontWindow()));

    /// <summary>
    /// Reads the selection of one *known* window.
    /// </summary>
    public static Answer ReadWindow(nint hwnd) => OnSta(() => Read(hwnd));

    private static Answer Read(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return new Answer { Why = "no window is in front on their screen" };

        string cls = ClassOf(hwnd);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;
        try
        {
            if (cls is "Progman" or "WorkerW")
            {
                dynamic desktopView = DesktopView(shell);
                if (desktopView == null) return new Answer { Where = "desktop", Why = "their desktop could not be read" };
                return FromView(desktopView, "desktop", "on their desktop");
            }

            if (cls is "CabinetWClass" or "ExploreWClass")
            {
                // Several tabs share one window handle; the tab that is showing is the one read.
                dynamic? match = null;
                foreach (dynamic item in shell.Windows())
                {
                    try
                    {
                        if ((long)item.HWND != hwnd.ToInt64()) continue;
                        if (match == null) match = item;
                        if (TabIsShowing(item)) { match = item; break; }
                    }
                    catch { }
                }
                if (match == null) return new Answer { Where = "explorer", Why = "that Explorer window did not answer" };
                return FromView(match, "explorer", "in \"" + Title(hwnd) + "\"");
            }

            string title = Title(hwnd);
            return new Answer
            {
                Why = title.Length > 0
                    ? $"the window in front over there is \"{title}\", not a folder — select the files in an Explorer window, then drag"
                    : "the window in front over there is not a folder — select the files in an Explorer window, then drag"
            };
        }
        finally
        {
            try { Marshal.FinalReleaseComObject(shell); } catch { }
        }
    }

    private static Answer FromView(dynamic view, string where, string placeWords)
    {
        var answer = new Answer { Where = where };
        dynamic document = view.Document;
        try { answer.Folder = (string)document.Folder.Self.Path; }
        catch { }

        foreach (dynamic item in document.SelectedItems())
        {
            try
            {
                string path = item.Path;
                // Virtual items ("::{...}") and anything that is not a real file or folder are skipped.
                if (!string.IsNullOrWhiteSpace(path) && !path.StartsWith("::"))
                {
                    if (File.Exists(path) || Directory.Exists(path)) answer.Paths.Add(path);
                }
            }
            catch { }
        }

        if (answer.Paths.Count == 0)
            answer.Why = "nothing is selected " + placeWords + " — click the files there first, then drag";
        return answer;
    }

    /// <summary>The desktop's own view, found through Shell.Application's window list.</summary>
    private static object? DesktopView(dynamic shell)
    {
        try
        {
            dynamic windows = shell.Windows();
            object location = 0;
            object root = Type.Missing;
            int found = 0;
            // 8 = SWC_DESKTOP, 1 = SWFO_NEEDDISPATCH
            return windows.FindWindowSW(ref location, ref root, 8, ref found, 1);
        }
        catch { return null; }
    }

    /// <summary>Whether the browser window a shell window belongs to is visible.</summary>
    private static bool TabIsShowing(object w)
    {
        try
        {
            if (w is not IServiceProvider sp) return false;
            var sidTopLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
            var iidShellBrowser = new Guid("000214E2-0000-0000-C000-000000000046");
            if (sp.QueryService(ref sidTopLevelBrowser, ref iidShellBrowser, out nint browser) != 0 || browser == IntPtr.Zero)
                return false;
            try
            {
                return ((IShellBrowser)Marshal.GetObjectForIUnknown(browser)).GetWindow(out nint window) == 0
                       && window != IntPtr.Zero
                       && IsWindowVisible(window);
            }
            finally { Marshal.Release(browser); }
        }
        catch { return false; }
    }

    /// <summary>The foreground window, or else the topmost visible one that is not ignored.</summary>
    public static nint FrontWindow()
    {
        nint front = GetForegroundWindow();
        if (front != IntPtr.Zero && !Ignored(front)) return front;

        nint found = IntPtr.Zero;
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || Ignored(h)) return true;
            found = h;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>Windows that can never be something a person dropped files on.</summary>
    private static bool Ignored(nint h)
    {
        GetWindowThreadProcessId(h, out uint pid);
        if ((int)pid == Environment.ProcessId) return true;
        string cls = ClassOf(h);
        return cls is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "ConsoleWindowClass" or "PseudoConsoleWindow";
    }

    private static string ClassOf(nint h)
    {
        var sb = new StringBuilder(256);
        return GetClassName(h, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    private static string Title(nint h)
    {
        var sb = new StringBuilder(512);
        return GetWindowText(h, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }
}
