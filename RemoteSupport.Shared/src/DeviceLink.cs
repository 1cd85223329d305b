using System.Net.WebSockets;
using System.Text;

namespace RemoteSupport.Shared;

/// A device's link to the support server: a WebSocket to {wsBase}/ws/device that says who this is
/// (HelloMsg), raises an event for each message the server sends, and reconnects after a drop, waiting
/// 1 s, doubling up to 30 s. Events are raised on the link's own thread. Sends while disconnected are dropped.
public sealed class DeviceLink
{
    private readonly string _wsBase;
    private readonly DeviceIdentity _id;
    private readonly DeviceRole _role;
    private readonly string _tenantKey;
    private readonly List<string> _can = new();
    private string _brandHash = "";
    private GivenPerson? _installedFor;

    private volatile ClientWebSocket? _ws;
    private readonly object _sendGate = new();
    private Task _sendTail = Task.CompletedTask;

    public event Action<bool>? OnConnectedChanged;
    /// The server's refusal, a sentence for the customer; raised each time it refuses.
    public event Action<string>? OnServerError;
    public event Action<BrandingMsg>? OnBranding;
    public event Action<UnattendedStateMsg>? OnUnattendedState;
    public event Action<OutsiderStateMsg>? OnOutsiderState;
    public event Action<OutsiderCodeMsg>? OnOutsiderCode;
    public event Action<CallUpdateMsg>? OnCallUpdate;
    public event Action<ChatMsg>? OnChat;
    public event Action<StartSessionMsg>? OnStartSession;
    public event Action<SessionStateMsg>? OnSessionState;
    public event Action<AudioStatusMsg>? OnAudioStatus;
    public event Action<FileActivityMsg>? OnFileActivity;
    public event Action<RecordingStateMsg>? OnRecordingState;
    public event Action<OutsiderJoinedMsg>? OnOutsiderJoined;
    public event Action<VoiceStateMsg>? OnVoiceState;
    public event Action<SessionEndedMsg>? OnSessionEnded;
    public event Action<SysActionMsg>? OnSysAction;
    public event Action<HealthCheckWantMsg>? OnHealthCheckWanted;
    /// The server removed this computer from the company's list, and why.
    public event Action<string>? OnRemoved;
    public event Action<UpdateOfferMsg>? OnUpdateOffer;

    public DeviceLink(string wsBase, DeviceIdentity id, DeviceRole role, string tenantKey)
    {
        _wsBase = wsBase.TrimEnd('/');
        _id = id;
        _role = role;
        _tenantKey = tenantKey;
    }

    /// What this device offers, told to the server in the hello ("watch", "wake", "branding", …).
    public ICollection<string> Can => _can;

    public void OfferWatch() { if (!_can.Contains("watch")) _can.Add("watch"); }
    public void OfferWake() { if (!_can.Contains("wake")) _can.Add("wake"); }

    /// The branding this device has; a change while connected is told to the server at once.
    public string BrandHash
    {
        get => _brandHash;
        set
        {
            var v = value ?? "";
            if (v == _brandHash) return;
            _brandHash = v;
            Send(new BrandHashMsg { Hash = v });
        }
    }

    /// The person this copy was installed for, told to the server in the hello.
    public GivenPerson? InstalledFor { set => _installedFor = value; }

    /// Whether the server has taken this device's hello on the current connection.
    public bool Connected { get; private set; }

    public Task RunAsync(CancellationToken ct) => Task.Run(() => LoopAsync(ct));

    private async Task LoopAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(new Uri(_wsBase + "/ws/device"), ct).ConfigureAwait(false);
                _ws = ws;
                await Enqueue(ws, Wire.Encode(new HelloMsg
                {
                    DeviceId = _id.DeviceId, Role = _role, TenantKey = _tenantKey, MachineName = Environment.MachineName,
                    Can = _can.ToList(), BrandHash = _brandHash, InstalledFor = _installedFor,
                })).ConfigureAwait(false);

