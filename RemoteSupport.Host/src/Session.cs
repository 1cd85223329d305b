using System.Diagnostics;
using RemoteSupport.Media;
using RemoteSupport.Shared;

namespace RemoteSupport.Host;

/// <summary>
/// One support session, from the link to the server to its end: the consent question, the
/// "being controlled" notice, the screen's frames paced on the viewer's acknowledgements, and
/// the technician's requests (files, audio diagnostics, the Explorer selection). Nothing is
/// shared before the person allowed it; a declined, timed-out or withdrawn question ends it.
/// </summary>
internal sealed class Session
{
    const int JpegQuality = 70, FrameMs = 33, Fps = 30;

    private readonly HostArgs _args;
    private readonly Branding _brand;
    private readonly FileTransfer _files = new();
    private readonly FramePacer _pacer = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly CancellationTokenSource _end = new(), _withdrawn = new();
    private HostLink _link = null!;
    private volatile bool _allowed, _filesAllowed;

    public Session(HostArgs args, Branding brand) { _args = args; _brand = brand; }

    /// <summary>Runs the session to its end; the Host's exit code.</summary>
    public int Run()
    {
        HostTrace.Write($"session {_args.Session}: {_args.Tech} at {_args.Server}, consent {(_args.AskConsent ? "ask" : "auto")}");
        var (link, why) = HostLink.ConnectAsync(_args.Server, _args.Session, _args.Token, _end.Token).GetAwaiter().GetResult();
        if (link is null)
        {
            HostTrace.Write("session: the server did not take this Host: " + why);
            return 1;
        }
        _link = link;
        using var _ = _link;
        _link.OnMessage += Handle;
        _link.OnBinary += HandleBinary;
        // The server gone or the session ended: a question still standing is taken away.
        _end.Token.Register(_withdrawn.Cancel);
        var receiving = Task.Run(async () => { await _link.RunAsync(_end.Token); _end.Cancel(); });

        var (answer, files) = _args.AskConsent
            ? ConsentPrompt.Ask(_brand, _args.Tech, _link.Welcome.ConsentSeconds, _withdrawn.Token, _args.Visitor)
            : (ConsentAnswer.Allowed, false);
        // A visitor's technician copies files only when the person ticked the box.
        _filesAllowed = answer == ConsentAnswer.Allowed && (_args.Visitor.Length == 0 || files);
        _link.Send(new ConsentAnswerMsg { Answer = answer, FilesAllowed = _filesAllowed });
        HostTrace.Write($"session: consent {answer}" + (_filesAllowed ? ", files allowed" : ""));
        if (answer != ConsentAnswer.Allowed) return Finish(receiving, null);

        _allowed = true;
        ControlledNotice? notice = null;
        if (_args.Notice)
        {
            notice = new ControlledNotice();
            notice.Set(ControlledNotice.Wording(new[] { _args.Tech.Length > 0 ? _args.Tech : "a technician" }));
        }
        var frames = Task.Run(() => Frames(_end.Token));
        _end.Token.WaitHandle.WaitOne();
        frames.Wait(5000);
        return Finish(receiving, notice);
    }

