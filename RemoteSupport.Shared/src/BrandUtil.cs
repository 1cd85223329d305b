namespace RemoteSupport.Shared;

/// Small conversions of a branding's server address.
public static class BrandUtil
{
    /// The WebSocket base for a server address: the server's origin (DownloadIdentity.HttpOrigin)
    /// with http as ws and https as wss.
    public static string WsBase(string serverUrl)
    {
        var origin = DownloadIdentity.HttpOrigin(serverUrl);
        if (origin.Length == 0) throw new UriFormatException("Not a server address: " + serverUrl);
        return (origin.StartsWith("http://", StringComparison.Ordinal) ? "ws" : "wss") + origin.Substring(origin.IndexOf("://", StringComparison.Ordinal));
    }
}
