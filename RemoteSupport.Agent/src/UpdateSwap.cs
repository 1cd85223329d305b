using System.Text.Json;
using RemoteSupport.Shared;

namespace RemoteSupport.Agent;

/// <summary>
/// An update waiting to be applied: the version and the folder it was unpacked to, kept in
/// <c>&lt;install&gt;\update\swap.json</c> from unpacking until the apply step has its result.
/// </summary>
internal sealed class UpdateSwap
{
    public string Version { get; set; } = "";
    public string Unpacked { get; set; } = "";

    public static string UpdateDir(string installDir) => Path.Combine(installDir, "update");

    private static string FileIn(string installDir) => Path.Combine(UpdateDir(installDir), "swap.json");

    /// <summary>The pending swap, or null when there is none.</summary>
    public static UpdateSwap? Load(string installDir)
    {
        try { return JsonSerializer.Deserialize<UpdateSwap>(File.ReadAllText(FileIn(installDir)), Json.Options); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public void Save(string installDir)
    {
        Directory.CreateDirectory(UpdateDir(installDir));
        File.WriteAllText(FileIn(installDir), JsonSerializer.Serialize(this, Json.Options));
    }

    public static void Clear(string installDir) => File.Delete(FileIn(installDir));

    /// <summary>What an apply that is over left: the backup, its phase and healthy markers.</summary>
    public static void ClearLeftovers(string installDir)
    {
        string dir = UpdateDir(installDir);
        if (!Directory.Exists(dir)) return;
        try
        {
            if (Directory.Exists(Path.Combine(dir, "backup"))) Directory.Delete(Path.Combine(dir, "backup"), true);
            File.Delete(Path.Combine(dir, "phase"));
            foreach (string marker in Directory.GetFiles(dir, "healthy-*")) File.Delete(marker);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
