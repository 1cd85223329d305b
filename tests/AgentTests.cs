extern alias agent;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using agent::RemoteSupport.Agent;
using RemoteSupport.Shared;
using Xunit;

namespace RemoteSupport.Tests;

/// The agent service's jobs: the built agent run under Mono in a folder of its own, with the stand-in
/// server playing the server's side; the update's parts on real folders.
[Collection("Windows")]
public class AgentTests : IDisposable
{
    private const string NorthwindKey = "nw-5c1e8a93f27d4b60";
    private readonly StandInServer _server;
    private readonly HttpClient _http = new();
    private readonly List<Process> _agents = new();
    private readonly StringBuilder _log = new();

    public AgentTests(StandInServer server) => _server = server;

    public void Dispose()
    {
        foreach (var p in _agents)
        {
            try { p.Kill(); p.WaitForExit(5000); } catch { }
            p.Dispose();
        }
    }

    private static string NewDir(string what) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-" + what + "-" + Guid.NewGuid().ToString("N"))).FullName;

    private string Log { get { lock (_log) return _log.ToString(); } }

    /// Lays the agent down in a folder of its own with the company's branding (and whatever
    /// `prepare` puts beside it), starts it and waits until the stand-in has it online; its device id.
    private string StartAgent(string dir, Action<string>? prepare = null)
    {
        foreach (var f in Directory.GetFiles(Path.Combine(StandInServer.Root, "RemoteSupport.Agent", "bin", "Debug")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        Directory.CreateDirectory(Path.Combine(dir, "branding"));
        File.WriteAllText(Path.Combine(dir, "branding", "brand.json"), _http.GetStringAsync(_server.Origin + "/download/northwind-help/brand.json").Result);
        File.WriteAllBytes(Path.Combine(dir, "branding", "logo.png"), _http.GetByteArrayAsync(_server.Origin + "/logo/northwind-help").Result);
        prepare?.Invoke(dir);
        File.Delete(DeviceIdentity.MachineFile);   // a computer of its own for each agent

        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "RemoteSupport.Agent.exe") + "\"")
            { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "user");
        var p = Process.Start(psi)!;
        _agents.Add(p);
        p.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        string id = "";
        TrayTests.Until(() => (id = IdIn(DeviceIdentity.MachineFile)).Length > 0 && Device(id)?["online"]?.GetValue<bool>() == true, 30, () => Log);
        return id;
    }

    // The id the agent made for itself, "" until it has written it.
    private static string IdIn(string file)
    {
        try { return (string?)JsonNode.Parse(File.ReadAllText(file))?["deviceId"] ?? ""; }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { return ""; }
    }

    private JsonNode? Device(string id) =>
        JsonNode.Parse(_http.GetStringAsync(_server.Origin + "/control/devices").Result)!.AsArray().FirstOrDefault(d => (string?)d!["id"] == id);

    private JsonNode Post(string id, string route, string body = "{}")
    {
        var answer = _http.PostAsync($"{_server.Origin}/control/devices/{id}/{route}", new StringContent(body)).Result;
        var text = answer.Content.ReadAsStringAsync().Result;
        Assert.True(answer.IsSuccessStatusCode, route + ": " + text);
        return JsonNode.Parse(text)!;
    }

