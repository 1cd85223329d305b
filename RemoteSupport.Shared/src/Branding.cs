using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteSupport.Shared;

/// Whose support this is: the IT company's names, server and look, read from brand.json in a
/// copy's branding folder (branding\live, written by a refresh, comes first).
public sealed class Branding
{
    public string CompanyName { get; set; } = "Remote Support";
    public string ProductName { get; set; } = "Remote Support";
    public string ServerUrl { get; set; } = "";
    public string TenantKey { get; set; } = "";
    /// File name of the logo beside brand.json; "" for none.
    public string Logo { get; set; } = "";
    public string WelcomeText { get; set; } = "";
    public string SupportPhone { get; set; } = "";
    public bool Free { get; set; }
    public bool Basic { get; set; }
    public bool RequireConsent { get; set; }
    public bool UnattendedRequireConsent { get; set; }

    /// The folder that holds the branding folder: the program's own, or a downloaded company's.
    [JsonIgnore] public string BaseDirectory { get; private set; } = AppContext.BaseDirectory;
    /// The folder brand.json was read from.
    [JsonIgnore] public string Folder { get; private set; } = "";
    /// The hash the server gave the branding in use, "" when it came with the program.
    [JsonIgnore] public string LiveHash { get; private set; } = "";
    [JsonIgnore] public string LogoPath => Logo.Length == 0 ? "" : Path.Combine(Folder, Path.GetFileName(Logo));
    [JsonIgnore] public bool HasLogo => LogoPath.Length > 0 && File.Exists(LogoPath);

    /// The program's own branding; the defaults when it has none.
    public static Branding Load() =>
        Read(Path.Combine(AppContext.BaseDirectory, "branding", "live"), AppContext.BaseDirectory)
        ?? LoadFrom(AppContext.BaseDirectory)
        ?? new Branding();

    /// <dir>\branding\brand.json, or null when there is none.
    public static Branding? LoadFrom(string dir) => Read(Path.Combine(dir, "branding"), dir);

    private static Branding? Read(string folder, string baseDir)
    {
        var file = Path.Combine(folder, "brand.json");
        if (!File.Exists(file)) return null;
        try
        {
            var b = JsonSerializer.Deserialize<Branding>(File.ReadAllText(file), Json.Options);
            if (b is null) return null;
            b.Folder = folder;
            b.BaseDirectory = baseDir;
            var hash = Path.Combine(folder, "hash");
            b.LiveHash = File.Exists(hash) ? File.ReadAllText(hash).Trim() : "";
            return b;
        }
        catch { return null; }
    }
}
