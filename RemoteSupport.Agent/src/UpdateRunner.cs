using System.IO.Compression;
using System.Security.Cryptography;
using RemoteSupport.Shared;

namespace RemoteSupport.Agent;

/// <summary>
/// Takes an update the server offers: downloads the package (a zip of the new revision) over HTTP,
/// checks its SHA-256 and the version stamped in its agent, unpacks it to
/// <c>&lt;install&gt;\update\releases\&lt;version&gt;</c>, records the swap, waits until nobody is
/// being helped, and has the apply step started. Each step is reported.
/// </summary>
internal sealed class UpdateRunner
{
    private readonly string _installDir, _httpBase, _current;
    private readonly Action<UpdateReportMsg> _report;
    private readonly Action<string> _log;
    private int _busy;

    /// <summary>Whether the agent may be taken down now.</summary>
    public Func<bool> IsIdle { get; init; } = () => true;

    /// <summary>Starts the apply step from the unpacked folder; false when it could not be.</summary>
    public Func<string, string, bool> StartApply { get; init; } = (_, _) => false;

    private static readonly TimeSpan IdleCheck = TimeSpan.FromSeconds(30);

    public UpdateRunner(string installDir, string httpBase, string currentVersion, Action<UpdateReportMsg> report, Action<string> log)
    {
        _installDir = installDir;
        _httpBase = httpBase;
        _current = currentVersion;
        _report = report;
        _log = log;
    }

    private static string Releases(string installDir) => Path.Combine(UpdateSwap.UpdateDir(installDir), "releases");

    /// <summary>Takes the offer in the background; one at a time, and only a newer version.</summary>
    public Task Offer(UpdateOfferMsg offer)
    {
        if (AppVersion.Compare(offer.Version, _current) <= 0)
        {
            _log($"update {offer.Version}: not newer than {_current}; not taken");
            return Task.CompletedTask;
        }
        if (UpdateSwap.Load(_installDir) is { } pending || Interlocked.Exchange(ref _busy, 1) == 1)
        {
            _log($"update {offer.Version}: another update is under way; not taken");
            return Task.CompletedTask;
        }
        return Task.Run(async () =>
        {
            try { await TakeAsync(offer); }
            catch (Exception e) { Report(offer.Version, "failed", e.Message); }
            finally { _busy = 0; }
        });
    }

    private async Task TakeAsync(UpdateOfferMsg offer)
    {
        string version = offer.Version;
        var url = new Uri(new Uri(_httpBase + "/"), offer.Url);
        Report(version, "downloading", url.ToString());
        byte[] package;
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            package = await http.GetByteArrayAsync(url);

        string sha;
        using (var hash = SHA256.Create())
            sha = string.Concat(hash.ComputeHash(package).Select(b => b.ToString("x2")));
        if (!sha.Equals(offer.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Report(version, "refused", $"the package's SHA-256 is {sha}, not the offered {offer.Sha256}");
            return;
        }

        string unpacked = Path.Combine(Releases(_installDir), version);
        if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
        Directory.CreateDirectory(unpacked);
        using (var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
            zip.ExtractToDirectory(unpacked);

        string stamped;
        try { stamped = UpdateTrust.FileVersionOnDisk(Path.Combine(unpacked, "RemoteSupport.Agent.exe")); }
        catch (FileNotFoundException) { stamped = "no RemoteSupport.Agent.exe"; }
        if (AppVersion.Compare(stamped, version) != 0)
        {
            Directory.Delete(unpacked, true);
            Report(version, "refused", $"the package holds {stamped}, not version {version}");
            return;
        }

        new UpdateSwap { Version = version, Unpacked = unpacked }.Save(_installDir);
        Report(version, "unpacked", unpacked);

        while (!IsIdle()) await Task.Delay(IdleCheck);

        if (StartApply(unpacked, version)) Report(version, "applying", "");
        else
        {
            UpdateSwap.Clear(_installDir);
            Report(version, "failed", "the apply step could not be started");
        }
    }

    private void Report(string version, string step, string detail)
    {
        _log($"update {version}: {step} {detail}");
        _report(new UpdateReportMsg { Version = version, Step = step, Detail = detail });
    }

    /// <summary>Removes the unpacked releases older than the running one.</summary>
    public static void ClearOldReleases(string installDir, string currentVersion)
    {
        if (!Directory.Exists(Releases(installDir))) return;
        foreach (string dir in Directory.GetDirectories(Releases(installDir)))
        {
            if (AppVersion.Compare(Path.GetFileName(dir), currentVersion) >= 0) continue;
            try { Directory.Delete(dir, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
