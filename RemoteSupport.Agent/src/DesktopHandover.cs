/*
 * Decides whether a pending desktop handover can be taken. The target Windows session must be the
 * connected, unlocked user session. The handover must be under 30,000 units old. An offer must
 * repeat this handover's session id, mode and Windows session.
 */
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed record DesktopHandover(
    string SessionId,
    int WindowsSession,
    string Mode,
    long Started,
    int? FromWindowsSession = null)
{
    internal static bool Unlocked(int target, SessionSnapshot current)
    {
        // Session 0 and negative ids never count as unlocked.
        return target > 0 &&
            current is { Connected: true, HasUser: true, Locked: false } &&
            current.Id == target;
    }

    internal bool Available(long now, bool allowed, SessionSnapshot current)
    {
        // Example: with Started 1000, any now from 1000 to 30999 passes. A now before Started
        // fails.
        return allowed && now >= Started && now - Started < 30_000 && Unlocked(WindowsSession, current);
    }

    internal bool Matches(JsonElement offer, int companionSession, bool companionReady, long now, bool allowed, SessionSnapshot current)
    {
        // The handover flag must be JSON true. The string "true" does not match.
        return companionReady &&
            companionSession == WindowsSession &&
            Available(now, allowed, current) &&
            offer.TryGetProperty("handover", out var flag) &&
            flag.ValueKind == JsonValueKind.True &&
            offer.GetProperty("sessionId").GetString() == SessionId &&
            offer.GetProperty("mode").GetString() == Mode &&
            offer.GetProperty("accessKind").GetString() == "desktop" &&
            offer.GetProperty("windowsSession").GetInt32() == WindowsSession;
    }
}
