using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RemoteSupport.Host;
using RemoteSupport.Shared;
using Xunit;

namespace RemoteSupport.Tests;

/// The Host program's jobs: its start, the consent question, and a session with the stand-in server
/// playing the technician (files both ways, a folder listing, the end); FramePacer's flow control.
[Collection("Windows")]
public class HostTests(StandInServer server)
{
    private const string NorthwindKey = "nw-5c1e8a93f27d4b60";
    private static readonly string HostExe = Path.Combine(StandInServer.Root, "RemoteSupport.Host", "bin", "Debug", "RemoteSupport.Host.exe");
    private readonly HttpClient _http = new();

    /// Runs RemoteSupport.Host.exe under Mono with its own home and temp folders; the process, running.
    private static Process StartHost(string home, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + HostExe + "\" " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            { UseShellExecute = false, RedirectStandardError = true };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["TMPDIR"] = home;
        var p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, e) => { lock (Said) Said.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        return p;
    }

    /// What the Hosts wrote to stderr (their trace), for a failing test's message.
    private static readonly StringBuilder Said = new();

    private static int Exit(Process p, int seconds = 20)
    {
        if (!p.WaitForExit(seconds * 1000)) { p.Kill(); throw new TimeoutException("the Host did not end: " + Said); }
        return p.ExitCode;
    }

    [Fact]
    public void TheArgumentsParseAsTheTrayAppAndTheAgentGiveThem()
    {
        // The tray app (HostSpawner): one argument to an element.
        var c = HostArgs.Parse(["--server", "ws://127.0.0.1:5181", "--session", "s1", "--token", "t1", "--consent", "ask", "--tech", "Sam Taylor", "--visitor", "Contoso Ltd"])!;
        Assert.Equal(("ws://127.0.0.1:5181", "s1", "t1", true, "Sam Taylor", "Contoso Ltd", false), (c.Server, c.Session, c.Token, c.AskConsent, c.Tech, c.Visitor, c.Notice));

        // The agent (AgentService.HostArguments): one command line, names quoted.
        var a = HostArgs.Parse(["--server wss://support.example --session s2 --token t2 --consent auto --tech \"Sam O'Neil\" --visitor \"Fabrikam, Inc\" --notice"])!;
        Assert.Equal(("wss://support.example", "s2", "t2", false, "Sam O'Neil", "Fabrikam, Inc", true), (a.Server, a.Session, a.Token, a.AskConsent, a.Tech, a.Visitor, a.Notice));
        Assert.Equal(["a b", "c\\", "d\"e", "\\\\f"], HostArgs.Split("\"a b\" \"c\\\\\" d\\\"e \\\\f"));

        // Without a token, or with another consent mode, there is no session to serve: exit 2.
        Assert.Null(HostArgs.Parse(["--server", "ws://x", "--session", "s", "--consent", "ask"]));
        Assert.Null(HostArgs.Parse(["--server", "ws://x", "--session", "s", "--token", "t", "--consent", "maybe"]));
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-host-" + Guid.NewGuid().ToString("N"))).FullName;
        Assert.True(2 == Exit(StartHost(home, "--server", "ws://127.0.0.1:1", "--session", "s")), Said.ToString());

        // The selection helper answers into its file (here: why Explorer could not be asked), or exits 3.
        var answer = Path.Combine(home, "selection.json");
        Assert.Equal(ExplorerSelection.HelperOk, Exit(StartHost(home, "--get-selection", answer)));
        Assert.Contains("Explorer could not be asked", JsonSerializer.Deserialize<ExplorerSelection.Answer>(File.ReadAllText(answer))!.Why);
        Assert.Equal(ExplorerSelection.HelperCrashed, Exit(StartHost(home, "--get-selection", Path.Combine(home, "no", "such", "dir", "a.json"))));
    }

