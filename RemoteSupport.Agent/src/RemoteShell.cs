/*
 * Commands a technician runs on this computer during a control session, in Command Prompt or
 * Windows PowerShell with the signed-in user's permissions. One command at a time; each runs for
 * at most a minute and returns at most 64 KiB of output (stdout and stderr together) with its
 * exit code. Requests of another shell epoch are ignored; requests while the session is not
 * ready are answered "unavailable".
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed class RemoteShell(string epoch, Func<bool> ready, Func<object, Task> send, string resultType) : IDisposable
{
    private const int MaxOutputChars = 65536;
    private const int MaxCommandChars = 8192;
    private static readonly TimeSpan TimeLimit = TimeSpan.FromMinutes(1);
    private readonly CancellationTokenSource _stop = new();
    private int _busy;

    internal void Post(JsonElement message)
    {
        if (_stop.IsCancellationRequested || !message.TryGetProperty("shellEpoch", out var e) || e.GetString() != epoch) return;
        var request = message.GetProperty("requestId").GetInt32();
        if (!ready()) { _ = Reply(request, "unavailable", null, ""); return; }
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) { _ = Reply(request, "busy", null, ""); return; }
        _ = Task.Run(async () =>
        {
            try { await RunAsync(request, message.GetProperty("shell").GetString(), message.GetProperty("command").GetString() ?? ""); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }

    private async Task RunAsync(int request, string? shell, string command)
    {
        if (command.Length is 0 or > MaxCommandChars || command.Contains('\0')) { await Reply(request, "invalid_command", null, ""); return; }
        var start = shell switch
        {
            "cmd" => new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /s /c \"" + command + "\""),
            "powershell" => new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command))),
            _ => null,
        };
        if (start is null) { await Reply(request, "invalid_shell", null, ""); return; }
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.RedirectStandardInput = true;
        start.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var output = new StringBuilder();
        void Collect(object _, DataReceivedEventArgs line)
        {
            if (line.Data is null) return;
            lock (output) if (output.Length < MaxOutputChars) output.Append(line.Data).Append("\r\n");
        }
        try
        {
            using var process = new Process { StartInfo = start };
            process.OutputDataReceived += Collect;
            process.ErrorDataReceived += Collect;
            process.Start();
            process.StandardInput.Close();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            limit.CancelAfter(TimeLimit);
            try { await process.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException)
            {
                try { process.Kill(); } catch (InvalidOperationException) { }
                if (!_stop.IsCancellationRequested) await Reply(request, "timeout", null, Text(output));
                return;
            }
            process.WaitForExit();
            await Reply(request, "ok", process.ExitCode, Text(output));
        }
        catch (Exception) when (!_stop.IsCancellationRequested) { await Reply(request, "failed", null, Text(output)); }
    }

    private static string Text(StringBuilder output)
    {
        lock (output) return output.Length > MaxOutputChars ? output.ToString(0, MaxOutputChars) : output.ToString();
    }

    private async Task Reply(int request, string status, int? exitCode, string output)
    {
        if (_stop.IsCancellationRequested) return;
        try { await send(new { type = resultType, shellEpoch = epoch, requestId = request, status, exitCode, output }); }
        catch (Exception) { }
    }

    public void Dispose() => _stop.Cancel();
}
