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

    /// Where the agent service keeps the computer's id, however the agent was started.
    public static string MachineFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteSupport", "device.json");

    /// The agent service's id (<paramref name="machine"/>) is the one in <see cref="MachineFile"/>.
    public static DeviceIdentity LoadOrCreate(bool machine = false)
    {
        var file = machine ? MachineFile : Path.Combine(UserDir, "device.json");
        try
        {
            if (File.Exists(file)
                && JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(file), Json.Options) is { DeviceId.Length: > 0 } known)
                return known;
        }
        catch (JsonException) { }

        var made = new DeviceIdentity { DeviceId = Guid.NewGuid().ToString("N") };
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(made, Json.Options));
        return made;
    }
}
