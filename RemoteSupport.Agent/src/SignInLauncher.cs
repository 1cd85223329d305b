/*
 * Runs session-targeted actions from a LocalSystem process in session 0 while SeTcbPrivilege is
 * temporarily adjusted on the process's own token. WithServicePrivilege checks the caller's
 * identity, adjusts the privilege, runs a callback and restores the previous state, all under one
 * lock. WithToken builds on it by duplicating that token into a primary token moved to the target
 * session. Start uses this to launch a suspended helper copy of the installed executable on the
 * Winlogon desktop inside a new job. Sas hands SasSession two ways to call SendSAS, one as the
 * service and one impersonating the target session's user.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
namespace RemoteSupport.Agent;
internal static class SignInLauncher
{
    /// <summary>
    /// Rights requested when opening this process's own token: adjusting privileges, querying, and
    /// duplicating for WithToken.
    /// </summary>
    private const uint TokenDuplicate = 0x2;
    private const uint TokenQuery = 0x8;
    private const uint TokenAdjustPrivileges = 0x20;
    private const uint TokenRights = 0xF01FF;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    /// <summary>
    /// The same information class is written by SetTokenInformation in WithToken and read by
    /// GetTokenInformation in TokenSession, each time as a single int.
    /// </summary>
    private const int TokenSessionId = 12;
    private const uint LimitKillChildren = 0x2000;
    private const int JobExtendedLimits = 9;
    private const uint CreateSuspended = 0x4;
    private const uint CreateUnicodeEnvironment = 0x400;
    /// <summary>
    /// The privilege adjustment affects the process-wide token, so without this lock one caller's
    /// restore could undo the privilege while another caller's action is still running.
    /// </summary>
    private static readonly object TokenGate = new();
    /// <summary>
    /// Holds the raw job handle created by Start together with the helper's Process; Dispose closes
    /// the job handle, then disposes the Process.
    /// </summary>
    internal sealed class Child(IntPtr job, Process process) : IDisposable
    {
        internal Process Process { get; } = process;
        public void Dispose() { CloseHandle(job); Process.Dispose(); }
    }
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool LookupPrivilegeValue(string? system, string name, out Luid id);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disable, ref Privilege value, int size, out Privilege previous, out int needed);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attrs, int level, int type, out SafeAccessTokenHandle duplicate);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool SetTokenInformation(SafeAccessTokenHandle token, int type, ref int value, int size);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int type, out int value, int size, out int needed);
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUser(SafeAccessTokenHandle token, string app, System.Text.StringBuilder command, IntPtr processAttrs, IntPtr threadAttrs, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInfo process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateJobObject(IntPtr attrs, string? name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int kind, ref ExtendedLimits value, int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Restricts resolution of sas.dll to the system directory.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("sas.dll", ExactSpelling = true)] private static extern void SendSAS([MarshalAs(UnmanagedType.Bool)] bool asUser);
    /// <summary>
    /// Returns whatever the action returns, with SeTcbPrivilege adjusted on the process token for
    /// the callback's duration. Any failure before the action throws, and the action receives the
    /// process's own token handle.
    /// </summary>
    private static T WithServicePrivilege<T>(Func<SafeAccessTokenHandle, T> action)
    {
        lock (TokenGate)
        {
            using var current = WindowsIdentity.GetCurrent();
            using var process = Process.GetCurrentProcess();
            using var impersonated = WindowsIdentity.GetCurrent(true);
            // Refuses to run unless the identity is LocalSystem, the process is in session 0 and
            // the thread is not impersonating.
            if (!current.IsSystem || process.SessionId != 0 || impersonated is not null) throw new UnauthorizedAccessException();
            if (!OpenProcessToken(process.Handle, TokenAdjustPrivileges | TokenQuery | TokenDuplicate, out var own)) throw new Win32Exception();
            using (own)
            {
                if (!LookupPrivilegeValue(null, "SeTcbPrivilege", out var luid)) throw new Win32Exception();
                var next = new Privilege { Count = 1, Id = luid, Attributes = 2 };
                // AdjustTokenPrivileges can report success without assigning the privilege, so a
                // nonzero last error after a true return is also treated as failure.
                if (!AdjustTokenPrivileges(own, false, ref next, Marshal.SizeOf<Privilege>(), out var previous, out _) || Marshal.GetLastWin32Error() != 0) throw new Win32Exception();
                // The finally block restores the previous privilege state even when the action
                // throws; the result of that restore call is not checked.
                try { return action(own); } finally { AdjustTokenPrivileges(own, false, ref previous, Marshal.SizeOf<Privilege>(), out _, out _); }
            }
        }
    }
    /// <summary>
    /// Runs the action with a primary token duplicated from the service's own token and moved into
    /// the target session. The duplicate is disposed when the action returns, so the action must
    /// not keep it.
    /// </summary>
    private static T WithToken<T>(int session, Func<SafeAccessTokenHandle, T> action)
    {
        return WithServicePrivilege(own =>
        {
            // The session must currently read as a sign-in session, otherwise the call fails
            // before any token is duplicated.
            if (WindowsSessions.Read(session)?.SignIn != true) throw new UnauthorizedAccessException();
            if (!DuplicateTokenEx(own, TokenRights, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var token)) throw new Win32Exception();
            using (token)
            {
                // Writing the session id here relies on the privilege that WithServicePrivilege
                // has just adjusted.
                if (!SetTokenInformation(token, TokenSessionId, ref session, sizeof(int))) throw new Win32Exception();
                return action(token);
            }
        });
    }
    /// <summary>
    /// Launches the helper in the target session and returns a Child the caller must dispose.
    /// </summary>
    internal static Child Start(int session, string pipeName)
    {
        return WithToken<Child>(session, token =>
        {
            // The prefix is 21 characters and the suffix must be 32 hex digits, the length of
            // Guid.ToString("N"). For example, "RemoteSupport.SignIn." plus a fresh Guid in N form
            // passes, while a hyphenated Guid fails the length test. This check runs only after
            // the session check and token duplication.
            if (!pipeName.StartsWith("RemoteSupport.SignIn.") || pipeName.Length != 21 + Guid.Empty.ToString("N").Length || !pipeName[21..].All(Uri.IsHexDigit)) throw new InvalidDataException();
            // Places the helper's windows on the Winlogon desktop of window station winsta0.
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\Winlogon" };
            var limits = new ExtendedLimits { Basic = new() { Flags = LimitKillChildren } };
            var job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new Win32Exception();
            // Starts as default so the catch and finally blocks can tell, through a zero handle,
            // whether CreateProcessAsUser ever produced a process.
            ProcessInfo process = default;
            try
            {
                if (!SetInformationJobObject(job, JobExtendedLimits, ref limits, Marshal.SizeOf<ExtendedLimits>())) throw new Win32Exception();
                var arguments = new System.Text.StringBuilder('"' + DeviceConfig.InstalledExe + "\" --sign-in-helper " + pipeName);
                // The helper is created suspended so it joins the job before executing any code.
                // The command line is the quoted executable path, the --sign-in-helper flag and
                // the pipe name. No handles are inherited, and the working directory is the
                // executable's folder.
                if (!CreateProcessAsUser(token, DeviceConfig.InstalledExe, arguments, IntPtr.Zero, IntPtr.Zero, false, CreateSuspended | CreateUnicodeEnvironment, IntPtr.Zero, Path.GetDirectoryName(DeviceConfig.InstalledExe)!, ref startup, out process)) throw new Win32Exception();
                // ResumeThread signals failure with uint.MaxValue. If that happens, the catch
                // block terminates the helper that already sits in the job.
                if (!AssignProcessToJobObject(job, process.Process) || ResumeThread(process.Thread) == uint.MaxValue) throw new Win32Exception();
                // The returned Process is opened again by id, because the finally block closes the
                // raw process and thread handles on both the success path and the failure path.
                return new(job, Process.GetProcessById(process.ProcessId));
            }
            catch
            {
                // On any failure a created helper is terminated with exit code 1, and the job is
                // closed because no Child will own it.
                if (process.Process != IntPtr.Zero) TerminateProcess(process.Process, 1);
                CloseHandle(job);
                throw;
            }
            finally { if (process.Process != IntPtr.Zero) CloseHandle(process.Process); if (process.Thread != IntPtr.Zero) CloseHandle(process.Thread); }
        });
    }

    /// <summary>
    /// Sends a secure attention sequence for a session under the service privilege, delegating the
    /// choice and checks to SasSession.Send. It passes the session reader, WindowsSasPolicy.Send,
    /// the desktop flag and two senders.
    /// </summary>
    internal static SasTarget Sas(int session, Func<bool> allowed, bool desktop = false)
    {
        return WithServicePrivilege<SasTarget>(_ => SasSession.Send(session, allowed, WindowsSessions.Read, WindowsSasPolicy.Send, finalCheck =>
        {
            // This sender runs as the service itself. It refuses if the thread is impersonating,
            // then runs the final check immediately before SendSAS.
            using (var impersonated = WindowsIdentity.GetCurrent(true)) { if (impersonated is not null) throw new UnauthorizedAccessException(); finalCheck(); SendSAS(false); }
        }, (target, finalCheck) =>
        {
            // This sender takes the logged-on user token of the target session and rejects it
            // unless the token's own session id equals the target.
            if (!WTSQueryUserToken((uint)target, out var token)) throw new Win32Exception();
            using (token)
            {
                if (TokenSession(token) != target) throw new UnauthorizedAccessException();
                // Inside impersonation it confirms an impersonation token is actually in effect.
                // It then passes that token's session id to the final check before calling
                // SendSAS.
                WindowsIdentity.RunImpersonated(token, () =>
                {
                    using var impersonated = WindowsIdentity.GetCurrent(true);
                    if (impersonated is null) throw new UnauthorizedAccessException();
                    finalCheck(TokenSession(impersonated.AccessToken)); SendSAS(false);
                });
            }
        }, desktop));
    }
    /// <summary>
    /// Reads a token's session id. It rejects a reply that is not exactly one int, and any id of
    /// zero or below, so session 0 is never returned.
    /// </summary>
    private static int TokenSession(SafeAccessTokenHandle token)
    {
        if (!GetTokenInformation(token, TokenSessionId, out var value, sizeof(int), out var needed)) throw new Win32Exception();
        if (needed != sizeof(int) || value <= 0) throw new UnauthorizedAccessException();
        return value;
    }
    /// <summary>
    /// The layouts below are sequential so marshaling matches the native Windows structures field
    /// for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Luid { public uint Low; public int High; }
    /// <summary>
    /// Holds exactly one privilege entry inline, which is why Count is always set to 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Privilege { public uint Count; public Luid Id; public uint Attributes; }
    /// <summary>
    /// Size must be set to the marshaled size before use; Desktop is the only string Start fills
    /// in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size; public string? Reserved; public string Desktop; public string? Title; public uint X, Y, XSize, YSize, XChars, YChars, Fill, Flags;
        public ushort Show, ReservedSize; public IntPtr ReservedData, Input, Output, Error;
    }
    /// <summary>
    /// Pointer-sized fields use nuint so the struct's size is correct for both 32-bit and 64-bit
    /// processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicLimits
    {
        public long ProcessTime, JobTime; public uint Flags; public nuint Minimum, Maximum; public uint Active; public nuint Affinity; public uint Priority, Scheduling;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
    /// <summary>
    /// Start passes this whole struct, with its size taken from Marshal.SizeOf, although it sets
    /// only Basic.Flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimits
    {
        public BasicLimits Basic; public IoCounters Io; public nuint ProcessMemory, JobMemory, PeakProcess, PeakJob;
    }
    /// <summary>
    /// Receives the helper's process and thread handles, both of which Start must close itself.
    /// </summary>
    private struct ProcessInfo { public IntPtr Process, Thread; public int ProcessId, ThreadId; }
}
