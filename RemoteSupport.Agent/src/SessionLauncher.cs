using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RemoteSupport.Agent;

/// <summary>
/// Starts a program on the interactive desktop (<c>winsta0\default</c>) of the active console session,
/// from the service: as SYSTEM (the service's own token moved into that session), or as the signed-in
/// user. Windows only. A failure names the command line that was not started.
/// </summary>
internal static class SessionLauncher
{
    private const uint TokenAssignPrimary = 0x1, TokenDuplicate = 0x2, TokenQuery = 0x8, TokenAdjustDefault = 0x80, TokenAdjustSessionId = 0x100;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
    private const uint CreateUnicodeEnvironment = 0x400, CreateNoWindow = 0x08000000;
    private const uint NoSession = 0xFFFFFFFF;

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attrs, int level, int type, out SafeAccessTokenHandle duplicate);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool SetTokenInformation(SafeAccessTokenHandle token, int type, ref uint value, int size);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, SafeAccessTokenHandle token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUser(SafeAccessTokenHandle token, string app, StringBuilder command, IntPtr processAttrs, IntPtr threadAttrs, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInfo process);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    /// <summary>As SYSTEM in the console session (needs SeTcbPrivilege, which LocalSystem has). The pid.</summary>
    public static int LaunchAsSystemInActiveSession(string exe, string args) => Named(exe, args, () =>
    {
        uint session = ConsoleSession();
        using var process = Process.GetCurrentProcess();
        if (!OpenProcessToken(process.Handle, TokenDuplicate | TokenQuery | TokenAssignPrimary | TokenAdjustDefault | TokenAdjustSessionId, out var own))
            throw new Win32Exception();
        using (own)
        {
            if (!DuplicateTokenEx(own, 0, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var token)) throw new Win32Exception();
            using (token)
            {
                if (!SetTokenInformation(token, TokenSessionId, ref session, sizeof(uint))) throw new Win32Exception();
                return Start(token, exe, args);
            }
        }
    });

    /// <summary>As the user signed in at the console. The pid.</summary>
    public static int LaunchInActiveSession(string exe, string args) => Named(exe, args, () =>
    {
        if (!WTSQueryUserToken(ConsoleSession(), out var user)) throw new Win32Exception();
        using (user)
        {
            if (!DuplicateTokenEx(user, 0, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var token)) throw new Win32Exception();
            using (token) return Start(token, exe, args);
        }
    });

    /// <summary>Ends a program it started; one that has already gone is fine.</summary>
    public static void Kill(int pid)
    {
        try { using var p = Process.GetProcessById(pid); p.Kill(); }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    private static uint ConsoleSession()
    {
        uint session = WTSGetActiveConsoleSessionId();
        return session != NoSession ? session : throw new InvalidOperationException("nobody is at the console (no active console session)");
    }

    private static int Start(SafeAccessTokenHandle token, string exe, string args)
    {
        if (!CreateEnvironmentBlock(out IntPtr environment, token, false)) throw new Win32Exception();
        try
        {
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            var command = new StringBuilder(CommandLine(exe, args));
            if (!CreateProcessAsUser(token, exe, command, IntPtr.Zero, IntPtr.Zero, false, CreateUnicodeEnvironment | CreateNoWindow,
                    environment, Path.GetDirectoryName(exe)!, ref startup, out var process))
                throw new Win32Exception();
            CloseHandle(process.Thread);
            CloseHandle(process.Process);
            return process.ProcessId;
        }
        finally { DestroyEnvironmentBlock(environment); }
    }

    private static string CommandLine(string exe, string args) => $"\"{exe}\" {args}";

    private static int Named(string exe, string args, Func<int> launch)
    {
        try { return launch(); }
        catch (Exception e) { throw new InvalidOperationException($"{CommandLine(exe, args)} was not started: {e.GetType().Name}: {e.Message}", e); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size; public string? Reserved; public string Desktop; public string? Title; public uint X, Y, XSize, YSize, XChars, YChars, Fill, Flags;
        public ushort Show, ReservedSize; public IntPtr ReservedData, Input, Output, Error;
    }

    private struct ProcessInfo { public IntPtr Process, Thread; public int ProcessId, ThreadId; }
}
