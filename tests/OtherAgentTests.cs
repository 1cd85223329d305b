extern alias agent;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using agent::RemoteSupport.Agent;
using Xunit;

namespace RemoteSupport.Tests;

/// The rules the agent window's version rests on that run off Windows: the desktop session's
/// lease, cap, frame window and input queue, resuming, session choice, the SAS policy, signed
/// updates and the restart grant.
public class OtherAgentTests
{
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    private sealed class Clock
    {
        public long Tick = 1_000_000;
        public DateTimeOffset Utc = new(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);
    }

    private static DesktopSession Session(Clock clock, bool control = true, bool frameAck = false, Action<JsonElement>? input = null, DateTimeOffset? expires = null) =>
        new(control, frameAck, expires ?? clock.Utc.AddHours(1), () => true, input ?? (_ => { }), () => { }, () => clock.Tick, () => clock.Utc);

    [Fact]
    public void DesktopSessionLastsWhileLeasesComeAndNoLongerThanEightHours()
    {
        var clock = new Clock();
        var session = Session(clock);
        clock.Tick += 11_000;
        Assert.Null(session.Failure);
        session.Handle(Json("""{"type":"lease"}"""));
        clock.Tick += 11_000;
        Assert.Null(session.Failure);
        clock.Tick += 1_001;
        Assert.Equal("lease_expired", session.Failure);
        Assert.Throws<DesktopSessionException>(() => session.Handle(Json("""{"type":"lease"}""")));

        // A server's expiry past eight hours is held to eight.
        var capped = Session(clock, expires: clock.Utc.AddDays(2));
        clock.Utc = clock.Utc.AddHours(8).AddSeconds(-1);
        capped.Handle(Json("""{"type":"lease"}"""));
        Assert.Null(capped.Failure);
        clock.Utc = clock.Utc.AddSeconds(1);
        Assert.Equal("lease_expired", capped.Failure);
    }

    [Fact]
    public void FramesWaitForAcknowledgementsTwoAtATime()
    {
        var clock = new Clock();
        var session = Session(clock, frameAck: true);
        session.FrameSent();
        clock.Tick += 40;
        session.FrameSent();
        Assert.False(session.CanCapture);
        clock.Tick += 60;
        session.Handle(Json("""{"type":"frame_ack","sequence":1}"""));
        Assert.True(session.CanCapture);
        Assert.Equal(100, session.FrameRoundTripMs);
        // An acknowledgement must move forward and name a frame sent.
        Assert.Throws<InvalidDataException>(() => session.Handle(Json("""{"type":"frame_ack","sequence":1}""")));
        Assert.Throws<InvalidDataException>(() => session.Handle(Json("""{"type":"frame_ack","sequence":3}""")));
        session.Handle(Json("""{"type":"lease"}"""));
        clock.Tick += 10_001;
        Assert.Equal("connection_failed", session.Failure);

        var plain = Session(new Clock());
        plain.FrameSent();
        plain.FrameSent();
        plain.FrameSent();
        Assert.True(plain.CanCapture);
    }

    [Fact]
    public void InputRunsInOrderOnItsOwnThreadAndStopsTheSessionWhenItFallsBehind()
    {
        var clock = new Clock();
        var applied = new List<string>();
        var gate = new ManualResetEventSlim();
        var session = Session(clock, input: m =>
        {
            lock (applied) applied.Add(m.GetProperty("type").GetString() + ":" + (m.TryGetProperty("x", out var x) ? x.GetInt32() : m.TryGetProperty("code", out var c) ? c.GetInt32() : 0));
            gate.Wait(5000);
        });
        Exception? failure = null;
        Task Failed(Exception e) { failure = e; return Task.CompletedTask; }

        session.PostInput(Json("""{"type":"key","action":"down","code":65}"""), Failed);
        SpinWait.SpinUntil(() => { lock (applied) return applied.Count == 1; }, 5000);
        // While the first is applied, moves in a row keep only the last.
        session.PostInput(Json("""{"type":"pointer","action":"move","x":1,"y":1}"""), Failed);
        session.PostInput(Json("""{"type":"pointer","action":"move","x":2,"y":1}"""), Failed);
        session.PostInput(Json("""{"type":"key","action":"up","code":65}"""), Failed);
        gate.Set();
        Assert.True(session.InputIdle.Wait(5000));
        Assert.Equal(["key:65", "pointer:2", "key:65"], applied);

        Assert.Throws<InvalidDataException>(() => Session(clock, control: false).PostInput(Json("""{"type":"key","action":"down","code":65}"""), Failed));

        // Input queued more than two seconds ago ends the session.
        gate.Reset();
        applied.Clear();
        session.PostInput(Json("""{"type":"key","action":"down","code":66}"""), Failed);
        SpinWait.SpinUntil(() => { lock (applied) return applied.Count == 1; }, 5000);
        session.PostInput(Json("""{"type":"key","action":"up","code":66}"""), Failed);
        clock.Tick += 2_001;
        gate.Set();
        Assert.True(session.InputIdle.Wait(5000));
        Assert.Equal("input_backlog", Assert.IsType<DesktopSessionException>(failure).ReasonCode);
        Assert.Equal("input_backlog", session.Failure);

        // More than 64 waiting inputs end it too.
        gate.Reset();
        var entered = 0;
        var busy = Session(clock, input: _ => { Interlocked.Increment(ref entered); gate.Wait(5000); });
        busy.PostInput(Json("""{"type":"key","action":"down","code":67}"""), Failed);
        SpinWait.SpinUntil(() => Volatile.Read(ref entered) == 1, 5000);
        for (var i = 0; i < 64; i++) busy.PostInput(Json("""{"type":"key","action":"down","code":67}"""), Failed);
        Assert.Equal("input_backlog", Assert.Throws<DesktopSessionException>(() => busy.PostInput(Json("""{"type":"key","action":"up","code":67}"""), Failed)).ReasonCode);
        gate.Set();
        busy.Stop();
    }

