/*
 * Captures a monitor through DXGI Desktop Duplication and hands it out either as JPEG tiles of
 * changed 128-pixel squares or as a Direct3D 11 texture for GPU use. Each monitor gets a lazily
 * built Output holding the device, context, duplication, a CPU-readable staging texture, a tightly
 * packed BGRA copy of the last frame in unmanaged memory and an optional GPU texture; outputs are
 * keyed by monitor index and rebuilt when the monitor's geometry changes. The tile path acquires a
 * frame, copies it to staging, maps it, copies into the CPU frame only the tiles whose bytes
 * differ, then JPEG-encodes the tiles still marked dirty straight from that buffer. The GPU path
 * copies each new frame into the video texture and estimates the changed share of the screen from
 * move and dirty rects. A failure while taking a frame drops the output so the next call builds a
 * fresh one, and a GDI screen copy seeds the frame buffer so the first diff has a baseline.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RemoteSupport.Shared;
namespace RemoteSupport.Host;
public sealed class DxgiCapture : IScreenSource, IDisposable
{
    /// <summary>
    /// Tile edge in pixels; a 1920x1080 monitor gives (1920+127)/128 = 15 columns and
    /// (1080+127)/128 = 9 rows.
    /// </summary>
    const int Tile = 128;
    /// <summary>
    /// When true and a diff is wanted, tiles are first marked from the frame's move and dirty
    /// rects; as set, every tile is marked and the byte comparison alone decides which ones
    /// changed.
    /// </summary>
    const bool UseRectsForTiles = false;
    /// <summary>
    /// Per-monitor capture state keyed by MonitorInfo.Index; entries are created lazily and
    /// disposed on geometry change, frame failure, ReleaseIdle or Dispose.
    /// </summary>
    readonly Dictionary<int, Output> _outputs = [];
    /// <summary>
    /// Set by TryTakeFrame to the milliseconds spent comparing and copying tiles, so CaptureTiles
    /// can subtract it from the total to report capture time alone.
    /// </summary>
    double _lastDiffMs;
    public List<MonitorInfo> Monitors { get; private set; } = [];
    public int TileScale { get; set; } = 1;
    public string Name => "DXGI Desktop Duplication";
    public CaptureTiming LastTiming { get; private set; }
    public string LastError { get; private set; } = "";
    /// <summary>
    /// Counts calls to Drop, made each time a frame step throws and its output is torn down.
    /// </summary>
    public int Rebuilds { get; private set; }
    /// <summary>
    /// Fraction of the screen, 0 to 1, that changed in the last GPU frame; 0 when a frame arrived
    /// with no new content, 1 when metadata could not be read.
    /// </summary>
    public double LastVideoChange { get; private set; } = 1;
    /// <summary>
    /// Reason ChangedShare last fell back to 1; a later successful estimate does not clear it.
    /// </summary>
    public string ShareWhy { get; private set; } = "";
    /// <summary>
    /// JPEG encoder looked up once by JpegCodec and reused for every tile.
    /// </summary>
    static ImageCodecInfo? _jpeg;
    /// <summary>
    /// Duplicates the primary monitor, or the first one listed, straight away, so a machine where
    /// duplication is refused fails here with the exception from Create rather than on first
    /// capture.
    /// </summary>
    public DxgiCapture()
    {
        Refresh();
        MonitorInfo first = Monitors.FirstOrDefault(m => m.Primary) ?? Monitors.FirstOrDefault()
            ?? throw new NotSupportedException("no monitors were found");
        _outputs[first.Index] = Create(first);
    }
    public void Refresh() => Monitors = ScreenCapture.EnumerateMonitors();
    /// <summary>
    /// Returns only the tiles that changed since the previous call, or every tile when forceFull or
    /// a fresh output requires it; problems are reported through LastError and an empty list rather
    /// than thrown.
    /// </summary>
    public List<(int x, int y, int w, int h, byte[] jpeg)> CaptureTiles(
        int monitor, int jpegQuality, bool forceFull)
    {
        List<(int x, int y, int w, int h, byte[] jpeg)> tiles = [];
        MonitorInfo? mon = Monitors.FirstOrDefault(m => m.Index == monitor);
        if (mon is null) { LastError = $"no monitor with index {monitor}"; return tiles; }
        long t0 = Stopwatch.GetTimestamp();
        Output output;
        try { output = GetOrCreate(mon); }
        catch (Exception ex) { LastError = ex.Message; return tiles; }
        if (output is null) return tiles;
        bool[] dirty;
        double captureMs;
        try
        {
            // When no new frame is ready and nothing forces a resend, the call records timing and
            // returns no tiles.
            if (!TryTakeFrame(output, out dirty, forceFull))
            {
                LastTiming = new CaptureTiming(ScreenCapture.Ms(t0), 0, 0, 0, output.Cols * output.Rows, 0);
                return tiles;
            }
            // The elapsed time includes TryTakeFrame's diff, so subtracting it leaves acquisition,
            // copy and map time.
            captureMs = ScreenCapture.Ms(t0) - _lastDiffMs;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // Any exception while taking a frame, including lost access, disposes the output so
            // the next call rebuilds it through GetOrCreate.
            Drop(mon.Index);
            return tiles;
        }
        long t1 = Stopwatch.GetTimestamp();
        long bytes = 0;
        using EncoderParameters ep = JpegParameters(jpegQuality);
        // One parameter set and the cached codec serve every tile in this call.
        ImageCodecInfo codec = JpegCodec();
        for (int r = 0; r < output.Rows; r++)
        {
            for (int c = 0; c < output.Cols; c++)
            {
                if (!dirty[r * output.Cols + c]) continue;
                int x = c * Tile, y = r * Tile;
                // Edge tiles are clipped to the monitor; at height 1080 the ninth row starts at
                // 1024 and is 56 pixels tall.
                int w = Math.Min(Tile, output.Width - x), h = Math.Min(Tile, output.Height - y);
                if (w <= 0 || h <= 0) continue;
                using Bitmap view = new(w, h, output.Stride, PixelFormat.Format32bppRgb,
                    output.Frame + y * output.Stride + x * 4);
                // The tile view wraps the frame buffer in place at the tile's origin with the
                // full-frame stride, so encoding reads the pixels without copying them;
                // Format32bppRgb ignores the fourth byte.
                byte[] jpeg = ScreenCapture.TileJpeg(view, TileScale, codec, ep);
                bytes += jpeg.Length;
                tiles.Add((x, y, w, h, jpeg));
            }
        }
        LastTiming = new CaptureTiming(captureMs, _lastDiffMs,
            ScreenCapture.Ms(t1), tiles.Count, output.Cols * output.Rows, bytes);
        LastError = "";
        return tiles;
    }
    /// <summary>
    /// Hands out the output's own device and video texture; Output.Dispose releases them, so the
    /// frame stays usable only while that output lives.
    /// </summary>
    public bool TryAcquireGpuFrame(int monitor, bool forceFull, out GpuFrame frame)
    {
        frame = default;
        MonitorInfo? mon = Monitors.FirstOrDefault(m => m.Index == monitor);
        if (mon is null) { LastError = $"no monitor with index {monitor}"; return false; }
        long t0 = Stopwatch.GetTimestamp();
        Output output;
        try { output = GetOrCreate(mon); }
        catch (Exception ex) { LastError = ex.Message; return false; }
        if (output is null) return false;
        try
        {
            // The video texture is created on first use for each output.
            if (!EnsureVideoTexture(output)) return false;
            if (!TryCopyToVideo(output, forceFull))
            {
                LastTiming = new CaptureTiming(ScreenCapture.Ms(t0), 0, 0, 0, 1, 0);
                return false;
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Drop(mon.Index);
            return false;
        }
        LastTiming = new CaptureTiming(ScreenCapture.Ms(t0), 0, 0, 1, 1, 0);
        LastError = "";
        frame = new GpuFrame(output.Device, output.Video, output.Width, output.Height);
        return true;
    }
    /// <summary>
    /// Creates a GPU-only BGRA texture the size of the monitor, bindable as shader resource and
    /// render target; when the output is primed it starts with the CPU frame's pixels, so a forced
    /// send before any duplicated frame still has a picture, otherwise it starts without initial
    /// contents.
    /// </summary>
    bool EnsureVideoTexture(Output o)
    {
        if (o.Video != 0) return true;
        Dxgi.D3D11_TEXTURE2D_DESC desc = new()
        {
            Width = (uint)o.Width,
            Height = (uint)o.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Dxgi.DXGI_FORMAT_B8G8R8A8_UNORM,
            SampleCount = 1,
            SampleQuality = 0,
            Usage = Dxgi.D3D11_USAGE_DEFAULT,
            BindFlags = Dxgi.D3D11_BIND_SHADER_RESOURCE | Dxgi.D3D11_BIND_RENDER_TARGET,
            CPUAccessFlags = 0,
            MiscFlags = 0
        };
        // The initial-data struct is marshalled to unmanaged memory so its pointer can be passed,
        // and it is freed in the finally whether or not creation succeeds.
        nint init = Marshal.AllocHGlobal(Marshal.SizeOf<Dxgi.D3D11_SUBRESOURCE_DATA>());
        try
        {
            Dxgi.D3D11_SUBRESOURCE_DATA data = new()
            { pSysMem = o.Frame, SysMemPitch = (uint)o.Stride, SysMemSlicePitch = 0 };
            Marshal.StructureToPtr(data, init, false);
            int hr = Dxgi.CreateTexture2D(o.Device, ref desc, o.Primed ? init : 0, out o.Video);
            // Resetting the handle to 0 makes the next call try creation again.
            if (hr != Dxgi.S_OK || o.Video == 0)
            {
                o.Video = 0;
                LastError = "a video frame texture could not be created: " + Dxgi.Explain(hr);
                return false;
            }
            return true;
        }
        finally { Marshal.FreeHGlobal(init); }
    }
    /// <summary>
    /// Polls for a frame without waiting and copies it on the GPU into the video texture; true
    /// means the texture holds something worth sending.
    /// </summary>
    bool TryCopyToVideo(Output o, bool forceFull)
    {
        // A frame still held must be released before AcquireNextFrame can hand out another.
        if (o.HoldingFrame) { Dxgi.ReleaseFrame(o.Duplication); o.HoldingFrame = false; }
        int hr = Dxgi.AcquireNextFrame(o.Duplication, 0, out Dxgi.DXGI_OUTDUPL_FRAME_INFO info, out nint resource);
        if (hr == Dxgi.DXGI_ERROR_WAIT_TIMEOUT)
        {
            // With no new frame, a forced or pending whole-frame send reuses the texture's current
            // contents, but only once a picture has been put there.
            if ((forceFull || o.NeedsWholeFrame) && o.Primed)
            { o.NeedsWholeFrame = false; return true; }
            return false;
        }
        // Lost access throws so the caller drops and rebuilds the output; other errors only skip
        // this frame.
        if (hr == Dxgi.DXGI_ERROR_ACCESS_LOST) { LastError = Dxgi.Explain(hr); throw new InvalidOperationException(Dxgi.Explain(hr)); }
        if (hr != Dxgi.S_OK) { LastError = Dxgi.Explain(hr); return false; }
        // The finally releases the resource and the acquired frame on every path past this point,
        // so no frame is held between calls.
        try
        {
            if (resource == 0) return false;
            // A nonzero LastPresentTime means a new image was presented; nonzero AccumulatedFrames
            // means updates were folded into this frame.
            bool changed = info.LastPresentTime != 0 || info.AccumulatedFrames != 0;
            // A frame with no new image is skipped unless a whole frame is forced or still
            // pending.
            if (!changed && !forceFull && !o.NeedsWholeFrame) return false;
            Guid id = Dxgi.IID_ID3D11Texture2D;
            if (Dxgi.QueryInterface(resource, ref id, out nint texture) != 0 || texture == 0)
            { LastError = "the duplicated frame was not a texture"; return false; }
            try { Dxgi.CopyResource(o.Context, o.Video, texture); }
            finally { Dxgi.Release(texture); }
            LastVideoChange = changed ? ChangedShare(o, info) : 0;
            o.Primed = true;
            o.NeedsWholeFrame = false;
            return true;
        }
        finally { Dxgi.Release(resource); Dxgi.ReleaseFrame(o.Duplication); }
    }
    /// <summary>
    /// Fills dirty with one flag per tile in row-major order and brings the CPU frame up to date
    /// from a fresh duplicated frame; false means there is nothing to send.
    /// </summary>
    bool TryTakeFrame(Output o, out bool[] dirty, bool forceFull)
    {
        dirty = new bool[o.Cols * o.Rows];
        // Read before anything sets Primed, so a first diff after a failed GDI prime still reports
        // every tile.
        bool wasPrimed = o.Primed;
        // Reset so paths that do no diff report zero diff time.
        _lastDiffMs = 0;
        if (o.HoldingFrame) { Dxgi.ReleaseFrame(o.Duplication); o.HoldingFrame = false; }
        int hr = Dxgi.AcquireNextFrame(o.Duplication,
            0, out Dxgi.DXGI_OUTDUPL_FRAME_INFO info, out nint resource);
        if (hr == Dxgi.DXGI_ERROR_WAIT_TIMEOUT)
        {
            // With no new frame, a forced or pending whole-frame send marks every tile and reuses
            // the buffer, which must already hold a picture.
            if ((forceFull || o.NeedsWholeFrame) && o.Primed)
            { MarkAll(dirty); o.NeedsWholeFrame = false; return true; }
            return false;
        }
        if (hr == Dxgi.DXGI_ERROR_ACCESS_LOST) { LastError = Dxgi.Explain(hr); throw new InvalidOperationException(Dxgi.Explain(hr)); }
        if (hr != Dxgi.S_OK) { LastError = Dxgi.Explain(hr); return false; }
        try
        {
            if (resource == 0) return false;
            // Nothing presented and nothing accumulated means no new image; without forceFull the
            // frame is skipped.
            if (info.LastPresentTime == 0 && info.AccumulatedFrames == 0 && !forceFull) return false;
            Guid id = Dxgi.IID_ID3D11Texture2D;
            if (Dxgi.QueryInterface(resource, ref id, out nint texture) != 0 || texture == 0)
            {
                LastError = "the duplicated frame was not a texture";
                return false;
            }
            try
            {
                // Copying into the staging texture on the GPU is what lets the CPU read the frame
                // through Map.
                Dxgi.CopyResource(o.Context, o.Staging, texture);
                if (Dxgi.Map(o.Context, o.Staging, 0, Dxgi.D3D11_MAP_READ, 0, out Dxgi.D3D11_MAPPED_SUBRESOURCE mapped) != 0 || mapped.pData == 0)
                { LastError = "the staging texture could not be mapped"; return false; }
                try
                {
                    // A diff against the buffer only makes sense when it holds the previous frame
                    // and no full resend is pending.
                    bool needsDiff = !forceFull && !o.NeedsWholeFrame && o.Primed;
                    bool sawMetadata = false;
                    if (UseRectsForTiles && needsDiff) sawMetadata = TryMarkFromMetadata(o, info, dirty);
                    // Without metadata every tile is checked; the byte comparison below then
                    // clears the unchanged ones.
                    if (!sawMetadata) MarkAll(dirty);
                    long t0 = Stopwatch.GetTimestamp();
                    for (int r = 0; r < o.Rows; r++)
                        for (int c = 0; c < o.Cols; c++)
                        {
                            int i = r * o.Cols + c;
                            if (!dirty[i]) continue;
                            int x = c * Tile, y = r * Tile;
                            int w = Math.Min(Tile, o.Width - x), h = Math.Min(Tile, o.Height - y);
                            // Copies the tile into the buffer only when some byte differs, keeping
                            // the buffer equal to the latest frame.
                            bool copied = CopyTileIfDifferent(mapped, o, x, y, w, h);
                            // Unchanged tiles are still sent when a whole frame is forced,
                            // pending, or the buffer had no baseline; NeedsWholeFrame is read here
                            // before it is cleared below.
                            dirty[i] = copied || forceFull || o.NeedsWholeFrame || !wasPrimed;
                        }
                    _lastDiffMs = ScreenCapture.Ms(t0);
                    o.Primed = true;
                    o.NeedsWholeFrame = false;
                }
                finally { Dxgi.Unmap(o.Context, o.Staging, 0); }
            }
            finally { Dxgi.Release(texture); }
        }
        finally { Dxgi.Release(resource); Dxgi.ReleaseFrame(o.Duplication); }
        return true;
    }
    /// <summary>
    /// Estimates the changed fraction from the frame's metadata: each move rect counts its
    /// destination area twice, each dirty rect its area once, capped at 1. On 1920x1080 (2,073,600
    /// pixels) one 200x100 dirty rect gives 20,000/2,073,600, about 0.0096; missing or refused
    /// metadata returns 1.
    /// </summary>
    unsafe double ChangedShare(Output o, Dxgi.DXGI_OUTDUPL_FRAME_INFO info)
    {
        // Inverted rectangles count as zero area.
        long Area(Dxgi.RECT c) => Math.Max(0L, c.Right - c.Left) * Math.Max(0L, c.Bottom - c.Top);
        int buffer = (int)info.TotalMetadataBufferSize;
        if (buffer <= 0 || o.Width <= 0 || o.Height <= 0) { ShareWhy = $"no metadata ({buffer} bytes)"; return 1; }
        // Move rects and dirty rects share one buffer sized to the total metadata: move rects fill
        // the start and dirty rects are read into the bytes left after them.
        nint mem = Marshal.AllocHGlobal(buffer);
        try
        {
            long changed = 0;
            int hr = Dxgi.GetFrameMoveRects(o.Duplication, (uint)buffer,
                (Dxgi.DXGI_OUTDUPL_MOVE_RECT*)mem, out uint usedMove);
            if (hr != Dxgi.S_OK) { ShareWhy = "move rects refused: " + Dxgi.Explain(hr); return 1; }
            Dxgi.DXGI_OUTDUPL_MOVE_RECT* moves = (Dxgi.DXGI_OUTDUPL_MOVE_RECT*)mem;
            int moveCount = (int)(usedMove / (uint)sizeof(Dxgi.DXGI_OUTDUPL_MOVE_RECT));
            for (int i = 0; i < moveCount; i++) changed += Area(moves[i].Destination) * 2;
            int dirtyBytes = buffer - (int)usedMove;
            if (dirtyBytes > 0)
            {
                Dxgi.RECT* rects = (Dxgi.RECT*)(mem + (int)usedMove);
                hr = Dxgi.GetFrameDirtyRects(o.Duplication, (uint)dirtyBytes, rects, out usedMove);
                if (hr != Dxgi.S_OK) { ShareWhy = "dirty rects refused: " + Dxgi.Explain(hr); return 1; }
                int dirtyCount = (int)(usedMove / (uint)sizeof(Dxgi.RECT));
                for (int i = 0; i < dirtyCount; i++) changed += Area(rects[i]);
            }
            return Math.Min(1, (double)changed / ((long)o.Width * o.Height));
        }
        finally { Marshal.FreeHGlobal(mem); }
    }
    /// <summary>
    /// Marks tiles from the frame's metadata, returning false when it is absent or refused so the
    /// caller marks every tile instead; each move marks both its destination and its source area,
    /// since both change on screen.
    /// </summary>
    unsafe bool TryMarkFromMetadata(Output o,
        Dxgi.DXGI_OUTDUPL_FRAME_INFO info, bool[] dirty)
    {
        int buffer = (int)info.TotalMetadataBufferSize;
        if (buffer <= 0) return false;
        nint mem = Marshal.AllocHGlobal(buffer);
        try
        {
            int hr = Dxgi.GetFrameMoveRects(o.Duplication, (uint)buffer,
                (Dxgi.DXGI_OUTDUPL_MOVE_RECT*)mem, out uint usedMove);
            if (hr != Dxgi.S_OK) return false;
            Dxgi.DXGI_OUTDUPL_MOVE_RECT* moves = (Dxgi.DXGI_OUTDUPL_MOVE_RECT*)mem;
            int moveCount = (int)(usedMove / (uint)sizeof(Dxgi.DXGI_OUTDUPL_MOVE_RECT));
            for (int i = 0; i < moveCount; i++)
            {
                Dxgi.DXGI_OUTDUPL_MOVE_RECT move = moves[i];
                Mark(o, dirty, move.Destination);
                int w = move.Destination.Right - move.Destination.Left;
                int h = move.Destination.Bottom - move.Destination.Top;
                Mark(o, dirty, new Dxgi.RECT
                {
                    Left = move.SourceX,
                    Top = move.SourceY,
                    Right = move.SourceX + w,
                    Bottom = move.SourceY + h
                });
            }
            int dirtyBytes = buffer - (int)usedMove;
            // With no room left for dirty rects, the metadata counts as used only if a move rect
            // was found.
            if (dirtyBytes <= 0) return moveCount > 0;
            Dxgi.RECT* rects = (Dxgi.RECT*)(mem + (int)usedMove);
            hr = Dxgi.GetFrameDirtyRects(o.Duplication, (uint)dirtyBytes, rects, out usedMove);
            if (hr != Dxgi.S_OK) return false;
            int dirtyCount = (int)(usedMove / (uint)sizeof(Dxgi.RECT));
            for (int i = 0; i < dirtyCount; i++) Mark(o, dirty, rects[i]);
            return true;
        }
        finally { Marshal.FreeHGlobal(mem); }
    }
    static void MarkAll(bool[] dirty)
    {
        for (int i = 0; i < dirty.Length; i++) dirty[i] = true;
    }
    /// <summary>
    /// Maps a pixel rectangle, right and bottom exclusive, to the tile columns and rows it touches,
    /// clamped to the monitor; Left 130 and Right 300 mark columns 130/128 = 1 through 299/128 = 2.
    /// </summary>
    static void Mark(Output o, bool[] dirty, Dxgi.RECT r)
    {
        int left = Math.Clamp(r.Left, 0, Math.Max(0, o.Width - 1)) / Tile;
        int top = Math.Clamp(r.Top, 0, Math.Max(0, o.Height - 1)) / Tile;
        int right = Math.Clamp(r.Right - 1, 0, Math.Max(0, o.Width - 1)) / Tile;
        int bottom = Math.Clamp(r.Bottom - 1, 0, Math.Max(0, o.Height - 1)) / Tile;
        for (int row = top; row <= bottom; row++)
            for (int col = left; col <= right; col++)
                dirty[row * o.Cols + col] = true;
    }
    /// <summary>
    /// Mapped staging rows are RowPitch apart, which can exceed the width times 4, while buffer
    /// rows are Stride apart; rows of w*4 bytes are compared until the first difference, and only
    /// then is the whole tile copied. All rows equal returns false and leaves the buffer untouched.
    /// </summary>
    unsafe static bool CopyTileIfDifferent(Dxgi.D3D11_MAPPED_SUBRESOURCE mapped, Output o, int x, int y, int w, int h)
    {
        if (w <= 0 || h <= 0) return false;
        // The row offset is formed in long arithmetic before adding to the pointer.
        byte* src = (byte*)(mapped.pData + (nint)((long)y * mapped.RowPitch) + (nint)(x * 4));
        byte* dst = (byte*)(o.Frame + (nint)((long)y * o.Stride) + (nint)(x * 4));
        int bytes = w * 4;
        bool equal = true;
        for (int row = 0; row < h; row++)
        {
            if (!new ReadOnlySpan<byte>(src + (nint)row * mapped.RowPitch, bytes)
                .SequenceEqual(new ReadOnlySpan<byte>(dst + (nint)row * o.Stride, bytes)))
            {
                equal = false;
                break;
            }
        }
        if (equal) return false;
        for (int row = 0; row < h; row++)
            Buffer.MemoryCopy(src + (nint)row * mapped.RowPitch, dst + (nint)row * o.Stride, bytes, bytes);
        return true;
    }
    /// <summary>
    /// An existing output is reused only while its position and size match the monitor list; any
    /// change disposes it and duplicates afresh, which restarts priming and forces a whole frame.
    /// </summary>
    Output GetOrCreate(MonitorInfo mon)
    {
        if (_outputs.TryGetValue(mon.Index, out Output? o))
        {
            if (o.X == mon.X && o.Y == mon.Y && o.Width == mon.Width && o.Height == mon.Height) return o;
            o.Dispose();
            _outputs.Remove(mon.Index);
        }
        Output created = Create(mon);
        _outputs[mon.Index] = created;
        return created;
    }
    void Drop(int monitorIndex)
    {
        if (_outputs.TryGetValue(monitorIndex, out Output? o)) { o.Dispose(); _outputs.Remove(monitorIndex); }
        Rebuilds++;
    }
    /// <summary>
    /// Frees every output's GPU objects and frame memory; the next capture rebuilds the output it
    /// needs through GetOrCreate.
    /// </summary>
    public void ReleaseIdle()
    {
        if (_outputs.Count == 0) return;
        foreach (Output o in _outputs.Values) o.Dispose();
        _outputs.Clear();
    }
    /// <summary>
    /// Builds a device on the monitor's adapter, duplicates the output, allocates the CPU frame and
    /// the staging texture, then primes the frame from GDI.
    /// </summary>
    Output Create(MonitorInfo mon)
    {
        // FindOutput returns its own references to the adapter and the IDXGIOutput1, released by
        // the finally below once duplication is set up.
        var (adapter, output) = FindOutput(mon);
        nint device = 0, context = 0;
        try
        {
            // Video support is asked for first and dropped on the retry if the driver refuses it.
            int hr = Dxgi.D3D11CreateDevice(adapter, Dxgi.D3D_DRIVER_TYPE_UNKNOWN,
                0, Dxgi.D3D11_CREATE_DEVICE_BGRA_SUPPORT | Dxgi.D3D11_CREATE_DEVICE_VIDEO_SUPPORT,
                0, 0, Dxgi.D3D11_SDK_VERSION, out device, out _, out context);
            if (hr != Dxgi.S_OK || device == 0)
                hr = Dxgi.D3D11CreateDevice(adapter, Dxgi.D3D_DRIVER_TYPE_UNKNOWN,
                    0, Dxgi.D3D11_CREATE_DEVICE_BGRA_SUPPORT,
                    0, 0, Dxgi.D3D11_SDK_VERSION, out device, out _, out context);
            if (hr != Dxgi.S_OK || device == 0)
                throw new NotSupportedException("Direct3D 11 would not start on the adapter driving monitor "
                    + mon.Index + ": " + Dxgi.Explain(hr));
            hr = Dxgi.DuplicateOutput(output, device, out nint duplication);
            if (hr != Dxgi.S_OK || duplication == 0)
                throw new NotSupportedException("Desktop Duplication was refused for monitor "
                    + mon.Index + ": " + Dxgi.Explain(hr));
            Output o = new()
            {
                Device = device, Context = context, Duplication = duplication,
                X = mon.X, Y = mon.Y, Width = mon.Width, Height = mon.Height,
                Stride = mon.Width * 4,
                Cols = (mon.Width + Tile - 1) / Tile, Rows = (mon.Height + Tile - 1) / Tile
            };
            // The CPU frame is tightly packed at Width*4 bytes per row, so 1920x1080 takes
            // 8,294,400 bytes.
            o.Frame = Marshal.AllocHGlobal(o.Stride * o.Height);
            Dxgi.D3D11_TEXTURE2D_DESC d = new()
            {
                Width = (uint)mon.Width, Height = (uint)mon.Height, MipLevels = 1, ArraySize = 1,
                Format = Dxgi.DXGI_FORMAT_B8G8R8A8_UNORM, SampleCount = 1, SampleQuality = 0,
                Usage = Dxgi.D3D11_USAGE_STAGING, BindFlags = 0,
                CPUAccessFlags = Dxgi.D3D11_CPU_ACCESS_READ, MiscFlags = 0
            };
            if (Dxgi.CreateTexture2D(device, ref d, 0, out o.Staging) != 0 || o.Staging == 0)
            {
                device = context = 0; // the output's Dispose releases them
                o.Dispose();
                throw new NotSupportedException("a readback texture could not be created");
            }
            // Zeroing the locals hands ownership to the Output so the finally skips them; on any
            // earlier throw they are still set and get released there.
            device = context = 0;
            // Seeds the buffer and sets Primed when the GDI copy works.
            PrimeFromGdi(o, mon);
            return o;
        }
        finally
        {
            Dxgi.Release(output);
            Dxgi.Release(adapter);
            Dxgi.ReleaseAndClear(ref context);
            Dxgi.ReleaseAndClear(ref device);
        }
    }
    /// <summary>
    /// Copies the monitor's desktop area with GDI BitBlt into the CPU frame so the first duplicated
    /// frame can be diffed against real pixels; any failure is swallowed and leaves Primed false,
    /// so the first capture sends every tile.
    /// </summary>
    static unsafe void PrimeFromGdi(Output o, MonitorInfo mon)
    {
        try
        {
            using Bitmap bm = new(mon.Width, mon.Height, PixelFormat.Format32bppArgb);
            nint screen = Native.GetDC(0);
            try
            {
                using Graphics g = Graphics.FromImage(bm);
                nint hdc = g.GetHdc();
                // CAPTUREBLT includes layered windows in the copy.
                Native.BitBlt(hdc, 0, 0, mon.Width, mon.Height, screen, mon.X, mon.Y, Native.SRCCOPY | Native.CAPTUREBLT);
                g.ReleaseHdc(hdc);
            }
            finally { Native.ReleaseDC(0, screen); }
            BitmapData bd = bm.LockBits(new Rectangle(0, 0, mon.Width, mon.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte* scan = (byte*)bd.Scan0;
                byte* dst = (byte*)o.Frame;
                // Bitmap rows can be padded, so each row of Width*4 bytes is copied between the
                // two strides.
                long row = o.Width * 4L;
                for (int y = 0; y < o.Height; y++)
                    Buffer.MemoryCopy(scan + (nint)y * bd.Stride, dst + (nint)y * o.Stride, row, row);
                o.Primed = true;
            }
            finally { bm.UnlockBits(bd); }
        }
        catch { }
    }
    /// <summary>
    /// Walks each adapter and each of its outputs for one attached to the desktop whose coordinates
    /// exactly match the monitor, then queries IDXGIOutput1, which duplication needs; throws when
    /// none matches.
    /// </summary>
    static (nint adapter, nint output) FindOutput(MonitorInfo mon)
    {
        Guid iid = Dxgi.IID_IDXGIFactory1;
        int hr = Dxgi.CreateDXGIFactory1(ref iid, out nint factory);
        if (hr != Dxgi.S_OK || factory == 0)
            throw new NotSupportedException("DXGI would not start: " + Dxgi.Explain(hr));
        try
        {
            for (uint a = 0; Dxgi.EnumAdapters1(factory, a, out nint adapter) == Dxgi.S_OK; a++)
            {
                if (adapter == 0) break;
                bool kept = false;
                try
                {
                    for (uint o = 0; Dxgi.EnumOutputs(adapter, o, out nint output) == Dxgi.S_OK; o++)
                    {
                        if (output == 0) break;
                        try
                        {
                            if (Dxgi.GetOutputDesc(output, out Dxgi.DXGI_OUTPUT_DESC desc) == Dxgi.S_OK
                                && desc.AttachedToDesktop
                                && desc.DesktopCoordinates.Left == mon.X && desc.DesktopCoordinates.Top == mon.Y
                                && desc.DesktopCoordinates.Right - desc.DesktopCoordinates.Left == mon.Width
                                && desc.DesktopCoordinates.Bottom - desc.DesktopCoordinates.Top == mon.Height)
                            {
                                Guid iid1 = Dxgi.IID_IDXGIOutput1;
                                if (Dxgi.QueryInterface(output, ref iid1, out nint output1) == Dxgi.S_OK && output1 != 0)
                                {
                                    // kept stops the finally from releasing the adapter being
                                    // returned; the plain output is still released, since
                                    // QueryInterface gave output1 its own reference.
                                    kept = true;
                                    return (adapter, output1);
                                }
                            }
                        }
                        finally { Dxgi.Release(output); }
                    }
                }
                finally { if (!kept) Dxgi.Release(adapter); }
            }
        }
        finally { Dxgi.Release(factory); }
        throw new NotSupportedException($"no DXGI output matches monitor {mon.Index} at {mon.X},{mon.Y} {mon.Width}x{mon.Height}");
    }
    static ImageCodecInfo JpegCodec() => _jpeg ??= ImageCodecInfo.GetImageEncoders()
        .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
    public readonly record struct GpuFrame(nint Device, nint Texture, int Width, int Height);
    /// <summary>
    /// Quality is clamped to 20..95, so a request of 100 encodes at 95 and one of 5 at 20.
    /// </summary>
    static EncoderParameters JpegParameters(int quality)
    {
        EncoderParameters ep = new(1);
        ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(quality, 20, 95));
        return ep;
    }
    public void Dispose()
    {
        foreach (Output o in _outputs.Values) o.Dispose();
        _outputs.Clear();
    }
    /// <summary>
    /// Holds one monitor's duplication state; Frame is the CPU copy of the last frame, Cols and
    /// Rows its tile grid.
    /// </summary>
    sealed class Output : IDisposable
    {
        public nint Device, Context, Duplication, Staging;
        public int X, Y, Width, Height, Stride;
        public nint Frame;
        public nint Video;
        public bool HoldingFrame;
        /// <summary>
        /// Set once the CPU frame holds a real picture, from GDI or from a duplicated frame.
        /// </summary>
        public bool Primed;
        public int Cols, Rows;
        /// <summary>
        /// Starts true, so the first capture after creation sends the whole frame.
        /// </summary>
        public bool NeedsWholeFrame = true;
        /// <summary>
        /// Releases a held frame before the duplication itself, then the textures, context and
        /// device, and frees the frame buffer.
        /// </summary>
        public void Dispose()
        {
            if (HoldingFrame && Duplication != 0) { Dxgi.ReleaseFrame(Duplication); HoldingFrame = false; }
            Dxgi.ReleaseAndClear(ref Duplication);
            Dxgi.ReleaseAndClear(ref Video);
            Dxgi.ReleaseAndClear(ref Staging);
            Dxgi.ReleaseAndClear(ref Context);
            Dxgi.ReleaseAndClear(ref Device);
            if (Frame != 0) { Marshal.FreeHGlobal(Frame); Frame = 0; }
        }
    }
}