    private int Finish(Task receiving, ControlledNotice? notice)
    {
        try { notice?.Hide(); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { HostTrace.Write("notice: " + e.Message); }
        _end.Cancel();
        _link.Close();
        receiving.Wait(3000);
        HostTrace.Write($"session {_args.Session}: ended");
        return 0;
    }

    private void Send(Msg msg) => _link.Send(msg);

    private void Handle(object msg)
    {
        switch (msg)
        {
            case FrameAckMsg m: _pacer.OnAck(m.Frames, _clock.Elapsed.TotalMilliseconds); return;
            case ConsentWithdrawnMsg: _withdrawn.Cancel(); return;
            case SessionEndedMsg: _end.Cancel(); return;
        }
        if (!_allowed) return;
        switch (msg)
        {
            case FileOfferMsg m:
                if (!_filesAllowed) Send(new FileDoneMsg { FileId = m.FileId, Ok = false, Error = FilesRefused });
                else if (_files.BeginReceive(m) is { } done) Send(done);
                break;
            case FileListRequestMsg m:
                Send(_filesAllowed ? _files.List(m.Path) : new FileListMsg { Path = m.Path, Error = FilesRefused });
                break;
            case FileFetchMsg m:
                if (!_filesAllowed) Send(new FileDoneMsg { FileId = m.FileId, Ok = false, Error = FilesRefused });
                else _ = _files.SendFileAsync(m.Path, m.FileId, Send, _link.SendBin, _end.Token);
                break;
            case AudioDiagnosticsRequestMsg:
                _ = Task.Run(() => Send(AudioDiagnostics.Collect()));
                break;
            case SelectionRequestMsg:
                _ = Task.Run(() => Send(Selection()));
                break;
        }
    }

    private const string FilesRefused = "the person at the computer did not allow files to be copied";

    private void HandleBinary(byte[] frame)
    {
        if (!_allowed || !_filesAllowed || Bin.ReadFileChunk(frame) is not { } c) return;
        if (_files.Chunk(c.FileId, c.Offset, c.Data) is { } done) Send(done);
    }

    private static SelectionMsg Selection()
    {
        try
        {
            var a = ExplorerSelection.ReadAsUser();
            return new SelectionMsg { Where = a.Where, Folder = a.Folder, Paths = a.Paths, Why = a.Why };
        }
        catch (Exception e)
        {
            HostTrace.Write("selection: " + e);
            return new SelectionMsg { Why = $"{e.GetType().Name}: {e.Message}" };
        }
    }

    /// <summary>The screen's frames until the session ends, each sent only while the pacer's window
    /// has room: H.264 while the capture gives GPU frames and an encoder takes them (its bitrate
    /// held to the pacer's cap), JPEG tiles of what changed otherwise. A capture that cannot start
    /// is reported and the session goes on without pictures.</summary>
    private void Frames(CancellationToken ct)
    {
        IScreenSource source;
        try { source = new DxgiCapture(); }
        catch (Exception e)
        {
            ReportCapture($"the screen cannot be captured ({e.GetType().Name}: {e.Message})");
            return;
        }
        H264Encoder? encoder = null;
        using (source)
        {
            Send(new MonitorsMsg { Monitors = source.Monitors, Capture = source.Name });
            int monitor = (source.Monitors.FirstOrDefault(m => m.Primary) ?? source.Monitors[0]).Index;
            var gpu = source as DxgiCapture;
            nint encoderDevice = 0;
            string reported = "";
            bool whole = true;
            while (!ct.IsCancellationRequested)
            {
                double now = _clock.Elapsed.TotalMilliseconds;
                if (!_pacer.MaySend(now)) { ct.WaitHandle.WaitOne(5); continue; }
                byte[]? frame = null;
                if (gpu is not null && gpu.TryAcquireGpuFrame(monitor, whole, out var texture))
                {
                    try
                    {
                        // A rebuilt output comes with a new device: the encoder is made again on it.
                        if (encoder is null || encoderDevice != texture.Device)
                        {
                            encoder?.Dispose();
                            encoder = null;
                            encoder = new H264Encoder(texture.Device, texture.Width, texture.Height, Fps, JpegQuality);
                            encoderDevice = texture.Device;
                            whole = true;
                        }
                        int cap = _pacer.BitrateCap(now, encoder.Bitrate);
                        encoder.TrySetBitrate(cap > 0 ? cap : encoder.Bitrate);
                        var packets = encoder.Encode(texture.Texture, whole);
                        if (packets.Count > 0)
                            frame = Bin.Video(monitor, packets.Any(p => p.KeyFrame), packets.SelectMany(p => p.Data).ToArray());
                    }
                    catch (Exception e)
                    {
                        HostTrace.Write($"capture: no H.264 here ({e.GetType().Name}: {e.Message}); JPEG tiles instead");
                        encoder?.Dispose();
                        encoder = null;
                        gpu = null;
                        whole = true;
                    }
                }
                else if (gpu is not null && gpu.LastError.Length > 0) { gpu = null; whole = true; }
                if (gpu is null)
                {
                    var tiles = source.CaptureTiles(monitor, JpegQuality, whole);
                    if (tiles.Count > 0) frame = Bin.Tiles(monitor, tiles);
                }
                if (frame is not null && _link.SendBin(frame)) { _pacer.OnSent(frame.Length, now); whole = false; }
                if (source.LastError.Length > 0 && source.LastError != reported) ReportCapture(source.LastError);
                reported = source.LastError;
                ct.WaitHandle.WaitOne(FrameMs);
            }
            encoder?.Dispose();
        }
    }

    private void ReportCapture(string error)
    {
        HostTrace.Write("capture: " + error);
        Send(new CaptureErrorMsg { Error = error });
    }
}
