// A stand-in for the real support server, for running and testing the programs here.
// The device WebSocket (/ws/device): the devices that said hello, what each sent, and the server's
// part of the customer's jobs (support calls, chat, unattended access, one-time outsider codes).
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RemoteSupport.Shared;

namespace SupportServer;

public sealed class Device
{
    public string Id = "";
    public DeviceRole Role;
    public string TenantKey = "";
    public string Company = "";
    public string MachineName = "";
    public List<string> Can = new();
    public string BrandHash = "";
    public GivenPerson? InstalledFor;
    public WebSocket? Socket;
    public readonly SemaphoreSlim SendGate = new(1, 1);
    /// Every frame the device sent, as received.
    public readonly List<JsonNode?> Sent = new();

    public bool UnattendedOn;
    public DateTimeOffset? UnattendedUntil;
    public string Password = "";

    public string Code = "", CodeFor = "", JoinedName = "";
    public DateTime CodeExpiresUtc;

    public CallRequestMsg? Call;
    public string AcceptedBy = "";

    public string SessionId = "", Technician = "";
    public bool VoiceCall;
    public string VoiceTechnicians = "";
}

public sealed class DeviceHub(Func<string, string?> companyOfTenant, ILogger<DeviceHub> log)
{
    private readonly Dictionary<string, Device> _devices = new();
    private readonly object _gate = new();

    public Device? Find(string id) { lock (_gate) return _devices.GetValueOrDefault(id); }
    public List<Device> All() { lock (_gate) return _devices.Values.ToList(); }
    public JsonNode?[] SentBy(Device d) { lock (_gate) return d.Sent.Select(n => n?.DeepClone()).ToArray(); }

