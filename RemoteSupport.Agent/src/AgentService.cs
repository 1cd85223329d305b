using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RemoteSupport.Shared;

namespace RemoteSupport.Agent;

/// <summary>
/// The agent service. Keeps an authenticated outbound link to the server; when a technician starts
/// a session it launches a <b>Remote Support Host</b> process inside the active console session, which does the hosting.
/// </summary>
public sealed class AgentService : BackgroundService
{
    private readonly ILogger<AgentService> _log;
    private readonly Branding _brand;
    private readonly string _wsBase;
    private readonly DeviceIdentity _id;
    private readonly Dictionary<string, int> _sessionPids = new();   // sessionId → pid of the Host it launched
    private readonly object _lock = new();
    private bool _uninstalling;       // set once when asked to remove itself — see UninstallSelf

    public AgentService(ILogger<AgentService> log)
    {
        _log = log;
        _brand = Branding.Load();
        _wsBase = ToWs(_brand.ServerUrl);
        _id = DeviceIdentity.LoadOrCreate(machine: true);
    }

    private static string ToWs(string url)
    {
        string u = url.Trim().TrimEnd('/');
        if (u.StartsWith("http://")) return "ws://" + u["http://".Length..];
        if (u.StartsWith("https://")) return "wss://" + u["https://".Length..];
        if (u.StartsWith("ws://") || u.StartsWith("wss://")) return u;
        return "wss://" + u;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.LogInformation("Agent starting. Device {Id}, server {Server}", _id.DeviceId, _wsBase);
        var link = new DeviceLink(_wsBase, _id, DeviceRole.Agent, _brand.TenantKey);
        link.Can.Add("ask-consent");
        link.OfferWatch();
        // Wake on LAN
        link.OfferWake();

        // The branding is remote-refreshable: BrandHash is what we last applied (or were installed with).
        link.Can.Add("branding");
        link.BrandHash = _brand.LiveHash;
        link.InstalledFor = GivenPerson.Installed();   // so the server knows who this machine went in for
        link.OnBranding += m => TakeBranding(link, m);

        link.OnConnectedChanged += up => _log.LogInformation("Server connection: {State}", up ? "connected" : "disconnected");
        link.OnServerError += why =>
            _log.LogWarning("The server REFUSED this machine: {Why}", why);

        link.OnStartSession += StartSession;
        link.OnSessionEnded += EndSession;

        link.OnSysAction += sa => DoSysAction(link, sa);

        // --- Third-party health check ----------------------------------------------------------
        var keeper = new HealthCheckKeeper(_log, _brand);
        link.OnHealthCheckWanted += want =>
        {
            _log.LogInformation("Health check wanted: {On}", want.On ? "on" : "off");
            keeper.Want(want, status => link.Send(status));
        };

        // Removed from the company's list: uninstall.
        link.OnRemoved += why => UninstallSelf(why, keeper);

        // --- Self-update --------------------------------------------------------------------
        // Only while nobody is connected through a host this agent started.
        new AgentUpdate(_log, link, _brand.ServerUrl, NobodyConnected).Wire();

        // How it shows up in Installed apps. Rewritten at every start: the logo, the version, or the
        // company can change between versions.
        RegisterInApps();

        await link.RunAsync(ct);
    }

    private void DoSysAction(DeviceLink link, SysActionMsg sa)
    {
        // Only Ctrl+Alt+Del is handled here, because SendSAS has to come from a service.
        // Every other system action belongs to the host.
        if (!string.Equals(sa.Action, "ctrl_alt_del", StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning("The agent was sent system action {Action}, which belongs to the host. Ignored.", sa.Action);
            return;
        }

        try
        {
            NativeSas.SendSAS(false);   // false: the caller is a service, not the user
            _log.LogInformation("Ctrl+Alt+Del sent to the console session");
            link.Send(new SysActionResultMsg { Action = sa.Action, Ok = true, Detail = "sent Ctrl+Alt+Del" });
        }
        catch (Exception e)
        {
            _log.LogError(e, "SendSAS failed");
            link.Send(new SysActionResultMsg { Action = sa.Action, Ok = false, Detail = $"{e.GetType().Name}: {e.Message}" });
        }
    }

    /// <summary>
    /// The server says this machine is no longer one of the company's. Uninstall rather than merely
    /// stop reconnecting.
    /// </summary>
    private void UninstallSelf(string why, HealthCheckKeeper keeper)
    {
        lock (_lock)
        {
            if (_uninstalling) return;   // asked more than once
            _uninstalling = true;
        }

        _log.LogWarning("Removed from the company's list ({Why}) — uninstalling", why);

        // The health check goes first, while this agent is still here to remove it.
        try
        {
            var r = keeper.RemoveForUninstall();
            _log.LogInformation("Health check: {Note}", r.Installed ? "could not be removed: " + r.Note : "removed or not ours");
        }
        catch (Exception e) { _log.LogWarning(e, "Health check removal failed; uninstalling anyway"); }

        try
        {
            var (exe, args) = ClientUninstall.Command(AppContext.BaseDirectory, 0);
            if (exe is null)
            {
                _log.LogWarning("No RemoteSupport.Client.exe beside the agent: the machine stays installed, refused by the server");
                return;
            }

            // The agent does NOT delete the install itself — it IS running from it. The client's own
            // uninstaller does.
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Environment.SystemDirectory,
            };
            System.Diagnostics.Process.Start(psi);
            _log.LogInformation("Started the uninstaller, {Exe} {Args}", exe, args);
        }
        catch (Exception e)
        {
            _log.LogError(e, "Could not start the uninstaller");
        }
    }