    [Fact]
    public void ADroppedSessionMayResumeForAMinuteWithinItsExpiry()
    {
        var now = new DateTimeOffset(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);
        var permission = new ReconnectPermission(new string('s', 43), new string('t', 43), now.AddMinutes(30));
        Assert.False(permission.CanRetry(1_000, now, true));
        permission.Begin(1_000);
        Assert.True(permission.CanRetry(60_999, now, true));
        Assert.False(permission.CanRetry(5_000, now, false));
        Assert.False(permission.CanRetry(5_000, now.AddMinutes(30), true));
        // A second drop while still resuming keeps the first one's window.
        permission.Begin(30_000);
        Assert.False(permission.CanRetry(61_000, now, true));
        permission.Resumed();
        permission.Begin(100_000);
        Assert.True(permission.CanRetry(150_000, now, true));
    }

    [Fact]
    public void TheServedSessionIsThePreferredOneOrTheOneClearlySignedIn()
    {
        SessionSnapshot S(int id, int state, bool console, bool user) => new(id, state, console, user, false);
        var console = S(1, 0, true, true);
        var remote = S(2, 0, false, true);
        Assert.Equal(remote, SessionPolicy.Select([console, remote], 2));
        Assert.Equal(console, SessionPolicy.Select([console, remote], 7));
        Assert.Equal(remote, SessionPolicy.Select([S(1, 1, true, false), remote], 1));
        Assert.Null(SessionPolicy.Select([S(1, 1, true, false), remote, S(3, 0, false, true)], 1));
        Assert.Null(SessionPolicy.Select([S(1, 4, true, true)], 0));
    }

    [Fact]
    public void SoftwareSasIsAllowedForOneSendWhereNoPolicyIsSetAndRefusedWhereItIsBlocked()
    {
        var path = @"Software\RemoteSupport.Tests\" + Guid.NewGuid().ToString("N");
        Registry.CurrentUser.CreateSubKey(path)!.Dispose();
        try
        {
            ISasPolicyStore? Open(bool writable) => RegistrySasPolicyStore.Open(RegistryHive.CurrentUser, path, writable);
            object? Value() { using var key = Registry.CurrentUser.OpenSubKey(path)!; return key.GetValue("SoftwareSASGeneration"); }
            void Set(object value) { using var key = Registry.CurrentUser.OpenSubKey(path, true)!; key.SetValue("SoftwareSASGeneration", value, RegistryValueKind.DWord); }

            Assert.Equal(SasAvailability.Automatic, SasPolicy.Probe(Open));
            object? during = null;
            SasPolicy.Send(Open, () => true, () => during = Value());
            Assert.Equal(1, during);
            Assert.Null(Value());

            Assert.Throws<UnauthorizedAccessException>(() => SasPolicy.Send(Open, () => false, () => during = "sent"));
            Assert.Equal(1, during);

            Set(0);
            Assert.Equal(SasAvailability.Blocked, SasPolicy.Probe(Open));
            Assert.Throws<UnauthorizedAccessException>(() => SasPolicy.Send(Open, () => true, () => during = "sent"));
            Assert.Equal(1, during);

            Set(3);
            Assert.Equal(SasAvailability.Allowed, SasPolicy.Probe(Open));
            SasPolicy.Send(Open, () => true, () => during = Value());
            Assert.Equal(3, during);
            Assert.Equal(3, Value());

            Assert.Equal(SasAvailability.Unavailable, SasPolicy.Probe(w => RegistrySasPolicyStore.Open(RegistryHive.CurrentUser, path + @"\missing", w)));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(path, false); }
    }

    private static string Pem(RSA rsa) =>
        "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END PUBLIC KEY-----\n";

