using System.Runtime.InteropServices;

namespace RemoteSupport.Client;

/// <summary>
/// Runs a program elevated, with <c>runas</c>, and waits for its exit code.
/// </summary>
internal static class Elevated
{
    private const uint NoCloseProcess = 0x40;
    private const uint NoAsync = 0x100;
    private const uint NoZoneChecks = 0x800000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Info
    {
        public int Size;
        public uint Mask;
        public nint Window;
        public string Verb;
        public string File;
        public string Parameters;
        public string? Directory;
        public int Show;
        public nint App;
        public nint IdList;
        public string? Class;
        public nint ClassKey;
        public uint HotKey;
        public nint Icon;
        public nint Process;
    }

    [DllImport("shell32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellExecuteExW(ref Info info);

    [DllImport("kernel32")]
    private static extern uint WaitForSingleObject(nint h, uint ms);

    [DllImport("kernel32")]
    private static extern bool GetExitCodeProcess(nint h, out int code);

    [DllImport("kernel32")]
    private static extern bool CloseHandle(nint h);

    /// <summary>
    /// Runs the program elevated and waits for it on a background STA thread, so that the caller's
    /// thread is not blocked.
    /// </summary>
    public static Task<int> RunAsync(string exe, string args)
    {
        var done = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                done.SetResult(Run(exe, args));
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        })
        {
            IsBackground = true
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return done.Task;
    }

    /// <summary>
    /// The program's exit code; -1 when the person declined the elevation, 1 when there is no process to wait for.
    /// </summary>
    private static int Run(string exe, string args)
    {
        var info = new Info
        {
            Size = Marshal.SizeOf<Info>(),
            Mask = NoCloseProcess | NoAsync | NoZoneChecks,
            Verb = "runas",
            File = exe,
            Parameters = args,
            Directory = Environment.SystemDirectory,
            Show = 1  // SW_SHOWNORMAL
        };

        if (!ShellExecuteExW(ref info))
        {
            int error = Marshal.GetLastWin32Error();

            if (error != 1223) // ERROR_CANCELLED: the person said no
            {
                throw new System.ComponentModel.Win32Exception(error);
            }

            return -1;
        }

        if (info.Process == nint.Zero)
        {
            return 1;
        }

        try
        {
            WaitForSingleObject(info.Process, uint.MaxValue);
            return GetExitCodeProcess(info.Process, out int code) ? code : 1;
        }
        finally
        {
            CloseHandle(info.Process);
        }
    }
}
