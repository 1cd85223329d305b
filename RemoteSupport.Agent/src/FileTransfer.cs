/*
 * File transfer of a control session. "file" messages carry the session's file epoch and an
 * action: begin (name, size, clipboard?), data (base64), end and cancel for a file the
 * technician sends to this computer (saved in the destination folder, marked as downloaded,
 * optionally put on the clipboard); pick for files the user selects on this computer and sends
 * the technician, in the same begin/data/end form. Failures are answered with action "error"
 * and a code. WindowsFiles is the Windows side: the picker, Downloads\AlviLor, the download mark.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace RemoteSupport.Agent;

internal sealed class FileTransferException(string code) : Exception("File transfer failed: " + code)
{
    internal string Code { get; } = code;
}

internal sealed class FileTransfer : IDisposable
{
    internal const long MaxFileBytes = 2L << 30;
    private const int ChunkBytes = 48 * 1024;
    private readonly string _epoch;
    private readonly Func<bool> _control;
    private readonly Func<object, Task> _send;
    private readonly Func<CancellationToken, Task<string[]?>> _pick;
    private readonly Func<string> _destination;
    private readonly Action<string> _markDownloaded;
    private readonly Func<string, CancellationToken, Task> _setClipboardFromFile;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private Task _queue = Task.CompletedTask;
    private Incoming? _incoming;

    private sealed record Incoming(string Id, string Name, long Size, bool Clipboard, string Part, FileStream Stream);

    internal FileTransfer(string epoch, Func<bool> control, Func<object, Task> send, Func<CancellationToken, Task<string[]?>> pickAsync,
        Func<string> destination, Action<string> markDownloaded, Func<string, CancellationToken, Task> setClipboardFromFile)
    {
        _epoch = epoch; _control = control; _send = send; _pick = pickAsync;
        _destination = destination; _markDownloaded = markDownloaded; _setClipboardFromFile = setClipboardFromFile;
    }

    /// Messages are handled one after another, off the connection's receive loop.
    internal void Post(JsonElement message)
    {
        if (_stop.IsCancellationRequested || !message.TryGetProperty("fileEpoch", out var epoch) || epoch.GetString() != _epoch) return;
        lock (_gate) _queue = _queue.ContinueWith(_ => HandleAsync(message), TaskScheduler.Default).Unwrap();
    }

    private async Task HandleAsync(JsonElement message)
    {
        var id = message.TryGetProperty("transferId", out var t) ? t.GetString() ?? "" : "";
        try
        {
            if (_stop.IsCancellationRequested) return;
            if (!_control()) throw new FileTransferException("unavailable");
            switch (message.GetProperty("action").GetString())
            {
                case "begin": Begin(id, message); break;
                case "data": Data(id, Convert.FromBase64String(message.GetProperty("data").GetString() ?? "")); break;
                case "end": await EndAsync(id); break;
                case "cancel": Discard(); break;
                case "pick": await SendPickedAsync(id); break;
                default: throw new FileTransferException("invalid_request");
            }
        }
        catch (Exception error) when (!_stop.IsCancellationRequested)
        {
            Discard();
            var code = error switch { FileTransferException f => f.Code, OperationCanceledException => "cancelled", FormatException or InvalidDataException or KeyNotFoundException => "invalid_request", _ => "failed" };
            try { await _send(new { type = "file", fileEpoch = _epoch, action = "error", transferId = id, code }); } catch (Exception) { }
        }
    }

    private void Begin(string id, JsonElement message)
    {
        if (_incoming is not null) throw new FileTransferException("busy");
        var name = message.GetProperty("name").GetString() ?? "";
        var size = message.GetProperty("size").GetInt64();
        if (!ValidName(name)) throw new FileTransferException("invalid_name");
        if (size < 0 || size > MaxFileBytes) throw new FileTransferException("too_large");
        var folder = _destination();
        var part = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
        var clipboard = message.TryGetProperty("clipboard", out var c) && c.ValueKind == JsonValueKind.True;
        _incoming = new Incoming(id, name, size, clipboard, part, new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None));
    }

    private void Data(string id, byte[] data)
    {
        if (_incoming is not { } file || file.Id != id) throw new FileTransferException("invalid_request");
        if (file.Stream.Length + data.Length > file.Size) throw new FileTransferException("too_large");
        file.Stream.Write(data, 0, data.Length);
    }

    private async Task EndAsync(string id)
    {
        if (_incoming is not { } file || file.Id != id) throw new FileTransferException("invalid_request");
        if (file.Stream.Length != file.Size) throw new FileTransferException("incomplete");
        file.Stream.Dispose();
        var path = Unique(Path.GetDirectoryName(file.Part)!, file.Name);
        File.Move(file.Part, path);
        _incoming = null;
        _markDownloaded(path);
        if (file.Clipboard) await _setClipboardFromFile(path, _stop.Token);
        await _send(new { type = "file", fileEpoch = _epoch, action = "saved", transferId = id, name = Path.GetFileName(path) });
    }

    private async Task SendPickedAsync(string id)
    {
        var files = await _pick(_stop.Token);
        if (files is null || files.Length == 0) { await _send(new { type = "file", fileEpoch = _epoch, action = "picked", transferId = id, count = 0 }); return; }
        await _send(new { type = "file", fileEpoch = _epoch, action = "picked", transferId = id, count = files.Length });
        var buffer = new byte[ChunkBytes];
        for (var index = 0; index < files.Length; index++)
        {
            var fileId = id + "." + index;
            using var input = File.OpenRead(files[index]);
            if (input.Length > MaxFileBytes) throw new FileTransferException("too_large");
            await _send(new { type = "file", fileEpoch = _epoch, action = "begin", transferId = fileId, name = Path.GetFileName(files[index]), size = input.Length });
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, _stop.Token)) > 0)
            {
                if (!_control()) throw new FileTransferException("unavailable");
                await _send(new { type = "file", fileEpoch = _epoch, action = "data", transferId = fileId, data = Convert.ToBase64String(buffer, 0, read) });
            }
            await _send(new { type = "file", fileEpoch = _epoch, action = "end", transferId = fileId });
        }
    }

    internal static bool ValidName(string name) =>
        name.Length is > 0 and <= 200 && name.Trim() == name && name.TrimEnd('.') == name &&
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) < 0 &&
        !System.Text.RegularExpressions.Regex.IsMatch(name, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\..*)?\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private static string Unique(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
        return path;
    }

    private void Discard()
    {
        if (_incoming is not { } file) return;
        _incoming = null;
        file.Stream.Dispose();
        try { File.Delete(file.Part); } catch (IOException) { }
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_gate) _queue = _queue.ContinueWith(_ => Discard(), TaskScheduler.Default);
    }
}

internal static class WindowsFiles
{
    private static readonly Guid DownloadsFolder = new("374DE290-123F-4565-9164-39C4925E467B");
    private const uint CreateAlways = 2, GenericWrite = 0x40000000;

    [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folder, uint flags, IntPtr token, out IntPtr path);
    [DllImport("ole32.dll")] private static extern void CoTaskMemFree(IntPtr memory);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    /// Files the user picks on this computer to send the technician; null when they cancel.
    internal static Task<string[]?> PickAsync(CancellationToken cancel)
    {
        var picked = new TaskCompletionSource<string[]?>();
        var thread = new Thread(() =>
        {
            try
            {
                using var dialog = new OpenFileDialog { Multiselect = true, Title = "Choose files to send to your technician", CheckFileExists = true };
                picked.TrySetResult(!cancel.IsCancellationRequested && dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : null);
            }
            catch (Exception error) { picked.TrySetException(error); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return picked.Task;
    }

    /// Downloads\AlviLor of the signed-in user, made when missing.
    internal static string Destination()
    {
        var result = SHGetKnownFolderPath(DownloadsFolder, 0, IntPtr.Zero, out var pointer);
        try
        {
            if (result != 0) throw new FileTransferException("destination_unavailable");
            var folder = Path.Combine(Marshal.PtrToStringUni(pointer)!, "AlviLor");
            Directory.CreateDirectory(folder);
            return folder;
        }
        finally { CoTaskMemFree(pointer); }
    }

    /// Marks a received file as coming from the Internet (its Zone.Identifier stream), as a browser does.
    internal static void MarkDownloaded(string path)
    {
        using var handle = CreateFile(path + ":Zone.Identifier", GenericWrite, 0, IntPtr.Zero, CreateAlways, 0, IntPtr.Zero);
        if (handle.IsInvalid) throw new System.ComponentModel.Win32Exception();
        using var stream = new FileStream(handle, FileAccess.Write);
        var text = System.Text.Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
        stream.Write(text, 0, text.Length);
    }
}
