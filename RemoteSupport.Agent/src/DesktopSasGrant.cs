/*
 * Accepts a desktop secure-attention request only under a strictly rising request number and a
 * short expiry, then hands it to the request sender.
 */
namespace RemoteSupport.Agent;

internal sealed class DesktopSasGrant
{
    private int _lastRequest;
    private readonly SasRequests _requests = new();

    public DesktopSasGrant(string sessionId, int windowsSession)
    {
        SessionId = sessionId;
        WindowsSession = windowsSession;
    }

    internal string SessionId { get; }
    internal int WindowsSession { get; }

    internal string Send(
        int request,
        double expires,
        double now,
        long tick,
        Func<bool> allowed,
        Action send)
    {
        // Expiry is in seconds and must fall in (now, now+6]. With now 100, 106 passes and 106.1
        // fails. A repeated or older request number is rejected.
        if (request <= _lastRequest ||
            !double.IsFinite(expires) ||
            expires <= now ||
            expires > now + 6 ||
            !allowed()) throw new UnauthorizedAccessException();
        _lastRequest = request;
        // The deferred check re-reads the wall clock and asks allowed again.
        return _requests.Send(
            tick,
            true,
            () => expires > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 && allowed(),
            send);
    }
}