    public async Task RunAsync(WebSocket ws, CancellationToken ct)
    {
        string? first;
        try { first = await ReceiveAsync(ws, ct); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { return; }
        if (first is null) return;
        var hello = Decode(first) as HelloMsg;
        var company = hello is null ? null : companyOfTenant(hello.TenantKey);
        if (hello is null || hello.DeviceId.Length == 0 || company is null)
        {
            var why = hello is null || hello.DeviceId.Length == 0
                ? "This program did not say which computer it is, so the support server cannot serve it."
                : "The support server does not know the company this copy belongs to. Ask your IT company for a new copy.";
            log.LogWarning("Refused a device: {Why}", why);
            await SendFrameAsync(ws, null, Wire.Encode(new RefusedMsg { Reason = why }));
            try { await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "refused", ct); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            return;
        }

        Device d;
        WebSocket? old;
        lock (_gate)
        {
            if (!_devices.TryGetValue(hello.DeviceId, out d!)) _devices[hello.DeviceId] = d = new Device { Id = hello.DeviceId };
            old = d.Socket;
            d.Role = hello.Role;
            d.TenantKey = hello.TenantKey;
            d.Company = company;
            d.MachineName = hello.MachineName;
            d.Can = hello.Can;
            d.BrandHash = hello.BrandHash;
            d.InstalledFor = hello.InstalledFor;
            d.Socket = ws;
            d.Sent.Add(AsJson(first));
        }
        old?.Abort();
        log.LogInformation("Device {Id} ({Role}, {Company}) connected", d.Id, d.Role, company);

        await SendAsync(d, new WelcomeMsg());
        await SendAsync(d, UnattendedState(d));
        await SendAsync(d, OutsiderState(d));
        if (d.Role == DeviceRole.Agent) await TellClientsBesideAsync(d);

        try
        {
            string? frame;
            while ((frame = await ReceiveAsync(ws, ct)) is not null)
            {
                lock (_gate) d.Sent.Add(AsJson(frame));
                await HandleAsync(d, Decode(frame));
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (_gate) if (d.Socket == ws) d.Socket = null;
            log.LogInformation("Device {Id} disconnected", d.Id);
            if (d.Role == DeviceRole.Agent) await TellClientsBesideAsync(d);
        }
    }

    // A frame as JSON; one that is not JSON is kept as a string.
    private static JsonNode? AsJson(string frame)
    {
        try { return JsonNode.Parse(frame); }
        catch (System.Text.Json.JsonException) { return JsonValue.Create(frame); }
    }

    private static object? Decode(string frame)
    {
        try { return Wire.Decode(frame); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private async Task HandleAsync(Device d, object? msg)
    {
        switch (msg)
        {
            case BrandHashMsg m:
                lock (_gate) d.BrandHash = m.Hash;
                break;
            case CallRequestMsg m:
                lock (_gate) { d.Call = m; d.AcceptedBy = ""; }
                log.LogInformation("Device {Id}: {Name} asks for support: {Subject}", d.Id, m.Name, m.Subject);
                break;
            case CancelCallMsg:
                bool was;
                lock (_gate) { was = d.Call is not null && d.AcceptedBy.Length == 0; if (was) d.Call = null; }
                if (was) await SendAsync(d, new CallUpdateMsg { Call = new CallInfo { Status = CallStatus.Cancelled } });
                break;
            case ChatSendMsg m:
                await SendAsync(d, new ChatMsg { FromTech = false, From = m.From, Text = m.Text, Ts = DateTimeOffset.UtcNow });
                break;
            case SetUnattendedMsg m:
                lock (_gate)
                {
                    d.UnattendedOn = m.On;
                    d.UnattendedUntil = m.On && m.Minutes > 0 ? DateTimeOffset.UtcNow.AddMinutes(m.Minutes) : null;
                }
                await SendAsync(d, UnattendedState(d));
                break;
            case SetUnattendedPasswordMsg m:
                var problem = m.Password.Length is > 0 and < 8 ? "It must be at least 8 characters long." : "";
                if (problem.Length == 0) lock (_gate) d.Password = m.Password;
                var state = UnattendedState(d);
                state.PasswordProblem = problem;
                await SendAsync(d, state);
                break;
            case OutsiderCodeRequestMsg m:
                var why = OutsiderAccess.ForProblem(m.For);
                if (why.Length > 0) { await SendAsync(d, new OutsiderCodeMsg { Error = why, For = m.For }); break; }
                var code = new OutsiderCodeMsg
                {
                    Code = RandomNumberGenerator.GetInt32(0, 1_000_000_000).ToString("D9"),
                    For = m.For.Trim(),
                    ExpiresUtc = DateTime.UtcNow.AddMinutes(10),
                };
                lock (_gate) { d.Code = code.Code; d.CodeFor = code.For; d.CodeExpiresUtc = code.ExpiresUtc.Value; }
                await SendAsync(d, code);
                await SendAsync(d, OutsiderState(d));
                break;
            case OutsiderCodeCancelMsg:
                lock (_gate) { d.Code = ""; d.CodeFor = ""; }
                await SendAsync(d, OutsiderState(d));
                break;
            case VoiceMicAnswerMsg m:
                bool call;
                string techs;
                lock (_gate) { call = d.VoiceCall; techs = d.VoiceTechnicians; }
                if (call) await SendAsync(d, new VoiceStateMsg { Call = true, Technicians = techs, Mic = m.Allow ? "on" : "declined" });
                break;
            // hello again, clientUninstalling, closing: kept in Sent, nothing to answer.
        }
    }

    /// Unattended periods and one-time codes that have run out; called every few seconds.
    public async Task SweepAsync()
    {
        var now = DateTime.UtcNow;
        List<Device> ended = new(), expired = new();
        lock (_gate)
            foreach (var d in _devices.Values)
            {
                if (d.UnattendedOn && d.UnattendedUntil is { } u && u <= now) { d.UnattendedOn = false; d.UnattendedUntil = null; ended.Add(d); }
                if (d.Code.Length > 0 && d.CodeExpiresUtc <= now) { d.Code = ""; d.CodeFor = ""; expired.Add(d); }
            }
        foreach (var d in ended) await SendAsync(d, UnattendedState(d));
        foreach (var d in expired) await SendAsync(d, OutsiderState(d));
    }

    public UnattendedStateMsg UnattendedState(Device d)
    {
        lock (_gate)
            return new UnattendedStateMsg
            {
                On = d.UnattendedOn,
                UntilUtc = d.UnattendedOn ? d.UnattendedUntil : null,
                HasPassword = d.Password.Length > 0,
                AgentOnline = d.Role == DeviceRole.Agent ? d.Socket is not null : AgentBeside(d) is not null,
            };
    }

    public OutsiderStateMsg OutsiderState(Device d)
    {
        lock (_gate) return new OutsiderStateMsg { Allowed = true, LiveFor = d.Code.Length > 0 ? d.CodeFor : "" };
    }

    // The agent on the same computer as a customer's tray app: same company, same computer name.
    private Device? AgentBeside(Device client) => _devices.Values.FirstOrDefault(a =>
        a.Role == DeviceRole.Agent && a.Socket is not null && a.TenantKey == client.TenantKey
        && a.MachineName.Equals(client.MachineName, StringComparison.OrdinalIgnoreCase));

    private async Task TellClientsBesideAsync(Device agent)
    {
        List<Device> clients;
        lock (_gate)
            clients = _devices.Values.Where(c => c.Role == DeviceRole.Client && c.Socket is not null
                && c.TenantKey == agent.TenantKey && c.MachineName.Equals(agent.MachineName, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var c in clients) await SendAsync(c, UnattendedState(c));
    }

    /// Sends a message to a device; false when it is not connected.
    public Task<bool> SendAsync(Device d, object msg) => SendFrameAsync(d.Socket, d, Wire.Encode(msg));

    public async Task<bool> SendFrameAsync(WebSocket? ws, Device? d, string frame)
    {
        if (ws is null || ws.State != WebSocketState.Open) return false;
        var gate = d?.SendGate;
        if (gate is not null) await gate.WaitAsync();
        try
        {
            await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        catch (WebSocketException) { return false; }
        finally { gate?.Release(); }
    }

    private static async Task<string?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var text = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                if (ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return null;
            }
            text.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            if (r.MessageType == WebSocketMessageType.Text) return Encoding.UTF8.GetString(text.ToArray());
            text.SetLength(0);
        }
    }
}
