using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RemoteSupport.Shared;

namespace RemoteSupport.Agent;

/// <summary>
/// The third-party monthly health check: its scripts come in <c>healthcheck\</c> beside the agent,
/// and an installed one is configured in <c>%ProgramData%\HealthCheck\config.json</c> (Platform.BaseUrl),
/// as the client's setup judges it. The server switches it on and off; the agent takes it off before
/// it is uninstalled. The scripts run in PowerShell and schedule a Task Scheduler task.
/// </summary>
internal sealed class HealthCheckKeeper
{
    public const string TaskName = "Monthly Maintenance and Health Check";

    private readonly ILogger _log;
    private readonly Branding _brand;
    private readonly object _gate = new();

    public HealthCheckKeeper(ILogger log, Branding brand)
    {
        _log = log;
        _brand = brand;
    }

    private string Script(string name) => Path.Combine(_brand.BaseDirectory, "healthcheck", name);

    private static string Config => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HealthCheck", "config.json");

    /// <summary>Switches it as the server wants, off the link's thread, and sends the status it ends in.</summary>
    public void Want(HealthCheckWantMsg want, Action<HealthCheckStatusMsg> send) => Task.Run(() =>
    {
        HealthCheckStatusMsg status;
        lock (_gate)
        {
            if (!want.On) status = Remove();
            else
            {
                string note = Run("Install-HealthCheck.ps1", $" -BaseUrl \"{want.BaseUrl.Replace("\"", "")}\"");
                status = new HealthCheckStatusMsg { Installed = Installed(), Note = note.Length > 0 ? note : "installed" };
            }
        }
        _log.LogInformation("Health check: {State} ({Note})", status.Installed ? "installed" : "not installed", status.Note);
        send(status);
    });

    /// <summary>Takes it off before the agent is uninstalled; Installed when it is still there.</summary>
    public HealthCheckStatusMsg RemoveForUninstall()
    {
        lock (_gate) return Remove();
    }

    private HealthCheckStatusMsg Remove()
    {
        if (!Installed()) return new HealthCheckStatusMsg { Installed = false, Note = "not installed" };
        string note = Run("Uninstall-HealthCheck.ps1", "");
        return new HealthCheckStatusMsg { Installed = note.Length > 0, Note = note.Length > 0 ? note : "removed" };
    }

    /// <summary>Installed and configured: the removal script is here and the config names a platform.</summary>
    private bool Installed()
    {
        try
        {
            if (!File.Exists(Script("Uninstall-HealthCheck.ps1")) || !File.Exists(Config)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(Config));
            return doc.RootElement.TryGetProperty("Platform", out var platform) && platform.ValueKind == JsonValueKind.Object
                && platform.TryGetProperty("BaseUrl", out var url) && url.ValueKind == JsonValueKind.String && url.GetString()!.Length > 0;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Runs one of the scripts (a minute at most): "" when it succeeded, otherwise why not.</summary>
    private string Run(string script, string more)
    {
        string file = Script(script);
        if (!File.Exists(file)) return $"{script} is not in {Path.GetDirectoryName(file)}";
        try
        {
            using var p = Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{file}\" -TaskName \"{TaskName}\"{more}")
                { UseShellExecute = false, CreateNoWindow = true });
            if (p is null) return "PowerShell did not start";
            if (!p.WaitForExit(60000)) return $"{script} took longer than a minute";
            return p.ExitCode == 0 ? "" : $"{script} failed (exit {p.ExitCode})";
        }
        catch (Exception e) { return $"{script}: {e.GetType().Name}: {e.Message}"; }
    }
}