                string? frame;
                while ((frame = await ReceiveAsync(ws, ct).ConfigureAwait(false)) is not null)
                {
                    object? msg;
                    try { msg = Wire.Decode(frame); }
                    catch (System.Text.Json.JsonException) { continue; }
                    if (msg is WelcomeMsg)
                    {
                        delay = TimeSpan.FromSeconds(1);
                        SetConnected(true);
                    }
                    else if (msg is not null) Raise(msg);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception e) when (e is WebSocketException or IOException or HttpRequestException or InvalidOperationException) { }
            finally
            {
                _ws = null;
                SetConnected(false);
            }
            if (ct.IsCancellationRequested) break;
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
        }
    }

    private void SetConnected(bool up)
    {
        if (Connected == up) return;
        Connected = up;
        OnConnectedChanged?.Invoke(up);
    }

    /// One whole text frame, or null when the server closed the connection.
    private static async Task<string?> ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                if (ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                return null;
            }
            text.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            if (r.MessageType == WebSocketMessageType.Text) return Encoding.UTF8.GetString(text.ToArray());
            text.SetLength(0);   // binary frames are not for this link
        }
    }

    private void Raise(object msg)
    {
        switch (msg)
        {
            case RefusedMsg m: OnServerError?.Invoke(m.Reason); break;
            case BrandingMsg m: OnBranding?.Invoke(m); break;
            case UnattendedStateMsg m: OnUnattendedState?.Invoke(m); break;
            case OutsiderStateMsg m: OnOutsiderState?.Invoke(m); break;
            case OutsiderCodeMsg m: OnOutsiderCode?.Invoke(m); break;
            case CallUpdateMsg m: OnCallUpdate?.Invoke(m); break;
            case ChatMsg m: OnChat?.Invoke(m); break;
            case StartSessionMsg m: OnStartSession?.Invoke(m); break;
            case SessionStateMsg m: OnSessionState?.Invoke(m); break;
            case AudioStatusMsg m: OnAudioStatus?.Invoke(m); break;
            case FileActivityMsg m: OnFileActivity?.Invoke(m); break;
            case RecordingStateMsg m: OnRecordingState?.Invoke(m); break;
            case OutsiderJoinedMsg m: OnOutsiderJoined?.Invoke(m); break;
            case VoiceStateMsg m: OnVoiceState?.Invoke(m); break;
            case SessionEndedMsg m: OnSessionEnded?.Invoke(m); break;
            case SysActionMsg m: OnSysAction?.Invoke(m); break;
            case HealthCheckWantMsg m: OnHealthCheckWanted?.Invoke(m); break;
            case RemovedMsg m: OnRemoved?.Invoke(m.Reason); break;
            case UpdateOfferMsg m: OnUpdateOffer?.Invoke(m); break;
        }
    }

    public void Send(object msg) => _ = SendAsync(msg);

    private Task SendAsync(object msg)
    {
        var ws = _ws;
        return ws is null || !Connected ? Task.CompletedTask : Enqueue(ws, Wire.Encode(msg));
    }

    // One send at a time, in the order asked for.
    private Task Enqueue(ClientWebSocket ws, string text)
    {
        lock (_sendGate)
            return _sendTail = _sendTail.ContinueWith(_ => SendNowAsync(ws, text), TaskScheduler.Default).Unwrap();
    }

    private static async Task SendNowAsync(ClientWebSocket ws, string text)
    {
        try
        {
            if (ws.State != WebSocketState.Open) return;
            var bytes = Encoding.UTF8.GetBytes(text);
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    public void SendChat(string from, string text) => Send(new ChatSendMsg { From = from, Text = text });

    public void CancelCall() => Send(new CancelCallMsg());

    public void RequestCall(string name, string subject, string details, byte[]? jpeg, string email) =>
        Send(new CallRequestMsg { Name = name, Subject = subject, Details = details, Screenshot = jpeg, Email = email });

    /// Tells the server this program is going away on purpose; done once the message is sent.
    public Task SayClosingAsync() => SendAsync(new ClosingMsg());
}
