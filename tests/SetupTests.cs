using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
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

    // Where the agent service keeps its identity, which the free plan's steps wait for.
    private static readonly string AgentIdentity = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteSupport", "device.json");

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
        File.Delete(AgentIdentity);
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
            Directory.CreateDirectory(Path.GetDirectoryName(AgentIdentity)!);
            File.WriteAllText(AgentIdentity, JsonSerializer.Serialize(new DeviceIdentity { DeviceId = id }, Json.Options));
            return Task.FromResult(0);
        };

        using (var form = AddForm(install))
            Assert.StartsWith("Done. " + Environment.MachineName + " is ready: connect to it from your console, and whoever is here is asked", Add(form, "", ""));
        var first = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(AgentIdentity), Json.Options)!;
        Assert.Equal("attended only", Free().Single(c => c.GetProperty("id").GetString() == first.DeviceId).GetProperty("reached").GetString());

        // Uninstalled, the computer leaves the list; installed again it has a new identity.
        Uninstalling(first.DeviceId);
        Assert.Contains("\"removed\":true", _http.PostAsync(_server.Origin + "/api/device/removed", new StringContent(
            JsonSerializer.Serialize(new { tenantKey = ContosoKey, deviceId = first.DeviceId }), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        using (var form = AddForm(install, installed: true))
            Assert.StartsWith("Done. " + Environment.MachineName + " was on your list before, so confirm it is the same computer first", Add(form, "correct horse", "correct horse"));
        var again = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(AgentIdentity), Json.Options)!;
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
}
