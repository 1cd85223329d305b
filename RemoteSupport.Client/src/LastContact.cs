using System.Text.Json;
using RemoteSupport.Shared;

namespace RemoteSupport.Client;

/// <summary>Remembers the last contact name a customer typed into "Start a session", so the box is
/// pre-filled next time instead of always blank.</summary>
public static class LastContact
{
    /// <summary>Overridable so a test can point this at its own folder; the real one belongs to the product.</summary>
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteSupport", "contact.json");

    /// <summary>The last contact name, or <paramref name="fallback"/> when there is none; never throws.</summary>
    public static string Load(string fallback)
    {
        try
        {
            if (!File.Exists(FilePath)) return fallback;
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));
            var name = saved?.Name?.Trim();
            return string.IsNullOrEmpty(name) ? fallback : name;
        }
        catch { return fallback; }
    }

    /// <summary>The e-mail for this SPECIFIC contact: the saved one when the saved name matches, else
    /// <paramref name="installed"/>'s email only when it names the same person, else empty. Pre-filling
    /// an address under a DIFFERENT name would invite putting your own address on someone else's
    /// session.</summary>
    public static string EmailFor(string name, GivenPerson? installed)
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));
                if (saved is not null
                    && string.Equals(saved.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(saved.Email))
                    return saved.Email.Trim();
            }
        }
        catch { }
        return installed is not null
               && string.Equals(installed.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)
            ? installed.Email : "";
    }

    /// <summary>Best effort: the prefill is a convenience, and never prevents the session from starting.</summary>
    public static void Remember(string name, string email = "")
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(
                new Saved { Name = name, Email = (email ?? "").Trim() }));
        }
        catch { }
    }

    private sealed class Saved { public string? Name { get; set; } public string? Email { get; set; } }
}
