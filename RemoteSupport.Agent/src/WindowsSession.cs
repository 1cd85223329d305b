/*
 * Reads Windows Terminal Services session state and prepares a thread to use the Winlogon desktop.
 * Read queries one session's connect state, an info class 5 string and extended info 25, and
 * returns a SessionSnapshot along with SessionQueryDetails that carry any error codes. ReadAll and
 * Select enumerate sessions and build snapshots through Read; ReadAll fails as a whole if any read
 * fails, while Select drops unreadable sessions and lets SessionPolicy choose. CanUseSignInDesktop
 * and AttachSignInDesktop pass window station and desktop names and input state to
 * SignInDesktopPolicy. WindowsSessionState repeats a smaller query to report whether a session is
 * active and unlocked.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace RemoteSupport.Agent;
internal static class WindowsSessions
{
    private const int WtsConnectState = 8;
    private const int WtsActive = 0;
    private const int WtsListen = 6;
    private const int ErrorInvalidData = 13;
    private const uint DesktopAccess = 0x1A1;
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int info, out IntPtr data, out int bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr data);
    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenDesktopW(string name, uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] private static extern IntPtr GetProcessWindowStation();
    [DllImport("user32.dll", SetLastError = true, ExactSpelling = true)] private static extern bool GetUserObjectInformationW(IntPtr handle, int index, out int value, uint size, out uint needed);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool CloseDesktop(IntPtr handle);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(IntPtr desktop);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern IntPtr GetThreadDesktop(uint thread);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetUserObjectInformation(IntPtr handle, int index, System.Text.StringBuilder value, uint size, out uint needed);
    /// <summary>
    /// Convenience overload that discards the query details.
    /// </summary>
    internal static SessionSnapshot? Read(int id) { return Read(id, out _); }
    /// <summary>
    /// Returns null for ids of zero or below, which are never queried, and for any failed state or
    /// string query. A failed extended-info query does not fail the read; lock state stays null and
    /// the error is recorded.
    /// </summary>
    internal static SessionSnapshot? Read(int id, out SessionQueryDetails details)
    {
        details = new(null, null, null, null, null, null, null);
        if (id <= 0) return null;
        if (!WTSQuerySessionInformation(IntPtr.Zero, id, WtsConnectState, out var state, out var bytes)) { details = details with { StateError = Marshal.GetLastWin32Error() }; return null; }
        int value;
        // Requires at least 4 bytes before reading the state. The finally block frees the buffer
        // even on the early return.
        try { if (bytes < 4 || state == IntPtr.Zero) { details = details with { StateError = ErrorInvalidData }; return null; } value = Marshal.ReadInt32(state); } finally { WTSFreeMemory(state); }
        if (!WTSQuerySessionInformation(IntPtr.Zero, id, 5, out var user, out _)) { details = details with { UserError = Marshal.GetLastWin32Error() }; return null; }
        bool authenticated;
        // A session counts as authenticated only when the class 5 string is non-empty.
        try { authenticated = !string.IsNullOrEmpty(Marshal.PtrToStringUni(user)); } finally { WTSFreeMemory(user); }
        bool? lockState = null;
        // Class 25 is the value that WindowsSessionState names WtsSessionInfoEx.
        if (WTSQuerySessionInformation(IntPtr.Zero, id, 25, out var infoPointer, out var infoBytes))
        {
            try
            {
                details = details with { InfoBytes = infoBytes };
                // Accepts the buffer only if it has at least 20 bytes, level 1 at offset 0 and
                // this session's id at offset 8. State is read at offset 12 and flags at offset
                // 16.
                if (infoPointer != IntPtr.Zero && infoBytes >= 20 && Marshal.ReadInt32(infoPointer) == 1 && Marshal.ReadInt32(infoPointer, 8) == id)
                {
                    var flags = Marshal.ReadInt32(infoPointer, 16);
                    details = details with { InfoState = Marshal.ReadInt32(infoPointer, 12), InfoFlags = flags };
                    // Flags 0 gives a locked state of true and flags 1 gives false, matching
                    // WtsSessionUnlocked = 1 below; any other value leaves the state unknown.
                    lockState = flags == 0 ? true : flags == 1 ? false : null;
                }
                else details = details with { InfoError = ErrorInvalidData };
            }
            finally { WTSFreeMemory(infoPointer); }
        }
        else details = details with { InfoError = Marshal.GetLastWin32Error() };
        var console = WTSGetActiveConsoleSessionId();
        details = details with { ConsoleSession = console };
        // The console id is a uint cast to int. A value that does not fit, such as uint.MaxValue
        // casting to -1, can never equal a positive id, so such a session is not treated as the
        // console.
        return new(id, value, (int)console == id, authenticated, lockState);
    }

    /// <summary>
    /// Mirrors one enumerated session entry; its marshaled size serves as the stride through the
    /// returned array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WtsSession
    {
        public int Id; public IntPtr Name; public int State;
    }

    /// <summary>
    /// All-or-nothing: returns null when enumeration fails, when the count is outside 0 to 128 or
    /// the pointer is missing, or when any single Read fails. A count of 0 yields an empty list.
    /// </summary>
    internal static IReadOnlyList<SessionSnapshot>? ReadAll()
    {
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var pointer, out var count)) return null;
        try
        {
            if (count < 0 || count > 128 || (count > 0 && pointer == IntPtr.Zero)) return null;
            var results = new List<SessionSnapshot>();
            var size = Marshal.SizeOf<WtsSession>();
            for (var i = 0; i < count; i++)
            {
                var session = Marshal.PtrToStructure<WtsSession>(IntPtr.Add(pointer, i * size));
                // Skips ids of zero or below and sessions in the listen state.
                if (session.Id <= 0 || session.State == WtsListen) continue;
                var snapshot = Read(session.Id);
                if (snapshot is null) return null;
                results.Add(snapshot);
            }
            return results;
        }
        finally { WTSFreeMemory(pointer); }
    }
    /// <summary>
    /// Keeps only sessions in state 0 or 1 that Read can snapshot, quietly dropping failures, then
    /// lets SessionPolicy.Select pick using the preferred id. It returns null only here when
    /// enumeration itself fails.
    /// </summary>
    internal static SessionSnapshot? Select(int preferred)
    {
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var pointer, out var count)) return null;
        try
        {
            var sessions = new List<SessionSnapshot>();
            var size = Marshal.SizeOf<WtsSession>();
            for (var i = 0; i < count; i++)
            {
                var session = Marshal.PtrToStructure<WtsSession>(IntPtr.Add(pointer, i * size));
                if (session.Id <= 0 || session.State is not (WtsActive or 1)) continue;
                var snapshot = Read(session.Id);
                if (snapshot is not null) sessions.Add(snapshot);
            }
            return SessionPolicy.Select(sessions, preferred);
        }
        finally { WTSFreeMemory(pointer); }
    }
    /// <summary>
    /// Reads the object name through info index 2 into a 256-character buffer; the size argument
    /// 512 is in bytes, which is 256 UTF-16 characters. Returns null for a zero handle or a failed
    /// call.
    /// </summary>
    private static string? ObjectName(IntPtr handle)
    {
        if (handle == IntPtr.Zero) return null;
        var builder = new System.Text.StringBuilder(256);
        return GetUserObjectInformation(handle, 2, builder, 512, out _) ? builder.ToString() : null;
    }
    /// <summary>
    /// Three-state answer: true or false only when the call returns exactly one int holding 0 or 1,
    /// and null otherwise.
    /// </summary>
    private static bool? ReceivingInput(IntPtr desktop)
    {
        if (desktop == IntPtr.Zero || !GetUserObjectInformationW(desktop, 6, out var value, sizeof(int), out var needed) || needed != sizeof(int) || value is < 0 or > 1) return null;
        return value == 1;
    }
    /// <summary>
    /// Evaluates the current thread's desktop and the process window station without switching
    /// anything. The final decision is left to SignInDesktopPolicy.
    /// </summary>
    internal static bool CanUseSignInDesktop(int session)
    {
        using var current = Process.GetCurrentProcess();
        var desktop = GetThreadDesktop(GetCurrentThreadId());
        return SignInDesktopPolicy.Allows(session, current.SessionId, Read(session)?.SignIn == true, ObjectName(GetProcessWindowStation()), ObjectName(desktop), ReceivingInput(desktop));
    }
    /// <summary>
    /// Switches the calling thread to the Winlogon desktop and returns its handle, which the caller
    /// then owns and must release with CloseDesktop. Each failed check throws with its own reason
    /// code.
    /// </summary>
    internal static IntPtr AttachSignInDesktop(int session)
    {
        using var current = Process.GetCurrentProcess();
        // The process must already run in the target session, and that session must read as
        // sign-in.
        if (current.SessionId != session || Read(session)?.SignIn != true) throw new SignInDesktopCheckException("session_not_sign_in");
        if (!string.Equals(ObjectName(GetProcessWindowStation()), "WinSta0", StringComparison.OrdinalIgnoreCase)) throw new SignInDesktopCheckException("window_station_mismatch");
        var desktop = OpenDesktopW("Winlogon", 0, false, DesktopAccess);
        if (desktop == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var check = SignInFailure.ClassifyDesktop(ObjectName(desktop));
            if (check is not null) throw new SignInDesktopCheckException(check);
            var input = ReceivingInput(desktop);
            // Distinguishes an unreadable input state from a desktop that is readable but not
            // receiving input.
            if (input != true) throw new SignInDesktopCheckException(input is null ? "desktop_input_unavailable" : "winlogon_not_input");
            // Re-reads the session, names and input after opening, so a change since the earlier
            // checks fails as desktop_changed before the thread switches.
            if (!SignInDesktopPolicy.Allows(session, current.SessionId, Read(session)?.SignIn == true, ObjectName(GetProcessWindowStation()), ObjectName(desktop), ReceivingInput(desktop))) throw new SignInDesktopCheckException("desktop_changed");
            // A last error of 0 is replaced with 5 so the exception never carries a success code.
            if (!SetThreadDesktop(desktop)) { var code = Marshal.GetLastWin32Error(); throw new Win32Exception(code == 0 ? 5 : code); }
            return desktop;
        }
        catch { CloseDesktop(desktop); throw; }
    }
}
/// <summary>
/// Reports session state as plain booleans, where any failure means false. Unlike Read, it records
/// no error codes.
/// </summary>
internal static class WindowsSessionState
{
    private const int WtsConnectState = 8;
    private const int WtsActive = 0;
    private const int WtsSessionInfoEx = 25;
    private const int WtsSessionUnlocked = 1;
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int info, out IntPtr buffer, out int bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr buffer);
    /// <summary>
    /// True only for a positive, active session whose extended info passes the same level and id
    /// checks as Read, with state 0 at offset 12 and the unlocked flag at offset 16.
    /// </summary>
    internal static bool Unlocked(int session)
    {
        if (session <= 0 || !Active(session) || !WTSQuerySessionInformation(IntPtr.Zero, session, WtsSessionInfoEx, out var buffer, out var bytes)) return false;
        try
        {
            return buffer != IntPtr.Zero && bytes >= 20 && Marshal.ReadInt32(buffer) == 1
                && Marshal.ReadInt32(buffer, 8) == session && Marshal.ReadInt32(buffer, 12) == 0 && Marshal.ReadInt32(buffer, 16) == WtsSessionUnlocked;
        }
        finally { WTSFreeMemory(buffer); }
    }

    /// <summary>
    /// True only when the connect-state query succeeds with at least 4 bytes and the value equals
    /// WtsActive. It does not reject session ids of zero or below.
    /// </summary>
    internal static bool Active(int session)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, WtsConnectState, out var buffer, out var bytes)) return false;
        try { return bytes >= 4 && Marshal.ReadInt32(buffer) == WtsActive; }
        finally { WTSFreeMemory(buffer); }
    }
}
