using System.Text.Json;
using RemoteSupport.Shared;

namespace RemoteSupport.Agent;

/// <summary>
/// The apply step's work on the install folder, driven by <see cref="UpdateTransaction"/>: back up the
/// installed revision (<c>update\backup</c>), stop the service, copy the new revision in, start it and
/// wait for it to say it is healthy (the marker it writes once it has stayed connected); otherwise
/// stop it, put the backup back and start the old one. The phase is kept in <c>update\phase</c>, so a
/// later apply restores what an interrupted one left; the result in <c>update\result.json</c>, which
/// the service reports.
/// </summary>
internal sealed class UpdateApplier : IUpdateActions
{
    public sealed class Result
    {
        public string Version { get; set; } = "";
        /// <summary>installed (the only success), failed, rolled_back or rollback_failed.</summary>
        public string Step { get; set; } = "";
        public string Detail { get; set; } = "";
    }

    public Action<string> Log { get; init; } = _ => { };
    public Func<bool> StopAgent { get; init; } = () => false;
    public Func<bool> StartAgent { get; init; } = () => false;

    /// <summary>How long the new revision has to start, connect and stay connected.</summary>
    public TimeSpan HealthyWait { get; init; } = TimeSpan.FromMinutes(2);

    private string _install = "", _unpacked = "", _version = "", _why = "";
    private bool _rollingBack;

    private string UpdateDir => UpdateSwap.UpdateDir(_install);
    private string BackupDir => Path.Combine(UpdateDir, "backup");
    private string PhaseFile => Path.Combine(UpdateDir, "phase");

    public static string HealthyMarker(string installDir, string version) =>
        Path.Combine(UpdateSwap.UpdateDir(installDir), "healthy-" + version);

    private static string ResultFile(string installDir) => Path.Combine(UpdateSwap.UpdateDir(installDir), "result.json");

    /// <summary>The result the apply step left, taken so it is reported once; null when there is none.</summary>
    public static Result? TakeResult(string installDir)
    {
        try
        {
            var r = JsonSerializer.Deserialize<Result>(File.ReadAllText(ResultFile(installDir)), Json.Options);
            File.Delete(ResultFile(installDir));
            return r;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public Result Run(string install, string unpacked, string version)
    {
        _install = install;
        _unpacked = unpacked;
        _version = version;
        Directory.CreateDirectory(UpdateDir);
        string before = File.Exists(PhaseFile) ? File.ReadAllText(PhaseFile).Trim() : "";
        bool recover = before is "installing" or "rolling_back";
        if (recover) Log($"an earlier apply stopped while {before}: putting its backup back");
        File.Delete(HealthyMarker(install, version));

        string step = UpdateTransaction.Run(this, recover);
        var result = new Result
        {
            Version = version,
            Step = step == "succeeded" ? "installed" : step,
            Detail = _why.Length > 0 ? _why : step == "succeeded" ? "now running " + version : "",
        };
        try
        {
            File.WriteAllText(ResultFile(install), JsonSerializer.Serialize(result, Json.Options));
            UpdateSwap.Clear(install);
        }
        catch (Exception e) { Log("the result could not be kept: " + e.Message); }
        return result;
    }

    public void SavePhase(string phase)
    {
        Log("phase " + phase);
        _rollingBack |= phase == "rolling_back";
        File.WriteAllText(PhaseFile, phase);
    }

    public void Backup() => Step("backup", () =>
    {
        if (Directory.Exists(BackupDir)) Directory.Delete(BackupDir, true);
        Copy(_install, BackupDir);
    });

    public void Stop() => Step("stopping the service", () => { if (!StopAgent()) throw new IOException("it did not stop"); });

    public void Install() => Step("installing", () => Copy(_unpacked, _install));

    public void Start() => Step("starting the service", () => { if (!StartAgent()) throw new IOException("it did not start"); });

    public bool Healthy(bool restored)
    {
        // The revision put back is the one that ran before; it started, which is all it has to do.
        if (restored) return true;
        string marker = HealthyMarker(_install, _version);
        for (var until = DateTime.UtcNow + HealthyWait; DateTime.UtcNow < until; Thread.Sleep(1000))
        {
            if (File.Exists(marker)) return true;
        }
        Note($"{_version} did not say it was healthy within {HealthyWait.TotalSeconds:0} s");
        return false;
    }

    public void Restore() => Step("restoring", () =>
    {
        if (!Directory.Exists(BackupDir)) throw new DirectoryNotFoundException("there is no backup");
        foreach (string f in Directory.GetFiles(_install)) File.Delete(f);
        foreach (string d in Directory.GetDirectories(_install))
            if (!IsUpdateDir(d)) Directory.Delete(d, true);
        Copy(BackupDir, _install);
    });

    private bool IsUpdateDir(string dir) => string.Equals(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar),
        Path.GetFullPath(UpdateDir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    private void Step(string what, Action act)
    {
        try { act(); }
        catch (Exception e) { Note($"{what}: {e.Message}"); throw; }
    }

    private void Note(string why)
    {
        Log(why);
        if (_rollingBack) why = "rolling back, " + why;
        _why = _why.Length == 0 ? why : _why + "; " + why;
    }

    /// <summary>Copies a folder's files and folders over another, leaving out the install's update folder.</summary>
    private void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(from))
            if (!IsUpdateDir(d)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
