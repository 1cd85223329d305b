namespace RemoteSupport.Shared;

/// Support runs only over a secure connection: HTTPS, or HTTP to this computer itself.
public static class SecureTransport
{
    /// Why the server at this origin may not be used, or null when it may.
    public static string? Refusal(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
            return "\"" + origin + "\" is not a support server address.";
        if (uri.Scheme == "https" || (uri.Scheme == "http" && uri.IsLoopback)) return null;
        return "The support server " + origin + " does not use a secure (HTTPS) connection, so this app will not use it.";
    }
}