    /// A stand-in for a program beside the agent that writes down the arguments it was started with.
    private static void Recorder(string dir, string name)
    {
        var file = Path.Combine(dir, name);
        File.WriteAllText(file, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
        Process.Start("chmod", "+x \"" + file + "\"")!.WaitForExit();
    }

    [Fact]
    public void The_agent_says_hello_as_the_agent_with_what_it_offers_and_whom_it_was_installed_for()
    {
        var id = StartAgent(NewDir("agent"), dir => new GivenPerson { First = "Alex", Surname = "Moreno", Email = "alex@northwind.example" }.Save(dir));

        var d = Device(id)!;
        Assert.Equal("Agent", (string?)d["role"]);
        Assert.Equal(["ask-consent", "watch", "wake", "branding"], d["can"]!.AsArray().Select(c => (string)c!));
        Assert.Equal("alex@northwind.example", (string?)d["installedFor"]!["email"]);
        Assert.True(d["unattended"]!["agentOnline"]!.GetValue<bool>());
    }

    [Fact]
    public void A_session_start_reaches_the_session_launcher_with_the_host_command_line()
    {
        var dir = NewDir("agent");
        var id = StartAgent(dir);

        var start = Post(id, "session/start", """{"technicianName":"Sam \"The\" Taylor\\","visitorCompany":"Fab\"rikam\\","showNotice":true}""");

        var expected = $"\"{Path.Combine(dir, "RemoteSupport.Host.exe")}\" --server ws://{new Uri(_server.Origin).Authority} " +
                       $"--session {start["sessionId"]} --token {start["hostToken"]} --consent auto --tech \"Sam The Taylor\" --visitor \"Fabrikam\" --notice was not started";
        TrayTests.Until(() => Log.Contains("Failed to launch host"), 10, () => Log);
        Assert.Contains(expected, Log);
    }

    [Fact]
    public void Ctrl_Alt_Del_comes_back_with_the_error_sas_dll_met()
    {
        var id = StartAgent(NewDir("agent"));

        var result = Post(id, "ctrl-alt-del");

        Assert.Equal("ctrl_alt_del", (string?)result["action"]);
        Assert.False(result["ok"]!.GetValue<bool>());
        Assert.StartsWith("DllNotFoundException: sas.dll", (string?)result["detail"]);
    }

    [Fact]
    public void Pushed_branding_is_kept_announced_and_the_real_client_redraws_the_icon()
    {
        var dir = NewDir("agent");
        var client = Path.Combine(StandInServer.Root, "RemoteSupport.Client", "bin", "Debug");
        var icon = Path.Combine(dir, "branding", "app-shortcut.ico");
        var id = StartAgent(dir, d =>
        {
            foreach (var f in Directory.GetFiles(client).Where(f => !File.Exists(Path.Combine(d, Path.GetFileName(f)))))
                File.Copy(f, Path.Combine(d, Path.GetFileName(f)));
            File.WriteAllText(icon, "the old icon");
        });

        var pushed = Post(id, "branding", """{"slug":"contoso-free"}""");

        TrayTests.Until(() => Log.Contains("Shortcut icon"), 30, () => Log);
        Assert.Contains("Shortcut icon drawn from the new logo", Log);
        Assert.Equal([0, 0, 1, 0], File.ReadAllBytes(icon).Take(4).Select(b => (int)b));
        var live = BrandRefresh.LiveDir(dir);
        Assert.Equal("Contoso", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(live, "brand.json")))!["companyName"]);
        Assert.Equal((string?)pushed["hash"], BrandRefresh.HashOn(dir));
        TrayTests.Until(() => (string?)Device(id)!["brandHash"] == (string?)pushed["hash"]);
    }

    [Fact]
    public void Removal_starts_the_clients_own_removal_that_waits_for_nobody()
    {
        var dir = NewDir("agent");
        var id = StartAgent(dir, d => Recorder(d, "RemoteSupport.Client.exe"));

        Post(id, "remove", """{"reason":"taken off the list"}""");

        var args = Path.Combine(dir, "RemoteSupport.Client.exe.args");
        TrayTests.Until(() => File.Exists(args), 15, () => Log);
        Assert.Equal("--remove --wait 0", File.ReadAllText(args).Trim());
        Assert.Contains("Removed from the company's list (taken off the list)", Log);
    }

    [Fact]
    public void An_offered_update_is_downloaded_verified_unpacked_and_recorded_and_a_bad_checksum_is_refused()
    {
        // The server's update folder holds the built agent (1.0.0.0); this one is older.
        var updates = Directory.CreateDirectory(Path.Combine(_server.DataDir, "updates")).FullName;
        File.Copy(Path.Combine(StandInServer.Root, "RemoteSupport.Agent", "bin", "Debug", "RemoteSupport.Agent.exe"), Path.Combine(updates, "RemoteSupport.Agent.exe"), true);
        var install = NewDir("install");
        var reports = new List<UpdateReportMsg>();
        var started = new List<string>();
        var runner = new UpdateRunner(install, _server.Origin, "0.9.0.0", r => { lock (reports) reports.Add(r); }, _ => { })
        {
            IsIdle = () => true,
            StartApply = (unpacked, version) => { started.Add(unpacked + " " + version); return true; },
        };
        var id = new DeviceIdentity { DeviceId = Guid.NewGuid().ToString("N") };
        var link = new DeviceLink("ws://" + new Uri(_server.Origin).Authority, id, DeviceRole.Agent, NorthwindKey);
        UpdateOfferMsg? offer = null;
        Task taken = Task.CompletedTask;
        link.OnUpdateOffer += o => { taken = runner.Offer(o); offer = o; };
        using var cts = new CancellationTokenSource();
        _ = link.RunAsync(cts.Token);
        TrayTests.Until(() => link.Connected);

        Post(id.DeviceId, "update");
        TrayTests.Until(() => offer is not null);
        Assert.True(taken.Wait(30000));
        cts.Cancel();

        Assert.Equal(["downloading", "unpacked", "applying"], reports.Select(r => r.Step));
        var unpacked = Path.Combine(install, "update", "releases", "1.0.0.0");
        Assert.True(File.Exists(Path.Combine(unpacked, "RemoteSupport.Agent.exe")));
        Assert.Equal("1.0.0.0", UpdateSwap.Load(install)!.Version);
        Assert.Equal([unpacked + " 1.0.0.0"], started);

        var other = NewDir("install");
        reports.Clear();
        var wary = new UpdateRunner(other, _server.Origin, "0.9.0.0", reports.Add, _ => { }) { IsIdle = () => true, StartApply = (_, _) => true };
        Assert.True(wary.Offer(new UpdateOfferMsg { Version = offer!.Version, Url = offer.Url, Sha256 = new string('0', 64) }).Wait(30000));
        Assert.Equal(["downloading", "refused"], reports.Select(r => r.Step));
        Assert.Null(UpdateSwap.Load(other));
        Assert.False(Directory.Exists(Path.Combine(other, "update", "releases", "1.0.0.0")));
    }

    /// An install folder and an unpacked new revision, each with a file of its own and one in common.
    private static (string install, string unpacked) Revisions()
    {
        var install = NewDir("install");
        var unpacked = NewDir("unpacked");
        File.WriteAllText(Path.Combine(install, "RemoteSupport.Agent.exe"), "old");
        File.WriteAllText(Path.Combine(install, "old-only.txt"), "old");
        File.WriteAllText(Path.Combine(unpacked, "RemoteSupport.Agent.exe"), "new");
        File.WriteAllText(Path.Combine(unpacked, "new-only.txt"), "new");
        return (install, unpacked);
    }

    [Fact]
    public void The_apply_step_installs_when_the_new_revision_says_it_is_healthy()
    {
        var (install, unpacked) = Revisions();
        int stops = 0;
        var result = new UpdateApplier
        {
            StopAgent = () => ++stops > 0,
            // The new revision, once started, stays connected and says so.
            StartAgent = () => { File.WriteAllText(UpdateApplier.HealthyMarker(install, "2.0.0.0"), "now"); return true; },
        }.Run(install, unpacked, "2.0.0.0");

        Assert.Equal("installed", result.Step);
        Assert.Equal(1, stops);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "RemoteSupport.Agent.exe")));
        Assert.Equal("installed", UpdateApplier.TakeResult(install)!.Step);
        Assert.Null(UpdateApplier.TakeResult(install));
    }

    [Fact]
    public void The_apply_step_rolls_back_when_the_new_revision_never_says_it_is_healthy()
    {
        var (install, unpacked) = Revisions();
        int stops = 0, starts = 0;
        var result = new UpdateApplier
        {
            StopAgent = () => ++stops > 0,
            StartAgent = () => ++starts > 0,
            HealthyWait = TimeSpan.FromSeconds(2),
        }.Run(install, unpacked, "2.0.0.0");

        Assert.Equal("rolled_back", result.Step);
        Assert.Contains("did not say it was healthy", result.Detail);
        Assert.Equal((2, 2), (stops, starts));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "RemoteSupport.Agent.exe")));
        Assert.False(File.Exists(Path.Combine(install, "new-only.txt")));
        Assert.True(File.Exists(Path.Combine(install, "old-only.txt")));
    }

    [Fact]
    public void The_apply_process_without_its_service_installs_nothing_and_says_why()
    {
        var (install, unpacked) = Revisions();

        Assert.Equal(1, AgentUpdate.RunApply(["--apply-update", install, unpacked, "2.0.0.0"]));
        Assert.Equal(2, AgentUpdate.RunApply(["--apply-update", install]));

        var log = File.ReadAllText(Path.Combine(install, "update", "apply.log"));
        Assert.Contains("service: ", log);
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "RemoteSupport.Agent.exe")));
    }

    [Fact]
    public void The_installed_apps_entry_is_written_only_with_the_client_and_its_uninstaller_beside()
    {
        var dir = NewDir("install");
        var brand = new Branding { CompanyName = "Northwind Help", ProductName = "Remote Support", SupportPhone = " +44 20 7946 0321 " };
        var ours = @"Software\RemoteSupportTests\" + Guid.NewGuid().ToString("N");

        // Register closes the key it is given.
        Assert.StartsWith("no client and uninstaller", AppsAndFeatures.Register(dir, brand, "1.0.0.0", Registry.CurrentUser.CreateSubKey(ours), "Entry"));

        File.WriteAllText(Path.Combine(dir, "RemoteSupport.Client.exe"), "client");
        File.WriteAllText(Path.Combine(dir, "Uninstall-Client.ps1"), "uninstall");
        Assert.Equal("", AppsAndFeatures.Register(dir + Path.DirectorySeparatorChar, brand, "1.0.0.0", Registry.CurrentUser.CreateSubKey(ours), "Entry"));

        using var entry = Registry.CurrentUser.OpenSubKey(ours + @"\Entry")!;
        var exe = Path.Combine(dir, "RemoteSupport.Client.exe");
        Assert.Equal("Northwind Help Remote Support", entry.GetValue("DisplayName"));
        Assert.Equal("Northwind Help", entry.GetValue("Publisher"));
        Assert.Equal("1.0", entry.GetValue("DisplayVersion"));
        Assert.Equal(exe + ",0", entry.GetValue("DisplayIcon"));
        Assert.Equal(dir, entry.GetValue("InstallLocation"));
        Assert.Equal($"\"{exe}\" --uninstall", entry.GetValue("UninstallString"));
        Assert.Equal("+44 20 7946 0321", entry.GetValue("HelpTelephone"));
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\RemoteSupportTests", false);
    }
}