    // --- Remote-refresh branding -----------------------------------------------------------
    /// <summary>
    /// New branding arrived while we're connected: keep it, apply it, tell the server we have it,
    /// redraw the shortcut icon and refresh the Installed apps entry.
    /// </summary>
    private void TakeBranding(DeviceLink link, BrandingMsg m)
    {
        if (m.Hash == link.BrandHash) return;   // what we already have

        if (!BrandRefresh.Save(_brand.BaseDirectory, m, out string why))
        {
            _log.LogWarning("The company's new branding could not be kept: {Why}", why);
            return;
        }
        // Applied to this launch, not left for the next one.
        BrandRefresh.Reapply(_brand);

        link.BrandHash = m.Hash;
        _log.LogInformation("The company's branding changed: now {Company}, kept in {Dir}",
                 m.Look.CompanyName, BrandRefresh.LiveDir(_brand.BaseDirectory));

        // Detached: drawing can take seconds
        _ = Task.Run(RedrawShortcutIcon);

        // …and the Installed apps entry, whose DisplayName and publisher come from the branding.
        RegisterInApps();
    }

    /// <summary>
    /// Put (or refresh) this machine's Installed apps entry. Only ever as the <b>service</b>.
    /// </summary>
    private void RegisterInApps()
    {
        if (!AgentUpdate.IsService) return;

        string why = AppsAndFeatures.Register(AppContext.BaseDirectory, _brand, RemoteSupport.Shared.AppVersion.Current);
        if (why.Length > 0) _log.LogWarning("Not listed in Installed apps: {Why}", why);
    }

    /// <summary>
    /// Have the Client, as a child process, write the shortcut icon from the new logo.
    /// 20 seconds bounds a renderer that has hung; the old icon stays if this fails.
    /// </summary>
    private void RedrawShortcutIcon()
    {
        try
        {
            string icon = Path.Combine(_brand.BaseDirectory, "branding", "app-shortcut.ico");
            string exe  = Path.Combine(_brand.BaseDirectory, "RemoteSupport.Client.exe");
            if (!File.Exists(icon) || !File.Exists(exe)) return;

            var psi = new System.Diagnostics.ProcessStartInfo(exe, $"--write-icon \"{icon}\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return;

            if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } _log.LogWarning("Drawing the shortcut icon took too long; left as it was"); return; }
            _log.LogInformation(p.ExitCode == 0 ? "Shortcut icon drawn from the new logo"
                                                : "Shortcut icon not redrawn (no usable logo, exit {Code})", p.ExitCode);
        }
        catch (Exception e) { _log.LogWarning(e, "Could not redraw the shortcut icon"); }
    }

    /// <summary>
    /// The command line the agent hands a started RemoteSupport.Host.exe. The quoted fields have
    /// their quotes and trailing backslashes removed so they cannot break out of their quotes.
    /// A visitor company and the notice switch are appended only when set.
    /// </summary>
    public static string HostArguments(StartSessionMsg s, string wsBase, bool unattendedRequireConsent)
    {
        string consentMode = (s.AskConsent || unattendedRequireConsent) ? "ask" : "auto";
        string tech = (s.TechnicianName ?? "").Replace("\"", "").TrimEnd('\\');
        return $"--server {wsBase} --session {s.SessionId} --token {s.HostToken} --consent {consentMode} --tech \"{tech}\"" +
               (string.IsNullOrEmpty(s.VisitorCompany) ? "" : $" --visitor \"{s.VisitorCompany.Replace("\"", "").TrimEnd('\\')}\"") +
               (s.ShowNotice ? " --notice" : "");
    }

    // --- Launch the host into the active console session ---
    private void StartSession(StartSessionMsg s)
    {
        try
        {
            string hostExe = Path.Combine(AppContext.BaseDirectory, "RemoteSupport.Host.exe");
            string args = HostArguments(s, _wsBase, _brand.UnattendedRequireConsent);
            int pid;
            string how;
            try
            {
                // SYSTEM in the session, so the secure desktop and UAC prompts can be seen.
                pid = SessionLauncher.LaunchAsSystemInActiveSession(hostExe, args);
                how = "SYSTEM";
            }
            catch (Exception sysEx)
            {
                _log.LogWarning(sysEx, "SYSTEM launch failed for session {Session}; falling back to the user token", s.SessionId);
                pid = SessionLauncher.LaunchInActiveSession(hostExe, args);
                how = "user token";
            }
            lock (_lock) _sessionPids[s.SessionId] = pid;
            _log.LogInformation("Launched host pid {Pid} as {How} for session {Session} (tech {Tech})", pid, how, s.SessionId, s.TechnicianName);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to launch host for session {Session}", s.SessionId);
        }
    }

    /// <summary>
    /// Is nobody being helped here? How the self-update decides it is safe to take the agent down:
    /// true when no host this agent launched is still running. A host that has exited is dropped.
    /// </summary>
    private bool NobodyConnected()
    {
        lock (_lock)
        {
            foreach (var (sid, pid) in _sessionPids.ToList())
            {
                try { using var p = System.Diagnostics.Process.GetProcessById(pid); if (!p.HasExited) continue; }
                catch (ArgumentException) { /* gone */ }
                _sessionPids.Remove(sid);
            }
            return _sessionPids.Count == 0;
        }
    }

    // --- Stop the host for this session ---
    private void EndSession(SessionEndedMsg e)
    {
        int pid;
        lock (_lock) { _sessionPids.TryGetValue(e.SessionId, out pid); _sessionPids.Remove(e.SessionId); }
        if (pid != 0)
        {
            SessionLauncher.Kill(pid);
            _log.LogInformation("Stopped host pid {Pid} for session {Session}", pid, e.SessionId);
        }
    }
}
