using System.Text.Json;

namespace RemoteSupport.Shared;

/// Branding the server pushed while connected, kept in <base>\branding\live (which Branding.Load
/// reads first): brand.json, the logo, and a file named hash with the server's hash of it.
public static class BrandRefresh
{
    public static string LiveDir(string baseDir) => Path.Combine(baseDir, "branding", "live");

    /// Keeps the pushed branding in place of what was live; false, with why, when it could not.
    /// It is written beside the live folder first and then put in its place, so that a reader never
    /// sees half of it.
    public static bool Save(string baseDir, BrandingMsg m, out string why)
    {
        why = "";
        if (m.Hash.Length == 0)
        {
            why = "the branding came without its hash";
            return false;
        }

        string live = LiveDir(baseDir);
        string fresh = live + ".new";
        try
        {
            if (Directory.Exists(fresh)) Directory.Delete(fresh, true);
            Directory.CreateDirectory(fresh);
            File.WriteAllText(Path.Combine(fresh, "brand.json"), JsonSerializer.Serialize(m.Look, Json.Options));
            if (m.LogoData is { Length: > 0 } && m.Look.Logo.Length > 0)
            {
                File.WriteAllBytes(Path.Combine(fresh, Path.GetFileName(m.Look.Logo)), m.LogoData);
            }

            File.WriteAllText(Path.Combine(fresh, "hash"), m.Hash);
            if (Directory.Exists(live)) Directory.Delete(live, true);
            Directory.Move(fresh, live);
            return true;
        }
        catch (Exception e)
        {
            why = e.Message;
            return false;
        }
    }

    /// The hash of the branding kept in the live folder; "" when none is.
    public static string HashOn(string baseDir)
    {
        try
        {
            string hash = Path.Combine(LiveDir(baseDir), "hash");
            return File.Exists(hash) ? File.ReadAllText(hash).Trim() : "";
        }
        catch
        {
            return "";
        }
    }

    /// Reads the program's own branding again (the live folder first) into <paramref name="brand"/>,
    /// so that what holds it sees the new one without a restart.
    public static void Reapply(Branding brand)
    {
        Branding now = Branding.Load();
        foreach (var property in typeof(Branding).GetProperties())
        {
            if (property.CanWrite) property.SetValue(brand, property.GetValue(now));
        }
    }
}
