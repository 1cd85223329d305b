using System.Text.RegularExpressions;

namespace RemoteSupport.Shared;

/// Where a downloaded copy came from: the company's code (its slug) and the server that gave it out.
/// The server's download link is {origin}/download/{slug}/RemoteSupport_{slug}.exe, so both the
/// browser's zone identifier and the file name carry the slug.
public static class DownloadIdentity
{
    /// The text Windows keeps beside a downloaded file (the exe's Zone.Identifier stream), or null.
    public static string? ReadZoneIdentifier(string exePath)
    {
        try
        {
            var stream = exePath + ":Zone.Identifier";
            return File.Exists(stream) ? File.ReadAllText(stream) : null;
        }
        catch { return null; }
    }

    /// The server and slug of a /download/{slug}/… address in HostUrl, else in ReferrerUrl.
    public static (string? server, string? slug) FromZoneIdentifier(string? zone)
    {
        if (zone is null) return (null, null);
        foreach (var key in new[] { "HostUrl", "ReferrerUrl" })
        {
            var m = Regex.Match(zone, "^" + key + @"=(\S+)", RegexOptions.Multiline);
            if (!m.Success || !Uri.TryCreate(m.Groups[1].Value, UriKind.Absolute, out var uri)) continue;
            var path = Regex.Match(uri.AbsolutePath, @"^/download/([^/]+)(/|$)");
            if (path.Success && IsSlug(path.Groups[1].Value)) return (HttpOrigin(uri.ToString()), path.Groups[1].Value);
        }
        return (null, null);
    }

    /// "RemoteSupport_northwind-help (2).exe" → "northwind-help"; null when the name carries no slug.
    public static string? SlugFromFileName(string path)
    {
        var name = Regex.Replace(Path.GetFileNameWithoutExtension(path), @"\s*\(\d+\)$", "");
        int at = name.LastIndexOf('_');
        if (at < 0) return null;
        var slug = name.Substring(at + 1).ToLowerInvariant();
        return IsSlug(slug) ? slug : null;
    }

    /// scheme://host[:port] of an address given with or without a path; ws and wss become http and
    /// https, and an address with no scheme is taken as https. "" when it is no address.
    public static string HttpOrigin(string server)
    {
        var s = (server ?? "").Trim();
        if (s.Length == 0) return "";
        if (!s.Contains("://")) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)) return "";
        var scheme = uri.Scheme switch { "ws" => "http", "wss" => "https", var other => other };
        return scheme + "://" + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port);
    }

    /// A company code: lower-case letters, digits and inner hyphens, such as "northwind-help".
    public static bool IsSlug(string text) => Regex.IsMatch(text ?? "", @"^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?$");
}
