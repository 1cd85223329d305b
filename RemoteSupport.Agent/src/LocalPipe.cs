/*
 * Local named pipes between the agent's processes. LocalPipe frames JSON messages on a pipe (a
 * 4-byte little-endian length, then UTF-8 JSON). CompanionLink is the per-user agent window's
 * link to the device service's pipe (DeviceConfig.PipeName), reconnecting when the service goes
 * away. PipeSecurityChecks makes the sign-in helper's pipe (SYSTEM only, one instance, local)
 * and checks that the process on the other end is the helper just started, in its session
 * (written for Windows).
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed class LocalPipe(PipeStream pipe) : IDisposable
{
    private const int MaxMessageBytes = 1 << 20;
    private readonly SemaphoreSlim _send = new(1, 1);

    internal async Task SendAsync(object message, CancellationToken cancel)
    {
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        var frame = new byte[4 + body.Length];
        BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
        body.CopyTo(frame, 4);
        await _send.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            await pipe.WriteAsync(frame, 0, frame.Length, cancel).ConfigureAwait(false);
            await pipe.FlushAsync(cancel).ConfigureAwait(false);
        }
        finally { _send.Release(); }
    }

    /// The next message; EndOfStreamException when the other end closed the pipe.
    internal async Task<JsonElement> ReadAsync(CancellationToken cancel)
    {
        var length = BitConverter.ToInt32(await ReadExactly(4, cancel).ConfigureAwait(false), 0);
        if (length <= 0 || length > MaxMessageBytes) throw new InvalidDataException("Invalid pipe message length.");
        using var document = JsonDocument.Parse(await ReadExactly(length, cancel).ConfigureAwait(false));
        return document.RootElement.Clone();
    }

    private async Task<byte[]> ReadExactly(int count, CancellationToken cancel)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            var n = await pipe.ReadAsync(buffer, read, count - read, cancel).ConfigureAwait(false);
            if (n == 0) throw new EndOfStreamException("The pipe was closed.");
            read += n;
        }
        return buffer;
    }

    public void Dispose() => pipe.Dispose();
}

internal sealed class CompanionLink : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private volatile LocalPipe? _wire;

    internal Func<object> Status { private get; set; } = () => new { type = "status" };
    internal Func<JsonElement, Task> Message { private get; set; } = _ => Task.CompletedTask;
    internal Func<Task> Lost { private get; set; } = () => Task.CompletedTask;
    internal bool Connected => _wire is not null;

    internal void Start() => _ = RunAsync();

    internal async Task SendStatusAsync()
    {
        var wire = _wire;
        if (wire is null) return;
        try { await wire.SendAsync(Status(), _stop.Token).ConfigureAwait(false); }
        catch (Exception) when (!_stop.IsCancellationRequested) { wire.Dispose(); }
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            var pipe = new NamedPipeClientStream(".", DeviceConfig.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await Task.Run(() => pipe.Connect(5000), _stop.Token).ConfigureAwait(false);
                using var wire = new LocalPipe(pipe);
                _wire = wire;
                await SendStatusAsync().ConfigureAwait(false);
                while (true) await Message(await wire.ReadAsync(_stop.Token).ConfigureAwait(false)).ConfigureAwait(false);
            }
            catch (Exception) when (!_stop.IsCancellationRequested)
            {
                pipe.Dispose();
                if (_wire is not null)
                {
                    _wire = null;
                    try { await Lost().ConfigureAwait(false); } catch (Exception) { }
                }
                try { await Task.Delay(2000, _stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
            catch (Exception) { pipe.Dispose(); }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _wire?.Dispose();
        _wire = null;
    }
}

internal static class PipeSecurityChecks
{
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientSessionId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint sessionId);

    /// The helper's pipe: only LocalSystem may open it, never over the network, one instance.
    internal static NamedPipeServerStream CreateHelperServer(string pipeName)
    {
        var security = new PipeSecurity();
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        security.SetOwner(system);
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    internal static void VerifyHelper(NamedPipeServerStream pipe, int expectedProcessId, int expectedSession)
    {
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var process) || !GetNamedPipeClientSessionId(pipe.SafePipeHandle, out var session))
            throw new Win32Exception();
        if (process != expectedProcessId || session != expectedSession) throw new UnauthorizedAccessException();
    }
}
