using System.Text;
using System.Text.Json;

namespace RemoteSupport.Shared;

/// Taking the client off this computer: the command that does it, and telling the server.
public static class ClientUninstall
{
    /// The installed client's removal command: its exe (null when it is not in the folder) and
    /// "--remove --wait PID", so that it waits for the asking process to exit.
    public static (string? exe, string args) Command(string installDir, int waitForPid)
    {
        string exe = Path.Combine(installDir, "RemoteSupport.Client.exe");
        return (File.Exists(exe) ? exe : null, "--remove --wait " + waitForPid);
    }

    /// Tells the server this device is being uninstalled; throws when the server did not take it.
    /// Its caller may block the window thread on it (UninstallFromWindows), so it does not go back there.
    public static async Task TellServerAsync(string serverUrl, string tenantKey, DeviceIdentity who, TimeSpan timeout)
    {
        using HttpClient http = new() { Timeout = timeout };
        string body = JsonSerializer.Serialize(new { tenantKey, deviceId = who.DeviceId }, Json.Options);
        using HttpResponseMessage answer = await http.PostAsync(
            DownloadIdentity.HttpOrigin(serverUrl) + "/api/device/uninstalling",
            new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
        answer.EnsureSuccessStatusCode();
    }
}
