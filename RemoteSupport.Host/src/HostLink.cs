using System.Net.WebSockets;
using System.Text;
using RemoteSupport.Shared;

namespace RemoteSupport.Host;

/// <summary>
/// The Host's link to the support server for its session: a WebSocket to {wsBase}/ws/host that
/// says which session and token this is (HostHelloMsg) and is welcomed or refused. Text frames
/// are wire messages, binary frames pictures and file pieces (Bin). Sends go one at a time and
/// return once sent. No reconnecting: when the link drops, the session is over.
/// </summary>
public sealed class HostLink : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public event Action<object>? OnMessage;
    public event Action<byte[]>? OnBinary;

    public HostWelcomeMsg Welcome { get; private set; } = new();

    /// <summary>Connects and says hello; the link once welcomed, else why not.</summary>
    public static async Task<(HostLink? Link, string Why)> ConnectAsync(string wsBase, string session, string token, CancellationToken ct)
    {
        var link = new HostLink();
        try
        {
            await link._ws.ConnectAsync(new Uri(wsBase.TrimEnd('/') + "/ws/host"), ct).ConfigureAwait(false);
            await link.SendAsync(Encoding.UTF8.GetBytes(Wire.Encode(new HostHelloMsg { SessionId = session, Token = token })), WebSocketMessageType.Text).ConfigureAwait(false);
            var (text, _) = await link.ReceiveAsync(ct).ConfigureAwait(false);
            var first = text is null ? null : Wire.Decode(text);
            if (first is HostWelcomeMsg w) { link.Welcome = w; return (link, ""); }
            link.Dispose();
            return (null, first is RefusedMsg r ? r.Reason : "the server closed the link");
        }
        catch (Exception e) when (e is WebSocketException or IOException or HttpRequestException or UriFormatException
                                      or InvalidOperationException or System.Text.Json.JsonException or OperationCanceledException)
        {
            link.Dispose();
            return (null, e.Message);
        }
    }

    /// <summary>Receives until the server closes the link or it drops.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var (text, bin) = await ReceiveAsync(ct).ConfigureAwait(false);
                if (text is null && bin is null) return;
                if (bin is not null) { OnBinary?.Invoke(bin); continue; }
                object? msg;
                try { msg = Wire.Decode(text!); }
                catch (System.Text.Json.JsonException) { continue; }
                if (msg is not null) OnMessage?.Invoke(msg);
            }
        }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>One whole frame: its text, or its bytes when binary; both null once closed.</summary>
    private async Task<(string? Text, byte[]? Bin)> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var data = new MemoryStream();
        while (true)
        {
            var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close) return (null, null);
            data.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            return r.MessageType == WebSocketMessageType.Text ? (Encoding.UTF8.GetString(data.ToArray()), null) : (null, data.ToArray());
        }
    }

    public void Send(Msg msg) => SendAsync(Encoding.UTF8.GetBytes(Wire.Encode(msg)), WebSocketMessageType.Text).GetAwaiter().GetResult();

    /// <summary>Sends a binary frame; false when the link is gone.</summary>
    public bool SendBin(byte[] frame) => SendAsync(frame, WebSocketMessageType.Binary).GetAwaiter().GetResult();

    private async Task<bool> SendAsync(byte[] bytes, WebSocketMessageType type)
    {
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_ws.State != WebSocketState.Open) return false;
            await _ws.SendAsync(new ArraySegment<byte>(bytes), type, true, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException or InvalidOperationException) { return false; }
        finally { _sendGate.Release(); }
    }

    /// <summary>Closes the link, telling the server the session is over on this side.</summary>
    public void Close()
    {
        try
        {
            if (_ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "session over", CancellationToken.None).Wait(3000);
        }
        catch (AggregateException) { }
    }

    public void Dispose() => _ws.Dispose();
}
