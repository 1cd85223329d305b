// A stand-in for the real support server, for running and testing the programs here.
// The Host's side of a support session: the Host WebSocket (/ws/host), which takes a Host for a
// session this server started (its session id and the token handed to the tray app or agent),
// and the technician's side of the session under /control/devices/{id}/host: the consent
// answer, the frames (acknowledged as a viewer would, and counted), files both ways, a folder
// listing, audio diagnostics, the Explorer selection; ending the session ends the Host's link, and a
// Host that ends its link unasked (declined, timed out, withdrawn, dropped) ends its session.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RemoteSupport.Shared;

namespace SupportServer;

public sealed class HostSession
{
    public string SessionId = "", Token = "", DeviceId = "";
    public WebSocket? Socket;
    public readonly SemaphoreSlim SendGate = new(1, 1);
    public bool Connected, Ended;
    public ConsentAnswerMsg? Consent;
    public List<MonitorInfo> Monitors = new();
    public long Frames, FrameBytes;
    public readonly List<string> CaptureErrors = new();
    /// Every text message the Host sent, in order.
    public readonly List<object> Received = new();
    /// Files on their way from the Host, by file id.
    public readonly Dictionary<string, MemoryStream> Incoming = new();
}

public sealed class HostRoutes(ILogger log, int consentSeconds, DeviceHub hub)
{
    private readonly Dictionary<string, HostSession> _sessions = new();
    private readonly object _gate = new();

    /// The Host WebSocket and the control routes; the returned object is told of sessions started and ended.
    public static HostRoutes Map(WebApplication app, DeviceHub hub)
    {
        var hosts = new HostRoutes(app.Logger, int.TryParse(app.Configuration["consentSeconds"], out var s) ? s : 0, hub);
        app.Map("/ws/host", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            using var ends = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            await hosts.RunAsync(ws, ends.Token);
        });

