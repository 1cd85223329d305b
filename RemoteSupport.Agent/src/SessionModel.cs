/*
 * The Windows session model the desktop-session and sign-in classes share: a snapshot of one WTS
 * session (WindowsSessions.Read), the sign-in destination a SignInDestination observes, and the
 * rules that pick a session, allow the sign-in desktop and read a logon out of WTSINFOEX.
 */
namespace RemoteSupport.Agent;

/// One WTS session: its id, WTS_CONNECTSTATE_CLASS, whether it is the physical console, whether a
/// user is signed in, and the lock state from WTSINFOEX (null where Windows did not say).
internal sealed record SessionSnapshot(int Id, int State, bool Console, bool HasUser, bool? Locked)
{
    /// WTSActive: a desktop is attached to the session.
    internal bool Connected => State == SessionState.Active;

    /// The session shows the Windows sign-in screen: a signed-in user's locked desktop, or a live
    /// session nobody has signed in to yet.
    internal bool SignIn => Id > 0 && (HasUser
        ? State == SessionState.Locked && Locked == true
        : State is SessionState.Active or SessionState.ConnectedNoUser);
}

/// WTS_CONNECTSTATE_CLASS values the rules read.
internal static class SessionState
{
    internal const int Active = 0;
    internal const int ConnectedNoUser = 1;
    /// A locked desktop stays WTSActive; the lock itself is in WTSINFOEX's SessionFlags.
    internal const int Locked = Active;
}

internal sealed record DestinationObservation(bool MayWait, SessionSnapshot? Target, DestinationReason Reason);

internal static class SessionPolicy
{
    /// The session to serve: the preferred one while it has a user, else the one signed-in
    /// session that is active (the console first); none when the choice is not clear.
    internal static SessionSnapshot? Select(IReadOnlyList<SessionSnapshot> sessions, int preferred)
    {
        var chosen = sessions.FirstOrDefault(s => s.Id == preferred && s.Id > 0 && s.HasUser);
        if (chosen is not null) return chosen;
        var active = sessions.Where(s => s.Id > 0 && s.Connected && s.HasUser).ToArray();
        var console = active.Where(s => s.Console).ToArray();
        if (console.Length == 1) return console[0];
        return active.Length == 1 ? active[0] : null;
    }
}

internal static class SignInDesktopPolicy
{
    /// The sign-in helper may work only inside its own session, while that session shows the
    /// sign-in screen, on WinSta0\Winlogon while that desktop receives input.
    internal static bool Allows(int session, int currentSession, bool signIn, string? windowStation, string? desktop, bool? receivingInput) =>
        session > 0 && session == currentSession && signIn &&
        string.Equals(windowStation, "WinSta0", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(desktop, "Winlogon", StringComparison.OrdinalIgnoreCase) &&
        receivingInput == true;
}

internal static class UacPolicy
{
    // WTSINFOEXW: Level (DWORD), then at 8 WTSINFOEX_LEVEL1_W: SessionId, SessionState, SessionFlags,
    // WinStationName[33], UserName[21], DomainName[18] (WCHARs), then LogonTime at 168.
    private const int SessionIdOffset = 8, StateOffset = 12, FlagsOffset = 16, UserNameOffset = 86, LogonTimeOffset = 168;
    private const int WtsSessionStateUnlock = 1;

    /// The logon time (FILETIME) of the user signed in to the session, as its identity; 0 when the
    /// record is not this session's or nobody is signed in, and, unless only the identity is asked
    /// for, when the session is not active and unlocked.
    internal static long Logon(byte[] wtsInfoEx, int session, bool identityOnly)
    {
        if (wtsInfoEx.Length < LogonTimeOffset + 8 || session <= 0 || BitConverter.ToInt32(wtsInfoEx, 0) != 1 ||
            BitConverter.ToInt32(wtsInfoEx, SessionIdOffset) != session) return 0;
        if (BitConverter.ToChar(wtsInfoEx, UserNameOffset) == '\0') return 0;
        if (!identityOnly && (BitConverter.ToInt32(wtsInfoEx, StateOffset) != SessionState.Active ||
            BitConverter.ToInt32(wtsInfoEx, FlagsOffset) != WtsSessionStateUnlock)) return 0;
        var logon = BitConverter.ToInt64(wtsInfoEx, LogonTimeOffset);
        return logon > 0 ? logon : 0;
    }

    /// The input desktops support may work on: the user's own and the secure desktop of UAC prompts.
    internal static bool Desktop(string name) => name is "Default" or "Winlogon";
}
