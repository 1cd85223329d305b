/*
 * Sends only with control and permission, and allows at most one send within 3000 of the last.
 */
namespace RemoteSupport.Agent;

internal sealed class SasRequests
{
    private long? _lastSent;

    internal string Send(long now, bool control, Func<bool> allowed, Action send)
    {
        if (!control || !allowed()) throw new UnauthorizedAccessException();
        if (_lastSent is { } sent && now - sent < 3000) return "cooldown";
        _lastSent = now;
        send();
        return "sent";
    }
}
