namespace RemoteSupport.Shared;

/// Small conversions of a branding's server address.
public static class BrandUtil
{
    /// The WebSocket base for a server address: http -> ws, https -> wss, host and port kept, path dropped.
    /// A bare host name is taken as https.
    public static string WsBase(string serverUrl)
    {
        var u = serverUrl.Trim();
        if (!u.Contains("://")) u = "https://" + u;
        var uri = new Uri(u);
        var scheme = uri.Scheme is "http" or "ws" ? "ws" : "wss";
        return scheme + "://" + uri.Authority;
    }
}