        var host = app.MapGroup("/control/devices/{id}/host");
        host.MapGet("", (string id) => hosts.Of(hub, id) is { } h ? Results.Json(hosts.State(h)) : NoSession(id));
        host.MapPost("/withdraw", (string id) => hosts.Do(hub, id, async h =>
            Results.Json(new { sent = await hosts.SendAsync(h, new ConsentWithdrawnMsg()) })));
        host.MapPost("/file-to-computer", (string id, HttpRequest req) => hosts.Do(hub, id, async h =>
        {
            var b = await Body<FileBody>(req);
            var data = b.Base64 is { Length: > 0 } ? Convert.FromBase64String(b.Base64) : Encoding.UTF8.GetBytes(b.Text ?? "");
            var fileId = Guid.NewGuid().ToString("N")[..12];
            var from = hosts.Mark(h);
            await hosts.SendAsync(h, new FileOfferMsg { FileId = fileId, Name = b.Name ?? "file.txt", Size = data.Length, TargetDir = b.TargetDir });
            var chunk = b.Chunk > 0 ? b.Chunk : 16 * 1024;
            for (var at = 0; at < data.Length; at += chunk)
                await hosts.SendBinAsync(h, Bin.FileChunk(fileId, at, data.AsSpan(at, Math.Min(chunk, data.Length - at))));
            return Answer(await hosts.AwaitAsync<FileDoneMsg>(h, from, m => m.FileId == fileId));
        }));
        host.MapPost("/list", (string id, HttpRequest req) => hosts.Do(hub, id, async h =>
        {
            var b = await Body<PathBody>(req);
            var from = hosts.Mark(h);
            await hosts.SendAsync(h, new FileListRequestMsg { Path = b.Path ?? "" });
            return Answer(await hosts.AwaitAsync<FileListMsg>(h, from, _ => true));
        }));
        host.MapPost("/fetch", (string id, HttpRequest req) => hosts.Do(hub, id, async h =>
        {
            var b = await Body<PathBody>(req);
            var fileId = Guid.NewGuid().ToString("N")[..12];
            var from = hosts.Mark(h);
            await hosts.SendAsync(h, new FileFetchMsg { FileId = fileId, Path = b.Path ?? "" });
            var done = await hosts.AwaitAsync<FileDoneMsg>(h, from, m => m.FileId == fileId);
            byte[] data;
            lock (hosts._gate) { data = h.Incoming.Remove(fileId, out var ms) ? ms.ToArray() : []; }
            return done is null ? Answer(null) : Results.Json(new { done.Ok, done.Error, size = data.Length, base64 = Convert.ToBase64String(data) });
        }));
        host.MapPost("/audio", (string id) => hosts.Do(hub, id, async h =>
        {
            var from = hosts.Mark(h);
            await hosts.SendAsync(h, new AudioDiagnosticsRequestMsg());
            return Answer(await hosts.AwaitAsync<AudioDevicesMsg>(h, from, _ => true));
        }));
        host.MapPost("/selection", (string id) => hosts.Do(hub, id, async h =>
        {
            var from = hosts.Mark(h);
            await hosts.SendAsync(h, new SelectionRequestMsg());
            return Answer(await hosts.AwaitAsync<SelectionMsg>(h, from, _ => true));
        }));
        return hosts;
    }

    /// A session was started for a device: its Host may now connect with this token.
    public void Expect(Device d, StartSessionMsg m)
    {
        lock (_gate) _sessions[m.SessionId] = new HostSession { SessionId = m.SessionId, Token = m.HostToken, DeviceId = d.Id };
    }

    /// The session is over: its Host is told, and given a few seconds to close its link.
    public async Task EndAsync(string sessionId)
    {
        HostSession? h;
        lock (_gate) { _sessions.TryGetValue(sessionId, out h); if (h is not null) h.Ended = true; }
        if (h is null || !await SendAsync(h, new SessionEndedMsg { SessionId = sessionId })) return;
        for (var until = DateTime.UtcNow.AddSeconds(5); h.Connected && DateTime.UtcNow < until;) await Task.Delay(50);
    }

    private async Task RunAsync(WebSocket ws, CancellationToken ct)
    {
        var (first, _) = await ReceiveAsync(ws, ct);
        HostSession? h = null;
        if (Decode(first) is HostHelloMsg hello)
            lock (_gate)
                h = _sessions.GetValueOrDefault(hello.SessionId) is { Ended: false, Socket: null } s && s.Token == hello.Token ? s : null;
        if (h is null)
        {
            log.LogWarning("Refused a Host: no such session, a wrong token, or one already connected");
            await Frame(ws, null, Encoding.UTF8.GetBytes(Wire.Encode(new RefusedMsg { Reason = "This session is not open for this Host." })), WebSocketMessageType.Text);
            try { await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "refused", ct); } catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            return;
        }
        lock (_gate) { h.Socket = ws; h.Connected = true; }
        log.LogInformation("Host for session {Session} (device {Device}) connected", h.SessionId, h.DeviceId);
        await SendAsync(h, new HostWelcomeMsg { ConsentSeconds = consentSeconds });
        try
        {
            while (true)
            {
                var (text, bin) = await ReceiveAsync(ws, ct);
                if (text is null && bin is null) break;
                if (bin is not null) { await TakeBinaryAsync(h, bin); continue; }
                if (Decode(text) is not { } msg) continue;
                lock (_gate)
                {
                    h.Received.Add(msg);
                    switch (msg)
                    {
                        case ConsentAnswerMsg m: h.Consent = m; break;
                        case MonitorsMsg m: h.Monitors = m.Monitors; break;
                        case CaptureErrorMsg m: h.CaptureErrors.Add(m.Error); break;
                        case FileOfferMsg m: h.Incoming[m.FileId] = new MemoryStream(); break;
                    }
                }
                log.LogInformation("Host {Session}: {Frame}", h.SessionId, text!.Length > 300 ? text[..300] + "…" : text);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            bool unasked;
            lock (_gate) { h.Socket = null; h.Connected = false; unasked = !h.Ended; h.Ended = true; }
            log.LogInformation("Host for session {Session} disconnected", h.SessionId);
            // Not ended by the technician: the session ends for the device as …/session/end ends it.
            if (unasked && hub.Find(h.DeviceId) is { } d && d.SessionId == h.SessionId)
            {
                d.SessionId = "";
                d.VoiceCall = false;
                await hub.SendAsync(d, new SessionEndedMsg { SessionId = h.SessionId });
            }
        }
    }

    // Pictures are counted and acknowledged as a viewer would (the count so far); file pieces kept.
    private async Task TakeBinaryAsync(HostSession h, byte[] bin)
    {
        if (bin[0] is Bin.KindTiles or Bin.KindVideo)
        {
            long frames;
            lock (_gate) { frames = ++h.Frames; h.FrameBytes += bin.Length; }
            await SendAsync(h, new FrameAckMsg { Frames = frames });
        }
        else if (Bin.ReadFileChunk(bin) is { } c)
            lock (_gate) if (h.Incoming.TryGetValue(c.FileId, out var ms)) ms.Write(c.Data.Span);
    }

    private HostSession? Of(DeviceHub hub, string id)
    {
        var sid = hub.Find(id)?.SessionId ?? "";
        lock (_gate)
            return _sessions.GetValueOrDefault(sid) ?? _sessions.Values.LastOrDefault(s => s.DeviceId == id);
    }

    private async Task<IResult> Do(DeviceHub hub, string id, Func<HostSession, Task<IResult>> act) =>
        Of(hub, id) is not { } h ? NoSession(id)
        : !h.Connected ? Results.Text("The Host of session " + h.SessionId + " is not connected.", statusCode: 409)
        : await act(h);

    private object State(HostSession h)
    {
        lock (_gate)
            return new
            {
                sessionId = h.SessionId, connected = h.Connected, ended = h.Ended,
                consent = h.Consent?.Answer.ToString(), filesAllowed = h.Consent?.FilesAllowed,
                monitors = h.Monitors, frames = h.Frames, frameBytes = h.FrameBytes, captureErrors = h.CaptureErrors,
                received = h.Received.Select(m => JsonNode.Parse(Wire.Encode(m))).ToArray(),
            };
    }

    private int Mark(HostSession h) { lock (_gate) return h.Received.Count; }

    // The first message of this kind the Host sent after `from` that matches, waiting up to 20 s.
    private async Task<T?> AwaitAsync<T>(HostSession h, int from, Func<T, bool> match) where T : class
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; await Task.Delay(50))
            lock (_gate)
                if (h.Received.Skip(from).OfType<T>().FirstOrDefault(match) is { } m) return m;
        return null;
    }

    private static IResult Answer(object? msg) =>
        msg is null ? Results.Text("The Host did not answer.", statusCode: 504) : Results.Text(Wire.Encode(msg), "application/json");

    private static IResult NoSession(string id) => Results.Text("No session with a Host on device " + id, statusCode: 404);

    private static async Task<T> Body<T>(HttpRequest req) where T : new()
    {
        var text = await new StreamReader(req.Body).ReadToEndAsync();
        return text.Trim().Length == 0 ? new T() : JsonSerializer.Deserialize<T>(text, Json.Options) ?? new T();
    }

    private static object? Decode(string? frame)
    {
        try { return frame is null ? null : Wire.Decode(frame); }
        catch (JsonException) { return null; }
    }

    private Task<bool> SendAsync(HostSession h, object msg) => Frame(h.Socket, h, Encoding.UTF8.GetBytes(Wire.Encode(msg)), WebSocketMessageType.Text);
    private Task<bool> SendBinAsync(HostSession h, byte[] frame) => Frame(h.Socket, h, frame, WebSocketMessageType.Binary);

    private static async Task<bool> Frame(WebSocket? ws, HostSession? h, byte[] bytes, WebSocketMessageType type)
    {
        if (ws is null || ws.State != WebSocketState.Open) return false;
        if (h is not null) await h.SendGate.WaitAsync();
        try { await ws.SendAsync(bytes, type, true, CancellationToken.None); return true; }
        catch (WebSocketException) { return false; }
        finally { h?.SendGate.Release(); }
    }

    private static async Task<(string? Text, byte[]? Bin)> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var data = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                if (ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return (null, null);
            }
            data.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            return r.MessageType == WebSocketMessageType.Text ? (Encoding.UTF8.GetString(data.ToArray()), null) : (null, data.ToArray());
        }
    }

    private sealed class FileBody { public string? Name { get; set; } public string? Text { get; set; } public string? Base64 { get; set; } public string? TargetDir { get; set; } public int Chunk { get; set; } }
    private sealed class PathBody { public string? Path { get; set; } }
}
