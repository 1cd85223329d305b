using System.Text.Json;
using System.Text.RegularExpressions;

namespace RemoteSupport.Shared;

/// The person a copy was installed for, as typed into the launcher; person.json beside the program.
public sealed class GivenPerson
{
    public string First { get; set; } = "";
    public string Surname { get; set; } = "";
    public string Email { get; set; } = "";

    public string Name => (First + " " + Surname).Trim();

    /// The person saved in a folder, or null when none was given.
    public static GivenPerson? Load(string? installDir)
    {
        if (string.IsNullOrEmpty(installDir)) return null;
        try
        {
            var file = Path.Combine(installDir, "person.json");
            return File.Exists(file) ? JsonSerializer.Deserialize<GivenPerson>(File.ReadAllText(file), Json.Options) : null;
        }
        catch { return null; }
    }

    /// The person this installed copy went in for.
    public static GivenPerson? Installed() => Load(AppContext.BaseDirectory);

    public void Save(string dir)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "person.json"), JsonSerializer.Serialize(this, Json.Options));
    }

    /// What is wrong with the details, "" when they will do.
    public static string Problem(string first, string surname, string email)
    {
        if (string.IsNullOrWhiteSpace(first)) return "Please type the first name of the person who uses this PC.";
        if (string.IsNullOrWhiteSpace(surname)) return "Please type their surname too.";
        if (string.IsNullOrWhiteSpace(email)) return "Please type their email address.";
        if (!LooksLikeEmail(email)) return "That email address does not look right.";
        return "";
    }

    /// The details as typed, tidied; the person given before when nothing changed.
    public static GivenPerson Make(string first, string surname, string email, GivenPerson? before)
    {
        var made = new GivenPerson { First = first.Trim(), Surname = surname.Trim(), Email = CleanEmail(email) };
        return before is not null && Same(before.First, made.First) && Same(before.Surname, made.Surname) && Same(before.Email, made.Email)
            ? before : made;
    }

    private static bool Same(string a, string b) => string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

    /// An address as pasted from a mail program: "mailto:", angle brackets and spaces removed.
    public static string CleanEmail(string email)
    {
        var e = (email ?? "").Trim();
        if (e.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) e = e.Substring(7);
        return Regex.Replace(e.Trim('<', '>'), @"\s+", "");
    }

    public static bool LooksLikeEmail(string email) =>
        Regex.IsMatch(CleanEmail(email), @"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)+$");
}
