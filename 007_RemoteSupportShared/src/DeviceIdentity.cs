using System.Text.Json;

namespace RemoteSupport.Shared;

/// Which device this is to the server: an id made once and kept in device.json. The user's copy
/// keeps it in %LOCALAPPDATA%\RemoteSupport, the agent service in %ProgramData%\RemoteSupport.
public sealed class DeviceIdentity
{
    public string DeviceId { get; set; } = "";

    /// This user's folder for the program's own files.
    public static string UserDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteSupport");

    /// The agent service's id (<paramref name="machine"/>) is the computer's, however the agent was started.
    public static DeviceIdentity LoadOrCreate(bool machine = false)
    {
        var dir = machine
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteSupport")
            : UserDir;
        var file = Path.Combine(dir, "device.json");
        try
        {
            if (File.Exists(file)
                && JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(file), Json.Options) is { DeviceId.Length: > 0 } known)
                return known;
        }
        catch (JsonException) { }

        var made = new DeviceIdentity { DeviceId = Guid.NewGuid().ToString("N") };
        Directory.CreateDirectory(dir);
        File.WriteAllText(file, JsonSerializer.Serialize(made, Json.Options));
        return made;
    }
}