    private static (ConsentAnswer, bool) Ask(int seconds, CancellationToken withdrawn, string visitor = "") =>
        ((ConsentAnswer, bool))typeof(HostArgs).Assembly.GetType("RemoteSupport.Host.ConsentPrompt")!.GetMethod("Ask")!
            .Invoke(null, [new Branding { CompanyName = "Northwind Help" }, "Sam Taylor", seconds, withdrawn, visitor])!;

    /// Does what the person would in the consent question when it shows.
    private static void WhenAsked(Action<Form> answer) => Task.Run(() =>
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(50))
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "ConsentForm" && f.Visible) is { } form)
            {
                form.BeginInvoke(new Action(() => answer(form)));
                return;
            }
    });

    [Fact]
    public void TheConsentQuestionIsAllowedDeclinedTimedOutOrWithdrawn()
    {
        WhenAsked(f => { FindCheck(f).Checked = true; ((IButtonControl)f.AcceptButton!).PerformClick(); });
        Assert.Equal((ConsentAnswer.Allowed, true), Ask(30, default, "Contoso Ltd"));

        WhenAsked(f => ((IButtonControl)f.CancelButton!).PerformClick());
        Assert.Equal((ConsentAnswer.Declined, false), Ask(30, default));

        var started = DateTime.UtcNow;
        Assert.Equal((ConsentAnswer.TimedOut, false), Ask(1, default));
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 5, 15);   // never shorter than 5 s

        using var withdraw = new CancellationTokenSource();
        WhenAsked(_ => withdraw.Cancel());
        Assert.Equal((ConsentAnswer.Withdrawn, false), Ask(30, withdraw.Token));
    }

    private static CheckBox FindCheck(Control c) =>
        c as CheckBox ?? c.Controls.Cast<Control>().Select(FindCheck).FirstOrDefault(x => x is not null)!;

    private string Tech(string id, string route, object? body = null) =>
        _http.PostAsync(server.Origin + "/control/devices/" + id + "/" + route,
            new StringContent(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;

    private JsonElement HostState(string id) =>
        JsonDocument.Parse(_http.GetStringAsync(server.Origin + "/control/devices/" + id + "/host").Result).RootElement;

    [Fact]
    public void ASessionTakesFilesBothWaysListsAFolderAndEnds()
    {
        // A tray app's link, for which the technician starts a session.
        File.Delete(Path.Combine(DeviceIdentity.UserDir, "device.json"));
        var link = new DeviceLink(BrandUtil.WsBase(server.Origin), DeviceIdentity.LoadOrCreate(), DeviceRole.Client, NorthwindKey);
        using var stop = new CancellationTokenSource();
        _ = link.RunAsync(stop.Token);
        TrayTests.Until(() => link.Connected);
        var id = DeviceIdentity.LoadOrCreate().DeviceId;
        var start = JsonDocument.Parse(Tech(id, "session/start", new { technicianName = "Sam Taylor" })).RootElement;
        string[] Args(string token) => ["--server", BrandUtil.WsBase(server.Origin), "--session", start.GetProperty("sessionId").GetString()!,
            "--token", token, "--consent", "auto", "--tech", "Sam Taylor", "--notice"];
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-host-" + Guid.NewGuid().ToString("N"))).FullName;

        // A Host with another token is refused and ends.
        Assert.Equal(1, Exit(StartHost(home, Args("not-the-token"))));

        var host = StartHost(home, Args(start.GetProperty("hostToken").GetString()!));
        TrayTests.Until(() => HostState(id).GetProperty("consent").ValueKind == JsonValueKind.String);
        Assert.Equal("Allowed", HostState(id).GetProperty("consent").GetString());
        // No screen to capture here: said so, and the session goes on.
        TrayTests.Until(() => HostState(id).GetProperty("captureErrors").GetArrayLength() > 0 || HostState(id).GetProperty("frames").GetInt64() > 0);

        // A file to the computer in pieces, into Downloads; a second of that name is kept beside it; an empty one.
        var downloads = Path.Combine(home, "Downloads");
        var done = JsonDocument.Parse(Tech(id, "host/file-to-computer", new { name = "notes.txt", text = "hello from the technician", chunk = 4 })).RootElement;
        Assert.True(done.GetProperty("ok").GetBoolean());
        Assert.Equal("hello from the technician", File.ReadAllText(Path.Combine(downloads, "notes.txt")));
        done = JsonDocument.Parse(Tech(id, "host/file-to-computer", new { name = "notes.txt", text = "again" })).RootElement;
        Assert.Equal(Path.Combine(downloads, "notes (1).txt"), done.GetProperty("savedPath").GetString());
        done = JsonDocument.Parse(Tech(id, "host/file-to-computer", new { name = "empty.log", text = "" })).RootElement;
        Assert.True(done.GetProperty("ok").GetBoolean());
        Assert.Equal(0, new FileInfo(Path.Combine(downloads, "empty.log")).Length);

        // The folder listed; a folder that is not there says why.
        var list = JsonDocument.Parse(Tech(id, "host/list", new { path = downloads })).RootElement;
        Assert.Equal(["empty.log", "notes (1).txt", "notes.txt"], list.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("name").GetString()).OrderBy(n => n, StringComparer.Ordinal));
        Assert.NotNull(JsonDocument.Parse(Tech(id, "host/list", new { path = Path.Combine(home, "nowhere") })).RootElement.GetProperty("error").GetString());

        // A file from the computer (bigger than one piece), and one that is not there.
        var big = new byte[150_000];
        new Random(7).NextBytes(big);
        File.WriteAllBytes(Path.Combine(home, "big.bin"), big);
        var fetched = JsonDocument.Parse(Tech(id, "host/fetch", new { path = Path.Combine(home, "big.bin") })).RootElement;
        Assert.True(fetched.GetProperty("ok").GetBoolean());
        Assert.Equal(big, Convert.FromBase64String(fetched.GetProperty("base64").GetString()!));
        fetched = JsonDocument.Parse(Tech(id, "host/fetch", new { path = Path.Combine(home, "missing.txt") })).RootElement;
        Assert.Equal("File not found", fetched.GetProperty("error").GetString());

        // The technician ends the session: the Host closes its link and exits.
        Tech(id, "session/end");
        Assert.Equal(0, Exit(host));
        Assert.False(HostState(id).GetProperty("connected").GetBoolean());
        stop.Cancel();
    }

    [Fact]
    public void ThePacerHoldsFramesOnAFullWindowAndCapsTheBitrate()
    {
        var p = new FramePacer();
        p.OnSent(10_000, 1000);
        p.OnAck(1, 1010);                       // the first acknowledgement only starts the counting
        Assert.True(p.MaySend(1020));
        p.OnSent(10_000, 1020);
        Assert.True(p.MaySend(1021));
        p.OnSent(10_000, 1021);
        Assert.False(p.MaySend(1022));          // 20 000 bytes out, more than the 12 KB window

        p.OnAck(3, 1060);                       // both delivered: 400 000 B/s on a full line, 39 ms round trip
        Assert.True(p.MaySend(1061));
        Assert.Equal(23_400, p.WindowBytes);
        Assert.Equal(2_560_000, p.BitrateCap(1100, 3_000_000));   // 80 % of the line, while frames are held
        Assert.Equal(2_560_000, p.BitrateCap(1300, 3_000_000));   // no change within half a second
        Assert.Equal(2_816_000, p.BitrateCap(1700, 3_000_000));   // no longer held: up by a tenth
        Assert.Equal(0, p.BitrateCap(2300, 3_000_000));           // back at the quality's rate: no cap

        p.OnSent(10_000, 2400);
        Assert.True(p.MaySend(8500));           // over 6 s without an acknowledgement: the link starts over
        Assert.False(p.Active);
    }
}
