using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RemoteSupport.Client;
using RemoteSupport.Shared;
using RemoteSupport.UI;
using Xunit;
using static RemoteSupport.Tests.TrayTests;

namespace RemoteSupport.Tests;

/// The client's setup half: what the exe carries, adding a computer on the free plan, uninstalling,
/// and restarting for new branding, against the stand-in server.
[Collection("Windows")]
public class SetupTests : IDisposable
{
    private const string ContosoKey = "ct-9b47d2e016a83f5c", NorthwindKey = "nw-5c1e8a93f27d4b60";
    private readonly StandInServer _server;
    private readonly HttpClient _http = new();
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-setup-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<ClientWebSocket> _agents = new();
    private readonly List<Process> _started = new();

    public SetupTests(StandInServer server)
    {
        _server = server;
        Launcher.CacheRoot = Path.Combine(_dir, "cache");
    }

    public void Dispose()
    {
        foreach (var a in _agents) a.Abort();
        foreach (var p in _started) { try { if (!p.HasExited) p.Kill(); } catch { } }
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        File.Delete(DeviceIdentity.MachineFile);
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// An agent service saying hello to the server, as the computer it names.
    private string Agent(string tenantKey, string machine)
    {
        var id = Guid.NewGuid().ToString("N");
        var ws = new ClientWebSocket();
        OffTheWindowThread(async () =>
        {
            await ws.ConnectAsync(new Uri(BrandUtil.WsBase(_server.Origin) + "/ws/device"), default);
            var hello = Encoding.UTF8.GetBytes(Wire.Encode(new HelloMsg { DeviceId = id, Role = DeviceRole.Agent, TenantKey = tenantKey, MachineName = machine }));
            await ws.SendAsync(new ArraySegment<byte>(hello), WebSocketMessageType.Text, true, default);
        });
        _agents.Add(ws);
        Until(() => Free().Any(c => c.GetProperty("id").GetString() == id));
        return id;
    }

    /// Waits for async work whose continuations must not queue behind the blocked window thread.
    private static void OffTheWindowThread(Func<Task> work) => Task.Run(work).Wait();

    private void Uninstalling(string deviceId) => OffTheWindowThread(() =>
        ClientUninstall.TellServerAsync(_server.Origin, ContosoKey, new DeviceIdentity { DeviceId = deviceId }, TimeSpan.FromSeconds(10)));

    private List<JsonElement> Free() =>
        JsonDocument.Parse(_http.GetStringAsync(_server.Origin + "/control/free/contoso-free").Result).RootElement.EnumerateArray().ToList();

    private FreeInstallForm AddForm(Func<Task<int>> installer, bool installed = false)
    {
        var (brand, _) = Task.Run(() => Launcher.FetchBrandingAsync(new Launcher.Identity(_server.Origin, "contoso-free", ""))).Result;
        var form = new FreeInstallForm(brand!, "contoso-free", _server.Origin, installed) { Installer = installer };
        form.Show();
        return form;
    }

    private static string Add(FreeInstallForm form, string password, string again)
    {
        var boxes = new[] { "_pw", "_again" }.Select(n => Field<InputBox>(form, n)).ToArray();
        boxes[0].Box.Text = password;
        boxes[1].Box.Text = again;
        var go = Field<RoundButton>(form, "_go");
        go.PerformClick();
        Until(() => !Field<bool>(form, "_busy") && go.Enabled, 60);
        return Field<Label>(form, "_status").Text;
    }

    [Fact]
    public void AddingAComputerChecksThePasswordThenAsksTheServerBeforeInstalling()
    {
        var installs = 0;
        using var form = AddForm(() => { installs++; return Task.FromResult(0); });

        Assert.Equal(UnattendedPasswordDialog.Problem("short", "short"), Add(form, "short", "short"));

        // The plan's limit is reached: its sentence is shown and nothing is installed.
        var full = Enumerable.Range(1, 3).Select(i => Agent(ContosoKey, "FULL-" + i)).ToList();
        Assert.Equal("Contoso's free plan has room for 3 computers, and all of them are taken. Remove one from the console first.", Add(form, "", ""));
        Assert.Equal(0, installs);
        full.ForEach(Uninstalling);
    }

    [Fact]
    public void AnAddedComputerIsReachedAsChosenAndOneAddedAgainIsToBeConfirmed()
    {
        var machine = "PC-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        // What the installed service does: keep its identity and connect.
        Func<Task<int>> install = () =>
        {
            var id = Agent(ContosoKey, machine);
            Directory.CreateDirectory(Path.GetDirectoryName(DeviceIdentity.MachineFile)!);
            File.WriteAllText(DeviceIdentity.MachineFile, JsonSerializer.Serialize(new DeviceIdentity { DeviceId = id }, Json.Options));
            return Task.FromResult(0);
        };

        using (var form = AddForm(install))
            Assert.StartsWith("Done. " + Environment.MachineName + " is ready: connect to it from your console, and whoever is here is asked", Add(form, "", ""));
        var first = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(DeviceIdentity.MachineFile), Json.Options)!;
        Assert.Equal("attended only", Free().Single(c => c.GetProperty("id").GetString() == first.DeviceId).GetProperty("reached").GetString());

        // Uninstalled, the computer leaves the list; installed again it has a new identity.
        Uninstalling(first.DeviceId);
        Assert.Contains("\"removed\":true", _http.PostAsync(_server.Origin + "/api/device/removed", new StringContent(
            JsonSerializer.Serialize(new { tenantKey = ContosoKey, deviceId = first.DeviceId }), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        using (var form = AddForm(install, installed: true))
            Assert.StartsWith("Done. " + Environment.MachineName + " was on your list before, so confirm it is the same computer first", Add(form, "correct horse", "correct horse"));
        var again = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(DeviceIdentity.MachineFile), Json.Options)!;
        var listed = Free().Single(c => c.GetProperty("id").GetString() == again.DeviceId);
        Assert.Equal(("password", true), (listed.GetProperty("reached").GetString(), listed.GetProperty("awaitingConfirm").GetBoolean()));
    }

    [Fact]
    public void UninstallFromTheTrayAsksThenTellsTheServer()
    {
        File.Delete(Path.Combine(DeviceIdentity.UserDir, "device.json"));
        var form = new MainForm(new Branding
        {
            CompanyName = "Northwind Help", ProductName = "Northwind Remote Support", ServerUrl = _server.Origin, TenantKey = NorthwindKey,
        });
        form.Show();
        var id = DeviceIdentity.LoadOrCreate().DeviceId;
        Until(() => Field<Pill>(form, "_statusPill").Text == "● Connected — ready");
        string Sent() => _http.GetStringAsync(_server.Origin + "/control/devices/" + id + "/sent").Result;

        string asked = "";
        var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible) is not { } box) return;
            answer.Dispose();
            asked = box.Text;
            box.DialogResult = DialogResult.No;
        };
        answer.Start();
        form.UninstallFromWindows();
        Until(() => asked.Length > 0);
        Assert.Equal("Uninstall Northwind Remote Support", asked);
        Thread.Sleep(1000);
        Assert.DoesNotContain("clientUninstalling", Sent());

        answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible) is not { } box) return;
            answer.Dispose();
            box.DialogResult = DialogResult.Yes;
        };
        answer.Start();
        form.UninstallFromWindows();
        Until(() => Sent().Contains("\"type\":\"clientUninstalling\""), 30);
        Until(() => Field<CancellationTokenSource>(form, "_cts").IsCancellationRequested);
        Field<NotifyIcon>(form, "_tray").Dispose();
    }

    /// The tray app as installed (the build with its branding beside it), started under Mono as a user
    /// of its own; its device id once it has one.
    private (Process tray, string id) StartTray(string slug, string folder, params string[] args)
    {
        var bin = Path.Combine(StandInServer.Root, "RemoteSupport.Client", "bin", "Debug");
        Directory.CreateDirectory(Path.Combine(folder, "branding"));
        foreach (var f in Directory.GetFiles(bin).Where(f => !f.EndsWith(".pdb"))) File.Copy(f, Path.Combine(folder, Path.GetFileName(f)), true);
        File.WriteAllText(Path.Combine(folder, "branding", "brand.json"), _http.GetStringAsync(_server.Origin + "/download/" + slug + "/brand.json").Result);
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "RemoteSupport.Client.exe") + "\" " + string.Join(" ", args)) { UseShellExecute = false };
        psi.EnvironmentVariables["USER"] = "setup-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(folder, "user");
        var tray = Process.Start(psi)!;
        _started.Add(tray);
        var idFile = Path.Combine(folder, "user", "RemoteSupport", "device.json");
        Until(() => File.Exists(idFile) && new FileInfo(idFile).Length > 0, 60);
        return (tray, JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(idFile), Json.Options)!.DeviceId);
    }

    private JsonElement? Device(string id) =>
        JsonDocument.Parse(_http.GetStringAsync(_server.Origin + "/control/devices").Result).RootElement
            .EnumerateArray().Where(d => d.GetProperty("id").GetString() == id).Select(d => (JsonElement?)d).FirstOrDefault();

    /// The copy that a process started with --after it, found by its command line.
    private Process? StartedAfter(Process old) =>
        Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit))
            .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Replace('\0', ' ').Contains("--tray --after " + old.Id); } catch { return false; } })
            .Select(n => { try { return Process.GetProcessById(int.Parse(n)); } catch { return null; } }).FirstOrDefault(p => p is not null);

    [Fact]
    public void PushedBrandingRestartsTheTrayAppWithTheNewCompany()
    {
        // A second paid company on the server, whose branding is pushed to a copy of the first.
        var fabrikam = Directory.CreateDirectory(Path.Combine(_server.DataDir, "fabrikam-" + Guid.NewGuid().ToString("N").Substring(0, 6))).FullName;
        var brand = JsonNode.Parse(File.ReadAllText(Path.Combine(_server.DataDir, "northwind-help", "brand.json")))!;
        brand["companyName"] = "Fabrikam";
        brand["tenantKey"] = "fb-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(fabrikam, "brand.json"), brand.ToJsonString());

        var folder = Path.Combine(_dir, "installed");
        var (tray, id) = StartTray("northwind-help", folder, "--tray");
        Until(() => Device(id) is { } d && d.GetProperty("online").GetBoolean(), 60);
        var pushed = _http.PostAsync(_server.Origin + "/control/devices/" + id + "/branding", new StringContent(
            JsonSerializer.Serialize(new { slug = Path.GetFileName(fabrikam) }), Encoding.UTF8, "application/json")).Result;
        var hash = JsonDocument.Parse(pushed.Content.ReadAsStringAsync().Result).RootElement.GetProperty("hash").GetString();

        Process? again = null;
        Until(() => (again ??= StartedAfter(tray)) is not null, 60);
        _started.Add(again!);
        Assert.True(tray.WaitForExit(30000));
        Until(() => Device(id) is { } d && d.GetProperty("online").GetBoolean() && d.GetProperty("company").GetString() == Path.GetFileName(fabrikam), 60);
        Assert.Equal(hash, Device(id)!.Value.GetProperty("brandHash").GetString());
    }

    [Fact]
    public void ANewerExeOnDiskRestartsTheTrayApp()
    {
        var folder = Path.Combine(_dir, "updated");
        var (tray, id) = StartTray("northwind-help", folder, "--tray");
        Until(() => Device(id) is { } d && d.GetProperty("online").GetBoolean(), 60);

        // What an update leaves: a newer build in place of the exe; here the same one with a newer file version.
        var exe = Path.Combine(folder, "RemoteSupport.Client.exe");
        var bytes = File.ReadAllBytes(exe);
        var version = Encoding.Unicode.GetBytes("1.0.0.0");
        var at = IndexOf(bytes, version, IndexOf(bytes, Encoding.Unicode.GetBytes("FileVersion"), 0, last: true), last: false);
        Encoding.Unicode.GetBytes("1.0.0.9").CopyTo(bytes, at);
        File.Delete(exe);
        File.WriteAllBytes(exe, bytes);

        // The tray app looks once a minute.
        Process? again = null;
        Until(() => (again ??= StartedAfter(tray)) is not null, 100);
        _started.Add(again!);
        Assert.True(tray.WaitForExit(30000));
    }

    private static int IndexOf(byte[] data, byte[] what, int from, bool last)
    {
        var found = -1;
        for (var i = from; i <= data.Length - what.Length; i++)
        {
            if (!what.Where((b, k) => data[i + k] != b).Any()) { found = i; if (!last) break; }
        }
        return found;
    }

    [Fact]
    public void TheExeUnpacksWhatItCarriesAndStagesAnInstall()
    {
        var app = _server.NorthwindDownload(_dir);
        var unpacked = Path.Combine(_dir, "unpacked");
        Assert.Equal(0, StandInServer.RunClient(app, "RemoteSupport_northwind-help.exe", "--unpack", unpacked));
        foreach (var f in new[] { "RemoteSupport.Host.exe", "RemoteSupport.Agent.exe", "RemoteSupport.Agent.exe.config", "RemoteSupport.Shared.dll", "Uninstall-Client.ps1" })
            Assert.True(File.Exists(Path.Combine(unpacked, f)), f);
        Assert.False(File.Exists(Path.Combine(unpacked, "RemoteSupport.Client.exe")));

        var staged = Path.Combine(_dir, "Northwind Help", "Remote Support");
        Assert.Equal(0, StandInServer.RunClient(app, "RemoteSupport_northwind-help.exe", "--stage-install", staged));
        Assert.Equal(Directory.GetFiles(unpacked).Select(Path.GetFileName).Append("RemoteSupport.Client.exe").OrderBy(f => f),
            Directory.GetFiles(staged).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Equal(File.ReadAllBytes(Path.Combine(app, "RemoteSupport_northwind-help.exe")), File.ReadAllBytes(Path.Combine(staged, "RemoteSupport.Client.exe")));
        Assert.Equal("Northwind Help", Branding.LoadFrom(staged)!.CompanyName);
        Assert.True(Branding.LoadFrom(staged + "-setup")!.HasLogo);
    }
}
