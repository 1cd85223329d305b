using System.ServiceProcess;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using RemoteSupport.Shared;

namespace RemoteSupport.Agent;

/// <summary>
/// Self-update for the agent. Nobody is here when it happens, and the thing being replaced is what
/// is running here, so the agent never replaces its own files while it is alive. The apply runs as a
/// <b>separate process</b> (RunApply), started from the unpacked new revision: it stops the service,
/// swaps the files, and starts the service again. Once the new revision has stayed connected it
/// says so, and the apply step's result is reported to the server.
/// </summary>
internal sealed class AgentUpdate
{
    public const string ServiceName = "RemoteSupportAgent";

    private readonly ILogger _log;
    private readonly DeviceLink _link;
    private readonly UpdateRunner _runner;
    private CancellationTokenSource? _healthy;

    /// <summary>Only the service updates itself: the apply step stops and restarts it.</summary>
    public static bool IsService => WindowsServiceHelpers.IsWindowsService();

    /// <summary>The folder this agent runs from.</summary>
    private readonly string _installDir = AppContext.BaseDirectory;

    public AgentUpdate(ILogger log, DeviceLink link, string serverUrl, Func<bool> idle)
    {
        _log = log;
        _link = link;
        _runner = new UpdateRunner(_installDir, ToHttp(serverUrl), AppVersion.Current,
            r => _link.Send(r),
            s => _log.LogInformation("{Update}", s))
        {
            IsIdle = idle,
            StartApply = StartApply,
        };
    }

    public void Wire()
    {
        if (!IsService)
        {
            _log.LogInformation("Not running as the service: this agent does not update itself");
            return;
        }

        _link.Can.Add("update");
        _link.OnUpdateOffer += r => _runner.Offer(r);
        _link.OnConnectedChanged += Connected;

        // Only when no swap is pending: clearing it while one is in flight would delete the staged
        // new revision.
        if (UpdateSwap.Load(_installDir) is null) UpdateSwap.ClearLeftovers(_installDir);

        // Releases older than this one are no longer needed.
        UpdateRunner.ClearOldReleases(_installDir, AppVersion.Current);
    }

    /// <summary>
    /// On connecting: report any result the apply step left, and when this revision is the pending
    /// swap, tell the apply step it is healthy once it has stayed connected for <see cref="HealthyAfter"/>.
    /// </summary>
    private void Connected(bool up)
    {
        _healthy?.Cancel();
        if (!up) return;

        Report(UpdateApplier.TakeResult(_installDir));

        // Only when a swap is still pending and is this revision's.
        var pending = UpdateSwap.Load(_installDir);
        if (pending is null || pending.Version != AppVersion.Current) return;

        var mark = _healthy = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(HealthyAfter, mark.Token); }
            catch { return; }
            if (!_link.Connected) return;

            try { File.WriteAllText(UpdateApplier.HealthyMarker(_installDir, AppVersion.Current), DateTime.UtcNow.ToString("o")); }
            catch (Exception e) { _log.LogWarning(e, "update: could not say this agent is healthy"); return; }

            _log.LogInformation("update {Version}: connected and staying connected — told the apply step", AppVersion.Current);

            // Wait up to a minute for the apply step's answer and report it.
            for (int i = 0; i < 60 && !mark.IsCancellationRequested; i++)
            {
                await Task.Delay(1000);
                var r = UpdateApplier.TakeResult(_installDir);
                if (r is null) continue;

                Report(r);
                break;
            }
        });
    }

    private void Report(UpdateApplier.Result? r)
    {
        if (r is null) return;
        _log.LogInformation("update {Version}: {Step} {Detail}", r.Version, r.Step, r.Detail);
        _link.Send(new UpdateReportMsg { Version = r.Version, Step = r.Step, Detail = r.Detail });
    }

    /// <summary>
    /// Start the apply as its own process, from the unpacked new revision and OUTSIDE the install,
    /// which it is about to swap out.
    /// </summary>
    private bool StartApply(string unpacked, string version)
    {
        try
        {
            string exe = Path.Combine(unpacked, "RemoteSupport.Agent.exe");
            var psi = new System.Diagnostics.ProcessStartInfo(
                exe, $"--apply-update \"{_installDir.TrimEnd('\\')}\" \"{unpacked}\" {version}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = unpacked,
            };
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch (Exception e)
        {
            _log.LogError(e, "update {Version}: the apply step could not be started", version);
            return false;
        }
    }

    /// <summary>
    /// The APPLY process, started by <see cref="StartApply"/>. Main dispatches here on
    /// <c>--apply-update</c>, so the one executable carries both halves.
    /// Arguments: --apply-update install unpacked version. Returns 0 when installed, 1 otherwise,
    /// 2 on missing arguments.
    /// </summary>
    public static int RunApply(string[] args)
    {
        if (args.Length < 4) return 2;

        string install = args[1], unpacked = args[2], version = args[3];
        string logFile = Path.Combine(install, "update", "apply.log");
        Action<string> log = s => { try { File.AppendAllText(logFile, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {s}{Environment.NewLine}"); } catch { } };

        var result = new UpdateApplier
        {
            Log = log,
            StopAgent = () => Control(sc =>
            {
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }
            }, log),
            StartAgent = () => Control(sc =>
            {
                sc.Start();
                // Running, not merely start pending.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            }, log),
        }.Run(install, unpacked, version);

        log($"{result.Step}: {result.Detail}");

        // "installed" is the only success.
        return result.Step == "installed" ? 0 : 1;
    }

    /// <summary>
    /// Drive the agent's service through a <c>ServiceController</c>. False, with the reason logged,
    /// when it fails.
    /// </summary>
    private static bool Control(Action<ServiceController> act, Action<string> log)
    {
        try { using var sc = new ServiceController(ServiceName); act(sc); return true; }
        catch (Exception e) { log("service: " + e.Message); return false; }
    }

    /// <summary>
    /// How long a freshly applied revision must stay connected before it tells the apply step it is healthy.
    /// </summary>
    public static readonly TimeSpan HealthyAfter = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The server's address as http(s), whatever scheme it was configured with; a bare host gets https.
    /// </summary>
    private static string ToHttp(string serverUrl)
    {
        string u = serverUrl.Trim().TrimEnd('/');
        if (u.StartsWith("wss://")) return "https://" + u.Substring("wss://".Length);
        if (u.StartsWith("ws://")) return "http://" + u.Substring("ws://".Length);
        if (u.StartsWith("http://") || u.StartsWith("https://")) return u;
        return "https://" + u;
    }
}
