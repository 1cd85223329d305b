/*
 * The agent's session transport: one WebSocket to the server's /ws/agent. The first message is the
 * "hello" (a technician's pairing code, an unattended offer's ticket, or a resume); after it, text
 * messages are JSON both ways and each binary message is one screen frame. A server that closes
 * with a policy violation refused the hello (Rejected). ReconnectPermission is the window in
 * which a dropped session may be resumed with its resume token.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed class SessionConnection : IDisposable
{
    private const int MaxMessageBytes = 1 << 20;
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private int _disconnected;

    internal Func<JsonElement, Task> Message { private get; set; } = _ => Task.CompletedTask;
    internal Func<string, Task> Disconnected { private get; set; } = _ => Task.CompletedTask;
    internal bool Rejected { get; private set; }

    /// Pairs with a technician's code, or (sessionMode) joins the session an unattended offer's ticket names.
    internal Task ConnectAsync(Uri server, string codeOrTicket, bool sessionMode)
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        object hello = sessionMode
            ? new { type = "hello", ticket = codeOrTicket, sessionWorkspaceId = process.SessionId }
            : new { type = "hello", code = codeOrTicket, sessionWorkspaceId = process.SessionId };
        return ConnectProtocolAsync(server, "/ws/agent", hello);
    }

    internal async Task ConnectProtocolAsync(Uri server, string path, object hello)
    {
        var address = new UriBuilder(server) { Scheme = server.Scheme == Uri.UriSchemeHttps ? "wss" : "ws", Path = path }.Uri;
        await _socket.ConnectAsync(address, _stop.Token).ConfigureAwait(false);
        await SendJsonAsync(hello).ConfigureAwait(false);
        _ = ReceiveAsync();
    }

    internal Task SendJsonAsync(object message) =>
        SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)), WebSocketMessageType.Text);

    internal Task SendFrameAsync(byte[] frame) => SendAsync(frame, WebSocketMessageType.Binary);

    private async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        await _send.WaitAsync(_stop.Token).ConfigureAwait(false);
        try { await _socket.SendAsync(new ArraySegment<byte>(data), type, true, _stop.Token).ConfigureAwait(false); }
        finally { _send.Release(); }
    }

    private async Task ReceiveAsync()
    {
        var reason = "Connection closed.";
        try
        {
            var buffer = new byte[16384];
            using var message = new MemoryStream();
            while (_socket.State == WebSocketState.Open)
            {
                var part = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token).ConfigureAwait(false);
                if (part.MessageType == WebSocketMessageType.Close)
                {
                    Rejected = _socket.CloseStatus == WebSocketCloseStatus.PolicyViolation;
                    reason = string.IsNullOrEmpty(_socket.CloseStatusDescription) ? reason : _socket.CloseStatusDescription!;
                    break;
                }
                if (message.Length + part.Count > MaxMessageBytes) throw new InvalidDataException("Message too large.");
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                if (part.MessageType == WebSocketMessageType.Text)
                {
                    using var document = JsonDocument.Parse(message.ToArray());
                    await Message(document.RootElement.Clone()).ConfigureAwait(false);
                }
                message.SetLength(0);
            }
        }
        catch (Exception error) when (!_stop.IsCancellationRequested)
        {
            reason = "Connection interrupted (" + error.GetType().Name + ").";
        }
        catch (Exception) { return; }
        if (!_stop.IsCancellationRequested && Interlocked.Exchange(ref _disconnected, 1) == 0) await Disconnected(reason).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _socket.Abort();
        _socket.Dispose();
    }
}

internal sealed class ReconnectPermission(string sessionId, string resumeToken, DateTimeOffset expires)
{
    /// How long a dropped session may keep trying to resume.
    internal const long WindowMilliseconds = 60_000;
    private long? _began;

    internal string SessionId { get; } = sessionId;
    internal string Token { get; } = resumeToken;
    internal DateTimeOffset Expires { get; } = expires;

    /// A connection dropped: the retry window opens (a window already open keeps its start).
    internal void Begin(long tickNow) => _began ??= tickNow;

    /// The session resumed: the next drop opens a new window.
    internal void Resumed() => _began = null;

    internal bool CanRetry(long tickNow, DateTimeOffset utcNow, bool allowed) =>
        allowed && utcNow < Expires && _began is { } began && tickNow >= began && tickNow - began < WindowMilliseconds;
}
