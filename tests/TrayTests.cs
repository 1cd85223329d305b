using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RemoteSupport.Client;
using RemoteSupport.Shared;
using RemoteSupport.UI;
using Xunit;

namespace RemoteSupport.Tests;

/// The tray app's jobs, driven through its window and menu, with the stand-in server playing the technician.
[Collection("Windows")]
public class TrayTests : IDisposable
{
    private const string NorthwindKey = "nw-5c1e8a93f27d4b60";
    private readonly StandInServer _server;
    private readonly HttpClient _http = new();
    private readonly MainForm _form;
    private readonly string _id;
    private readonly List<MainForm> _forms = new();

    public TrayTests(StandInServer server)
    {
        _server = server;
        WindowThreadAttribute.Take();
        File.Delete(Path.Combine(DeviceIdentity.UserDir, "device.json"));   // a computer of its own for each test
        _form = Open(NorthwindKey);
        _id = DeviceIdentity.LoadOrCreate().DeviceId;
        Until(() => Status(_form) == "● Connected — ready");
    }

    /// A Host program that only writes down how it was started; the client starts it for a session.
    private string FakeHost()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-host-" + Guid.NewGuid().ToString("N"))).FullName;
        var host = Path.Combine(dir, "RemoteSupport.Host");
        File.WriteAllText(host, "#!/bin/sh\necho \"$@\" > \"" + dir + "/args\"\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + host + "\"")!.WaitForExit();
        Spawner.SetValue(null, dir);
        return dir;
    }

    private static readonly PropertyInfo Spawner = typeof(MainForm).Assembly.GetType("RemoteSupport.Client.HostSpawner")!.GetProperty("Directory")!;
    private static readonly object HostHome = Spawner.GetValue(null);

    public void Dispose()
    {
        Spawner.SetValue(null, HostHome);
        foreach (var f in _forms)
        {
            Field<CancellationTokenSource>(f, "_cts").Cancel();
            Field<NotifyIcon>(f, "_tray").Dispose();
            f.Dispose();
        }
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
    }

    private MainForm Open(string tenantKey)
    {
        var f = new MainForm(new Branding
        {
            CompanyName = "Northwind Help", ProductName = "Northwind Remote Support",
            ServerUrl = _server.Origin, TenantKey = tenantKey, RequireConsent = true,
        });
        _forms.Add(f);
        f.Show();
        return f;
    }

    internal static void Until(Func<bool> done, double seconds = 15, Func<string>? state = null)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(20))
        {
            Application.DoEvents();
            if (done()) return;
        }
        Assert.True(done(), "waited " + seconds + " s in vain; " + state?.Invoke());
    }

    internal static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    private static T Find<T>(Control root, Func<T, bool> which) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && which(t) ? t : Find(c, which)).FirstOrDefault(c => c is not null)!;

    private static string Status(MainForm f) => Field<Pill>(f, "_statusPill").Text;
    private string Log => Field<RichTextBox>(_form, "_chatLog").Text;
    private ToolStripItem Menu(string starts) =>
        Field<NotifyIcon>(_form, "_tray").ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(starts));

    /// Does what a person would in the next dialog of that kind to open (they open modally).
    private static void WhenOpen<TForm>(Action<TForm> act) where TForm : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible) is not { } open) return;
            timer.Dispose();
            act(open);
        };
        timer.Start();
    }

    private string Tech(string route, object? body = null) =>
        _http.PostAsync(_server.Origin + "/control/devices/" + _id + "/" + route,
            new StringContent(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json")).Result
            .Content.ReadAsStringAsync().Result;

    private JsonElement Device() =>
        JsonDocument.Parse(_http.GetStringAsync(_server.Origin + "/control/devices").Result).RootElement
            .EnumerateArray().First(d => d.GetProperty("id").GetString() == _id);

    private string Sent() => _http.GetStringAsync(_server.Origin + "/control/devices/" + _id + "/sent").Result;

    [Fact]
    public void TheStatusShowsTheLinkAndTheServersRefusal()
    {
        var refused = Open("no-such-tenant");
        Until(() => Status(refused).Contains("does not know the company"));
        Assert.Equal("● The support server does not know the company this copy belongs to. Ask your IT company for a new copy.", Status(refused));
        Assert.False(Field<RoundButton>(refused, "_requestBtn").Enabled);
        Assert.True(Field<RoundButton>(_form, "_requestBtn").Enabled);
    }

    [Fact]
    public void ARequestRingsUntilCancelledOrAccepted()
    {
        void Request() => WhenOpen<RequestDialog>(d =>
        {
            Field<InputBox>(d, "_subject").Value = "The printer is offline";
            Find<RoundButton>(d, b => b.Text == "Request Now").PerformClick();
        });
        var button = Field<RoundButton>(_form, "_requestBtn");

        Request();
        button.PerformClick();
        Until(() => Device().GetProperty("call").ValueKind == JsonValueKind.Object);
        Assert.Equal("ringing", Device().GetProperty("call").GetProperty("status").GetString());
        Assert.Equal("The printer is offline", Device().GetProperty("call").GetProperty("subject").GetString());
        Assert.True(Device().GetProperty("call").GetProperty("screenshotBytes").GetInt32() > 0);
        Assert.Equal("Cancel Request", button.Text);

        button.PerformClick();
        Until(() => Device().GetProperty("call").ValueKind == JsonValueKind.Null);
        Assert.Contains("Support request cancelled.", Log);

        Request();
        button.PerformClick();
        Until(() => Status(_form) == "● Ringing technicians…");
        Tech("accept", new { technician = "Sam Taylor" });
        Until(() => Log.Contains("Sam Taylor accepted your request."));
        Assert.Equal("● Connected — ready", Status(_form));
    }

    [Fact]
    public void ChatGoesBothWays()
    {
        Field<InputBox>(_form, "_chatInput").Value = "Hello, the printer again";
        Find<RoundButton>(_form, b => b.Text == "Send").PerformClick();
        Until(() => Log.Contains("You: Hello, the printer again"));

        Tech("chat", new { text = "On my way", from = "Sam" });
        Until(() => Log.Contains("Sam: On my way"));
        Assert.True(Field<ChatPopup>(_form, "_chat").Visible);
    }

    [Fact]
    public void ASessionStartsTheHostAndIsToldToTheEnd()
    {
        var dir = FakeHost();
        var start = JsonDocument.Parse(Tech("session/start", new { technicianName = "Sam", askConsent = false })).RootElement;
        Until(() => File.Exists(Path.Combine(dir, "args")) && File.ReadAllText(Path.Combine(dir, "args")).Length > 0);
        Assert.Equal($"--server {BrandUtil.WsBase(_server.Origin)} --session {start.GetProperty("sessionId").GetString()} " +
                     $"--token {start.GetProperty("hostToken").GetString()} --consent ask --tech Sam",
            File.ReadAllText(Path.Combine(dir, "args")).Trim());
        Assert.True(Field<SessionBanner>(_form, "_banner").Visible);
        Assert.Equal("● Support session in progress", Status(_form));

        Tech("files", new { toComputer = true, name = "driver.zip", folder = "C:\\Users\\alex\\Downloads" });
        Tech("recording", new { on = true, by = "Sam" });
        Tech("audio", new { listening = true });
        Until(() => Log.Contains("Sam has started listening to this computer's sound."));
        Assert.Contains("driver.zip", Log);
        Assert.Contains("Sam started recording this session.", Log);
        Assert.Equal("● Support session — your sound is being heard", Status(_form));

        Tech("session/end");
        Until(() => Log.Contains("The support session has ended."));
        Assert.Equal("● Connected — ready", Status(_form));
    }

    [Fact]
    public void TheMicrophoneQuestionIsAnswered()
    {
        FakeHost();
        Tech("session/start", new { technicianName = "Sam", askConsent = false });
        Until(() => Status(_form) == "● Support session in progress");
        Tech("voice", new { call = true, mic = "asking", technicians = "Sam" });
        Until(() => Application.OpenForms.OfType<MicQuestion>().Any(f => f.Visible));

        Find<RoundButton>(Application.OpenForms.OfType<MicQuestion>().First(), b => b.Text == "Use my microphone").PerformClick();

        Until(() => Log.Contains("Your microphone is on. Sam can hear you."));
        Assert.Contains("\"type\":\"voiceMicAnswer\",\"allow\":true", Sent());
    }

    [Fact]
    public void UnattendedAccessIsAllowedForAPeriodWithAPassword()
    {
        // The agent service of this computer, online: the switch can then be used.
        var agent = new DeviceLink(BrandUtil.WsBase(_server.Origin), new DeviceIdentity { DeviceId = _id + "-agent" }, DeviceRole.Agent, NorthwindKey);
        using var stop = new CancellationTokenSource();
        _ = agent.RunAsync(stop.Token);
        var box = Field<CheckBox>(_form, "_unattendedBox");
        Until(() => box.Enabled);

        WhenOpen<UnattendedAllowDialog>(d => Find<RoundButton>(d, b => b.Text == "Allow").PerformClick());
        box.Checked = true;
        Until(() => Log.Contains("Unattended access is ON"));
        Assert.Contains("\"type\":\"setUnattended\",\"on\":true,\"minutes\":60", Sent());
        Assert.Matches(@"until \d\d:\d\d (today|tomorrow)", Log);
        Assert.Contains("can connect when nobody is at this computer.", Field<Label>(_form, "_unattendedNote").Text);

        WhenOpen<UnattendedPasswordDialog>(d =>
        {
            Field<InputBox>(d, "_pw").Value = "correct horse";
            Field<InputBox>(d, "_again").Value = "correct horse";
            Find<RoundButton>(d, b => b.Text == "Save").PerformClick();
        });
        Menu("Unattended password").PerformClick();
        Until(() => Log.Contains("An unattended password is set"));
        Assert.Contains("if they type the password set here", Field<Label>(_form, "_unattendedNote").Text);

        box.Checked = false;
        Until(() => Log.Contains("Unattended access is off — technicians can only connect when you ask for support.")
                    && Device().GetProperty("unattended").GetProperty("on").GetBoolean() == false);
        stop.Cancel();
    }

    [Fact]
    public void AnOutsiderCodeIsMadeShownAndStopped()
    {
        Until(() => Menu("Let someone else connect").Available);
        Menu("Let someone else connect").PerformClick();
        var dialog = Application.OpenForms.OfType<OutsiderCodeDialog>().Single();
        void Make()
        {
            Field<InputBox>(dialog, "_for").Value = "Smith & Co Accountants";
            Find<RoundButton>(dialog, b => b.Text == "Make a code").PerformClick();
            Until(() => Regex.IsMatch(Field<Label>(dialog, "_code").Text, @"^\d{3} \d{3} \d{3}$"));
        }

        Make();
        var code = Device().GetProperty("outsiderCode").GetProperty("code").GetString()!;
        Assert.Equal(OutsiderAccess.Format(code), Field<Label>(dialog, "_code").Text);
        Assert.Contains("A code was made for Smith & Co Accountants.", Log);
        Assert.Contains(OutsiderAccess.Format(code), Field<string>(dialog, "_message"));

        // Used once, the code is gone.
        Tech("outsider-joined", new { left = false });
        Until(() => Field<Label>(dialog, "_codeUntil").Text == "This code no longer works.");
        Assert.Contains("Smith & Co Accountants has connected to this computer with the code you gave them.", Log);

        Find<RoundButton>(dialog, b => b.Text == "Make a new code").PerformClick();
        Make();
        Find<RoundButton>(dialog, b => b.Text == "Stop this code").PerformClick();
        Until(() => Device().GetProperty("outsiderCode").ValueKind == JsonValueKind.Null);
        Assert.True(dialog.IsDisposed);
    }

    [Fact]
    public void TheWindowComesBackAndExitSaysGoodbye()
    {
        _form.Hide();
        _form.OpenFromShortcut();
        Until(() => _form.Visible);

        Menu("Exit").PerformClick();
        Until(() => Sent().Contains("\"type\":\"closing\""));
        Assert.False(Field<NotifyIcon>(_form, "_tray").Visible);
        // Exit ends with Application.Exit: let it run within this test, not in the next one's window.
        Until(() => Field<CancellationTokenSource>(_form, "_cts").IsCancellationRequested);
    }
}

/// The rules the tray app's jobs rest on.
[Collection("Windows")]
public class TrayRuleTests
{
    [Fact]
    public void UnattendedPeriodsAreSaidPlainly()
    {
        var now = new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Local);
        Assert.Equal("until 17:00 today", UnattendedPeriods.Describe(new DateTimeOffset(now.AddHours(7)).ToUniversalTime(), now));
        Assert.Equal("until tomorrow 09:30", UnattendedPeriods.Describe(new DateTimeOffset(now.AddHours(23.5)).ToUniversalTime(), now));
        Assert.StartsWith("until Tue 22 Dec", UnattendedPeriods.Describe(new DateTimeOffset(now.AddDays(4)).ToUniversalTime(), now));
    }

    [Fact]
    public void OutsiderCodesAreGroupedAndNeedSomeoneToBeFor()
    {
        Assert.Equal("761 244 252", OutsiderAccess.Format("761244252"));
        Assert.Equal("", OutsiderAccess.ForProblem("Smith & Co Accountants"));
        Assert.NotEqual("", OutsiderAccess.ForProblem(" "));
        Assert.NotEqual("", OutsiderAccess.ForProblem("123"));

        var text = OutsideHelpMessage.Text(OutsideHelpMessage.WebBase("wss://help.example.com/ws"), "761244252", "Smith & Co", "Ada", "");
        Assert.Contains("761 244 252", text);
        Assert.Contains("https://help.example.com/join", text);
        Assert.StartsWith("https://wa.me/?text=Hello%20Smith%20%26%20Co", OutsideHelpMessage.WhatsAppUrl(text));
        Assert.Contains("&body=Hello%20Smith%20%26%20Co", OutsideHelpMessage.MailUrl(text));
    }

    [Fact]
    public void TheUnattendedPasswordNeedsEightCharactersTwice()
    {
        Assert.Equal("", UnattendedPasswordDialog.Problem("correct horse", "correct horse"));
        Assert.Contains("8 characters", UnattendedPasswordDialog.Problem("short", "short"));
        Assert.Contains("not the same", UnattendedPasswordDialog.Problem("correct horse", "correct house"));
    }

    [Fact]
    public void TheLinkReconnectsAfterTheServerDrops()
    {
        var first = new StandInServer();
        var link = new DeviceLink(BrandUtil.WsBase(first.Origin), new DeviceIdentity { DeviceId = Guid.NewGuid().ToString("N") }, DeviceRole.Client, "nw-5c1e8a93f27d4b60");
        var changes = new List<bool>();
        link.OnConnectedChanged += c => { lock (changes) changes.Add(c); };
        using var stop = new CancellationTokenSource();
        _ = link.RunAsync(stop.Token);
        TrayTests.Until(() => link.Connected);

        first.Dispose();
        TrayTests.Until(() => !link.Connected);
        using var second = new StandInServer(first.Origin);
        TrayTests.Until(() => link.Connected, 40);
        stop.Cancel();
        lock (changes) Assert.Equal(new[] { true, false, true }, changes);
    }
}
