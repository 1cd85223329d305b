using System.Security.Principal;
using System.Text.Json;

namespace RemoteSupport.Shared;

/// Which device this is to the server: an id made once and kept in device.json. The user's copy
/// keeps it in %LOCALAPPDATA%\RemoteSupport, the agent service (LocalSystem) in %ProgramData%\RemoteSupport.
public sealed class DeviceIdentity
{
    public string DeviceId { get; set; } = "";

    /// This user's folder for the program's own files.
    public static string UserDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteSupport");

    private static string Dir => RunsAsSystem()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteSupport")
        : UserDir;

    public static DeviceIdentity LoadOrCreate()
    {
        var file = Path.Combine(Dir, "device.json");
        try
        {
            if (File.Exists(file)
                && JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(file), Json.Options) is { DeviceId.Length: > 0 } known)
                return known;
        }
        catch (JsonException) { }

        var made = new DeviceIdentity { DeviceId = Guid.NewGuid().ToString("N") };
        Directory.CreateDirectory(Dir);
        File.WriteAllText(file, JsonSerializer.Serialize(made, Json.Options));
        return made;
    }

    private static bool RunsAsSystem()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
        using var me = WindowsIdentity.GetCurrent();
        return me.IsSystem;
    }
}
