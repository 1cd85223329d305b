using System.Collections.Concurrent;
using RemoteSupport.Shared;

namespace RemoteSupport.Host;

/// <summary>File transfer state on the shared PC: files coming in and files going out in pieces, carried over the desktop connection.</summary>
internal sealed class FileTransfer
{
    /// <summary>Folder that incoming files go into by default, when no target folder is given.</summary>
    public string DefaultDir { get; } = Path.Combine(UserContext.ProfileDirectory, "Downloads");

    private sealed class Incoming
    {
        public FileStream Stream = null!;
        public string Path = "";
        public long Size;
        public long Written;
    }

    private readonly Dictionary<string, Incoming> _incoming = new();
    private readonly object _lock = new();

    /// <summary>A file being offered for transfer to here. Returns null if it was accepted, otherwise a done message with the failure explanation.</summary>
    public FileDoneMsg? BeginReceive(FileOfferMsg offer)
    {
        try
        {
            var dir = string.IsNullOrWhiteSpace(offer.TargetDir) ? DefaultDir : offer.TargetDir!;
            Directory.CreateDirectory(dir);
            var name = Path.GetFileName(offer.Name);
            var dest = Path.Combine(dir, name);
            // If there's already a file with that name, save ours under a different one so we don't overwrite it
            int n = 1;
            string baseName = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            while (File.Exists(dest)) dest = Path.Combine(dir, $"{baseName} ({n++}){ext}");
            var fs = new FileStream(dest, FileMode.CreateNew, FileAccess.Write);
            if (offer.Size <= 0) { fs.Dispose(); return new FileDoneMsg { FileId = offer.FileId, Ok = true, SavedPath = dest }; } // no pieces will come
            lock (_lock) _incoming[offer.FileId] = new Incoming { Stream = fs, Path = dest, Size = offer.Size };
            return null; // not ready yet; the done message comes when the last piece has arrived
        }
        catch (Exception ex) { return new FileDoneMsg { FileId = offer.FileId, Ok = false, Error = ex.Message }; }
    }

    /// <summary>A piece of a file being transferred to here. Returns null while we're still receiving it, otherwise a done message telling whether the file was saved.</summary>
    public FileDoneMsg? Chunk(string fileId, long offset, ReadOnlyMemory<byte> data)
    {
        Incoming? inc;
        lock (_lock) _incoming.TryGetValue(fileId, out inc);
        if (inc == null) return null; // unknown or no longer being received
        try
        {
            if (offset != inc.Written)
            {
                // A middle part went missing (which doesn't normally happen over a reliable line, but let's be safe)
                lock (_lock) _incoming.Remove(fileId);
                try { inc.Stream.Dispose(); File.Delete(inc.Path); } catch { }
                return new FileDoneMsg { FileId = fileId, Ok = false,
                    Error = $"the link lost part of this file (expected the next piece at {inc.Written:N0} bytes, it arrived at {offset:N0})" };
            }
            inc.Stream.Position = offset;
            inc.Stream.Write(data.Span);
            inc.Written += data.Length;
            if (inc.Written >= inc.Size)
            {
                lock (_lock) _incoming.Remove(fileId);
                inc.Stream.Flush();
                inc.Stream.Dispose();
                return new FileDoneMsg { FileId = fileId, Ok = true, SavedPath = inc.Path };
            }
            return null;
        }
        catch (Exception ex)
        {
            lock (_lock) _incoming.Remove(fileId);
            try { inc.Stream.Dispose(); File.Delete(inc.Path); } catch { }
            return new FileDoneMsg { FileId = fileId, Ok = false, Error = ex.Message };
        }
    }

    /// <summary>Sends a file to the other side, piece by piece. sendBin must not return until the piece has actually been sent (so the file doesn't pile up in memory).</summary>
    public async Task SendFileAsync(string path, string fileId, Action<Msg> sendMsg, Func<byte[], bool> sendBin, CancellationToken ct)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) { sendMsg(new FileDoneMsg { FileId = fileId, Ok = false, Error = "File not found" }); return; }
            sendMsg(new FileOfferMsg { FileId = fileId, Name = fi.Name, Size = fi.Length });
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var buf = new byte[64 * 1024];
            long offset = 0;
            int read;
            while ((read = await fs.ReadAsync(buf, ct)) > 0)
            {
                if (!await FileSetSender.SendChunkAsync(sendBin, Bin.FileChunk(fileId, offset, buf.AsSpan(0, read)), ct))
                { sendMsg(new FileDoneMsg { FileId = fileId, Ok = false, Error = "the link would not carry the whole file" }); return; }
                offset += read;
                await Task.Delay(1, ct); // keep the screens going while the file is sent
            }
            sendMsg(new FileDoneMsg { FileId = fileId, Ok = true, SavedPath = path });
        }
        catch (Exception ex)
        {
            sendMsg(new FileDoneMsg { FileId = fileId, Ok = false, Error = ex.Message });
        }
    }

    /// <summary>Lists the contents of a folder on this PC. If no path is given, lists the drives instead.</summary>
    public FileListMsg List(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || path == "\\" || path == "/")
            {
                // Top level: the drives
                var drives = DriveInfo.GetDrives().Where(d => d.IsReady)
                    .Select(d => new FileEntry { Name = d.Name, IsDir = true }).ToList();
                return new FileListMsg { Path = "", Entries = drives };
            }
            var di = new DirectoryInfo(path);
            var list = new List<FileEntry>();
            foreach (var d in di.GetDirectories()) { try { list.Add(new FileEntry { Name = d.Name, IsDir = true, Modified = d.LastWriteTime }); } catch { } }
            foreach (var f in di.GetFiles()) { try { list.Add(new FileEntry { Name = f.Name, Size = f.Length, Modified = f.LastWriteTime }); } catch { } }
            return new FileListMsg { Path = di.FullName, Entries = list };
        }
        catch (Exception ex) { return new FileListMsg { Path = path!, Error = ex.Message }; }
    }
}
