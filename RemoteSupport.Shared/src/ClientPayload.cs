using System.Reflection;

namespace RemoteSupport.Shared;

/// The files a client exe carries: the Host and Agent programs and the setup scripts, embedded by
/// the build as resources named "payload/<relative path>", and the default server the build was
/// given (-p:DefaultServer=…).
public static class ClientPayload
{
    private const string Prefix = "payload/";
    private static Assembly Carrier => Assembly.GetEntryAssembly() ?? typeof(ClientPayload).Assembly;

    private static IEnumerable<string> Names => Carrier.GetManifestResourceNames().Where(n => n.StartsWith(Prefix, StringComparison.Ordinal));

    public static bool Present => Names.Any();

    public static void ExtractTo(string dir) => ExtractWhere(dir, _ => true);

    public static void ExtractTo(string dir, string[] only) =>
        ExtractWhere(dir, rel => only.Contains(rel, StringComparer.OrdinalIgnoreCase));

    /// Writes each carried file whose relative path (backslash-separated) is wanted, under dir.
    public static void ExtractWhere(string dir, Func<string, bool> wantRelPath)
    {
        foreach (var name in Names)
        {
            var rel = name.Substring(Prefix.Length).Replace('/', '\\');
            if (!wantRelPath(rel)) continue;
            var to = Path.Combine(new[] { dir }.Concat(rel.Split('\\')).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            using var from = Carrier.GetManifestResourceStream(name)!;
            using var file = File.Create(to);
            from.CopyTo(file);
        }
    }

    /// The server this build was made for, "" when none.
    public static string DefaultServer() =>
        Carrier.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "DefaultServer")?.Value ?? "";
}
