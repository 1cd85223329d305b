using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace RemoteSupport.Host;

/// <summary>
/// Who the Host runs as, and the person signed in at the console: the Agent starts it as SYSTEM
/// (so it can see the secure desktop), the tray app as the person.
/// </summary>
public static class UserContext
{
    [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(uint session, out nint token);
    [DllImport("userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetUserProfileDirectory(nint token, StringBuilder dir, ref int size);
    [DllImport("kernel32.dll")] internal static extern bool CloseHandle(nint handle);

    private static bool? _isSystem;
    private static string? _profile;

    /// <summary>Whether this process is the LocalSystem account.</summary>
    public static bool IsSystem => _isSystem ??= IsLocalSystem();

    private static bool IsLocalSystem()
    {
        using var me = WindowsIdentity.GetCurrent();
        // A runtime without Windows accounts behind its identities (Mono off Windows) cannot be running as LocalSystem.
        try { return me.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true; }
        catch (NotImplementedException) { return false; }
    }

    /// <summary>The profile folder of the person using the computer: this account's own, or, as
    /// SYSTEM, that of the user signed in at the console.</summary>
    public static string ProfileDirectory => _profile ??= IsSystem
        ? ConsoleUserProfile()
        : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The console session's user token (SYSTEM only); the caller closes it.</summary>
    internal static nint ConsoleUserToken()
    {
        if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "nobody is signed in at the console");
        return token;
    }

    private static string ConsoleUserProfile()
    {
        var token = ConsoleUserToken();
        try
        {
            var size = 260;
            var dir = new StringBuilder(size);
            if (!GetUserProfileDirectory(token, dir, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return dir.ToString();
        }
        finally { CloseHandle(token); }
    }
}

/// <summary>Runs a program as the person signed in at the console, on their desktop, from a Host running as SYSTEM.</summary>
public static class UserProcess
{
    const uint CREATE_UNICODE_ENVIRONMENT = 0x400, CREATE_NO_WINDOW = 0x08000000, WAIT_TIMEOUT = 0x102;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb; public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessAsUser(nint token, string? app, StringBuilder cmd, nint pa, nint ta, bool inherit,
        uint flags, nint env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out nint env, nint token, bool inherit);
    [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(nint env);
    [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(nint handle, uint ms);
    [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(nint process, out int code);
    [DllImport("kernel32.dll")] static extern bool TerminateProcess(nint process, int code);

    /// <summary>Starts <paramref name="exePath"/> in the console user's session and waits up to
    /// <paramref name="timeoutMs"/> for it; false, with why, when it could not be started or did not end.</summary>
    public static bool RunAsInteractiveUser(string exePath, string arguments, int timeoutMs, out int exitCode, out string why)
    {
        exitCode = -1;
        why = "";
        nint token = 0, env = 0;
        try
        {
            token = UserContext.ConsoleUserToken();
            if (!CreateEnvironmentBlock(out env, token, false)) env = 0;
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            var cmd = new StringBuilder($"\"{exePath}\" {arguments}");
            if (!CreateProcessAsUser(token, exePath, cmd, 0, 0, false, CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW,
                    env, Path.GetDirectoryName(exePath), ref si, out var pi))
            {
                why = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }
            try
            {
                if (WaitForSingleObject(pi.hProcess, (uint)timeoutMs) == WAIT_TIMEOUT)
                {
                    TerminateProcess(pi.hProcess, 1);
                    why = $"it did not answer within {timeoutMs / 1000} s";
                    return false;
                }
                GetExitCodeProcess(pi.hProcess, out exitCode);
                return true;
            }
            finally { UserContext.CloseHandle(pi.hThread); UserContext.CloseHandle(pi.hProcess); }
        }
        catch (Exception e) when (e is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            why = e.Message;
            return false;
        }
        finally
        {
            if (env != 0) DestroyEnvironmentBlock(env);
            if (token != 0) UserContext.CloseHandle(token);
        }
    }
}