    [Fact]
    public void OnlyASignedManifestOfTheAgentForWindowsX64IsTaken()
    {
        using var rsa = new RSACryptoServiceProvider(3072);
        var pem = Pem(rsa);
        var hash = new string('a', 64);
        byte[] Manifest(string body) => Encoding.UTF8.GetBytes(body);
        byte[] Sign(byte[] data) => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        string Body(string version = "0.4.0", string min = "0.3.22", long size = 4096, string sha = "", string extra = "") =>
            $$"""{"schema":1,"product":"AlviLor.Agent","platform":"windows-x64","version":"{{version}}","minVersion":"{{min}}","size":{{size}},"sha256":"{{(sha == "" ? hash : sha)}}"{{extra}}}""";

        var good = Manifest(Body());
        Assert.Equal(new UpdateManifest("0.4.0", "0.3.22", 4096, hash), UpdatePolicy.Verify(good, Sign(good), pem));
        Assert.Equal(64, UpdatePolicy.Fingerprint(pem).Length);

        var forged = Sign(good);
        forged[10] ^= 1;
        Assert.Throws<InvalidDataException>(() => UpdatePolicy.Verify(good, forged, pem));
        foreach (var body in new[] { Body(extra: ",\"note\":1"), Body().Replace("AlviLor.Agent", "Other"), Body(min: "0.3.21"),
            Body(version: "0.3.22"), Body(size: 1023), Body(sha: hash.ToUpperInvariant()), Body(version: "0.4") })
        {
            var manifest = Manifest(body);
            Assert.Throws<InvalidDataException>(() => UpdatePolicy.Verify(manifest, Sign(manifest), pem));
        }

        var parsed = UpdatePolicy.Verify(good, Sign(good), pem);
        UpdatePolicy.CheckUpgrade(parsed, "0.3.30");
        Assert.Throws<InvalidDataException>(() => UpdatePolicy.CheckUpgrade(parsed, "0.3.21"));
        Assert.Throws<InvalidDataException>(() => UpdatePolicy.CheckUpgrade(parsed, "0.4.0"));

        using var small = new RSACryptoServiceProvider(2048);
        Assert.Throws<InvalidDataException>(() => UpdatePolicy.Fingerprint(Pem(small)));
    }

    [Fact]
    public void TheDownloadMustBeTheManifestsWindowsX64Executable()
    {
        var file = Path.GetTempFileName();
        try
        {
            var exe = new byte[4096];
            exe[0] = (byte)'M'; exe[1] = (byte)'Z';
            BitConverter.GetBytes(128).CopyTo(exe, 0x3C);
            Encoding.ASCII.GetBytes("PE\0\0").CopyTo(exe, 128);
            BitConverter.GetBytes((ushort)0x8664).CopyTo(exe, 132);
            string Write(byte[] bytes) { File.WriteAllBytes(file, bytes); using var sha = SHA256.Create(); return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2"))); }

            UpdatePolicy.CheckFile(new UpdateManifest("0.4.0", "0.3.22", exe.Length, Write(exe)), file);
            Assert.Throws<InvalidDataException>(() => UpdatePolicy.CheckFile(new UpdateManifest("0.4.0", "0.3.22", exe.Length, new string('0', 64)), file));
            BitConverter.GetBytes((ushort)0x014C).CopyTo(exe, 132);
            Assert.Throws<InvalidDataException>(() => UpdatePolicy.CheckFile(new UpdateManifest("0.4.0", "0.3.22", exe.Length, Write(exe)), file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ARestartIsAuthorisedOnlyUnderALiveControlGrantOfTheSameSessionAndBoot()
    {
        var now = 1_800_000_000.0;
        var boot = RestartPolicy.BootStamp("20261218093000.500000+060")!;
        Assert.Equal(boot, RestartPolicy.BootStamp("20261218083000.500000+000"));
        Assert.Null(RestartPolicy.BootStamp("20261218093000+060"));
        var session = new string('s', 43);
        var grant = new RestartGrant(session, "control", 2, now + 200);
        JsonElement Request(string mode = "control", int windows = 2, string? boot2 = null, double expires = 120) =>
            Json(JsonSerializer.Serialize(new { mode, windowsSession = windows, sessionId = session, restartId = new string('r', 43), sourceBoot = boot2 ?? boot, expires = now + expires }));

        var intent = RestartPolicy.Authorise(Request(), grant, boot, now, true, 2, null);
        Assert.NotNull(intent);
        Assert.True(intent!.Returned(new string('0', 64), now + 60));
        Assert.False(intent.Returned(boot, now + 60));

        Assert.Null(RestartPolicy.Authorise(Request(), grant, boot, now, false, 2, null));
        Assert.Null(RestartPolicy.Authorise(Request(), grant with { Mode = "view" }, boot, now, true, 2, null));
        Assert.Null(RestartPolicy.Authorise(Request(), grant with { Expires = now }, boot, now, true, 2, null));
        Assert.Null(RestartPolicy.Authorise(Request(), grant, boot, now, true, 3, null));
        Assert.Null(RestartPolicy.Authorise(Request(windows: 3), grant, boot, now, true, 2, null));
        Assert.Null(RestartPolicy.Authorise(Request(mode: "view"), grant, boot, now, true, 2, null));
        Assert.Null(RestartPolicy.Authorise(Request(boot2: new string('0', 64)), grant, boot, now, true, 2, null));
        Assert.Null(RestartPolicy.Authorise(Request(expires: 250), grant, boot, now, true, 2, null));
        Assert.Null(RestartPolicy.Authorise(Request(), grant, boot, now, true, 2, intent));
        Assert.Null(RestartPolicy.Authorise(Json("""{"mode":"control","windowsSession":2}"""), grant, boot, now, true, 2, null));
    }
}
