/*
 * Writes a sequence of bitmaps into an H.264 file through a Media Foundation sink writer. Create
 * starts Media Foundation and gives the writer an H.264 output type and an RGB32 input type of the
 * same even size and frame rate, then begins writing. AddFrame copies each locked bitmap row by
 * row into a media buffer and writes it as a timed sample. Finish finalizes the file once and
 * shuts Media Foundation down. Calls must come in that order, and frames that arrive after Finish
 * are ignored.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RemoteSupport.Media;

/// <summary>Records screen frames to an H.264 file through a Media Foundation sink writer.</summary>
public sealed partial class ScreenRecorder : IDisposable
{
    internal static Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
    /// <summary>
    /// This is left writable because it is passed by ref to Mf.SetUINT32, which a readonly field
    /// cannot be outside a static constructor.
    /// </summary>
    static Guid MF_SINK_WRITER_DISABLE_THROTTLING = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");

    [DllImport("mfplat.dll")] internal static extern int MFCreateAttributes(out nint attrs, uint initialSize);
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)] static extern int MFCreateSinkWriterFromURL(string url, nint byteStream, nint attrs, out nint writer);

    nint _writer;
    readonly uint _stream;
    bool _finished;

    public int Width { get; }
    public int Height { get; }
    public long Frames { get; private set; }

    /// <summary>
    /// Only Create builds a recorder, and only after BeginWriting has succeeded.
    /// </summary>
    ScreenRecorder(nint writer, uint stream, int w, int h)
    {
        _writer = writer;
        _stream = stream;
        Width = w;
        Height = h;
    }

    /// <summary>Opens <paramref name="path"/> for an H.264 recording fed with 32-bit frames of the given size.</summary>
    public static ScreenRecorder Create(string path, int width, int height, int fps = 8, int bitsPerSecond = 1200000)
    {
        // Clearing bit 0 rounds down to even, so 1921 becomes 1920 and 1080 stays.
        width &= ~1;                                        // the encoder wants even sizes
        height &= ~1;
        // The check runs after rounding, so a width of 17 becomes 16 and passes, while 15 becomes
        // 14 and fails.
        if (width < 16 || height < 16) throw new ArgumentException($"a {width}x{height} recording is too small");
        Check(Mf.MFStartup(Mf.MF_VERSION, Mf.MFSTARTUP_FULL), "starting Media Foundation");
        nint attrs = 0, writer = 0, outType = 0, inType = 0;
        bool made = false;
        try
        {
            Check(MFCreateAttributes(out attrs, 1), "creating the writer's attributes");
            // With throttling disabled, WriteSample does not block to wait for the encoder to
            // catch up.
            Mf.SetUINT32(attrs, ref MF_SINK_WRITER_DISABLE_THROTTLING, 1);
            Check(MFCreateSinkWriterFromURL(path, 0, attrs, out writer), "opening the file for the recording");
            Check(Mf.MFCreateMediaType(out outType), "creating the H.264 type");
            SetVideo(outType, Mf.MFVideoFormat_H264, width, height, fps);
            Mf.SetUINT32(outType, ref Mf.MF_MT_AVG_BITRATE, (uint)bitsPerSecond);
            // The stream index returned here is the one every later input-type, sample and frame
            // call uses.
            Check(AddStream(writer, outType, out var stream), "adding the video stream");
            Check(Mf.MFCreateMediaType(out inType), "creating the input type");
            SetVideo(inType, MFVideoFormat_RGB32, width, height, fps);
            // A positive stride of width*4 declares packed top-down rows, e.g. 7680 bytes per row
            // at 1920 wide.
            Mf.SetUINT32(inType, ref Mf.MF_MT_DEFAULT_STRIDE, (uint)(width * 4));
            Check(SetInputMediaType(writer, stream, inType), "setting the input to 32-bit frames (the H.264 encoder may be missing)");
            Check(BeginWriting(writer), "starting to write");
            var recorder = new ScreenRecorder(writer, stream, width, height);
            writer = 0;                                     // the recorder owns it now
            made = true;                                    // and its Finish shuts Media Foundation down
            return recorder;
        }
        finally
        {
            // The temporary attributes and media types are released on every path, whether or not
            // a recorder was made.
            Mf.ReleaseAndClear(ref attrs);
            Mf.ReleaseAndClear(ref outType);
            Mf.ReleaseAndClear(ref inType);
            if (writer != 0) Mf.Release(writer);
            if (!made) Mf.MFShutdown();
        }
    }

    /// <summary>Writes one frame, which must be the recording's size, at <paramref name="at"/> for <paramref name="duration"/>.</summary>
    public unsafe void AddFrame(Bitmap frame, TimeSpan at, TimeSpan duration)
    {
        // After Finish the writer has been released, so later frames are dropped without an error.
        if (_finished) return;
        if (frame.Width != Width || frame.Height != Height)
            throw new ArgumentException($"frame is {frame.Width}x{frame.Height}, the recording is {Width}x{Height}");
        // The bitmap is locked as 32bppRgb whatever its own format, so every pixel arrives as four
        // bytes, matching the RGB32 input type.
        var data = frame.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        nint buffer = 0, sample = 0;
        try
        {
            // At 1920x1080 this is 8,294,400 bytes.
            var size = (uint)(Width * Height * 4);
            Check(Mf.MFCreateMemoryBuffer(size, out buffer), "creating a frame buffer");
            Check(Mf.Lock(buffer, out var dst, out _, out _), "locking a frame buffer");
            // The copy goes row by row because the bitmap's Stride may differ from the packed
            // Width*4 of the buffer, and the long arithmetic keeps row*stride from overflowing int
            // on large frames.
            for (int row = 0; row < Height; row++)
                Buffer.MemoryCopy((void*)(data.Scan0 + (nint)((long)row * data.Stride)), (void*)(dst + (nint)((long)row * Width * 4)),
                                  Width * 4, Width * 4);
            Mf.Unlock(buffer);
            // A new memory buffer's valid length starts at zero, so it is set to the full frame
            // before the buffer is written.
            Mf.SetCurrentLength(buffer, size);
            Check(Mf.MFCreateSample(out sample), "creating a sample");
            Mf.AddBuffer(sample, buffer);
            Mf.SetSampleTime(sample, at.Ticks);             // both count in 100 ns units
            Mf.SetSampleDuration(sample, duration.Ticks);
            Check(WriteSample(_writer, _stream, sample), "writing a frame");
            Frames++;
        }
        finally
        {
            // The bitmap is unlocked and both references are dropped here even when a Media
            // Foundation call throws.
            frame.UnlockBits(data);
            Mf.ReleaseAndClear(ref sample);
            Mf.ReleaseAndClear(ref buffer);
        }
    }

    public void Finish()
    {
        if (_finished) return;
        // The flag is set before finalizing, so a failed FinalizeWriter is not retried and the
        // writer release and MFShutdown happen exactly once.
        _finished = true;
        try { Check(FinalizeWriter(_writer), "finishing the file"); }
        finally { Mf.ReleaseAndClear(ref _writer); Mf.MFShutdown(); }
    }

    public void Dispose()
    {
        // Any failure to finalize is swallowed here, and the file may be left unfinished.
        try { Finish(); } catch { }
    }

    /// <summary>
    /// Both types get the same major type, progressive scan, frame size, frame rate as fps/1 (8 fps
    /// is stored as 8/1) and square pixels, so only the subtype tells them apart.
    /// </summary>
    static void SetVideo(nint type, Guid subtype, int w, int h, int fps)
    {
        Mf.SetGUID(type, ref Mf.MF_MT_MAJOR_TYPE, ref Mf.MFMediaType_Video);
        Mf.SetGUID(type, ref Mf.MF_MT_SUBTYPE, ref subtype);
        Mf.SetUINT32(type, ref Mf.MF_MT_INTERLACE_MODE, Mf.MFVideoInterlace_Progressive);
        Mf.SetPair(type, ref Mf.MF_MT_FRAME_SIZE, (uint)w, (uint)h);
        Mf.SetPair(type, ref Mf.MF_MT_FRAME_RATE, (uint)fps, 1);
        Mf.SetPair(type, ref Mf.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
    }

    internal static void Check(int hr, string what)
    {
        // Mf.Explain turns the HRESULT into the text after the step's name.
        if (hr < 0) throw new InvalidOperationException("recording: " + what + " failed — " + Mf.Explain(hr));
    }

    /// <summary>
    /// This returns the object's vtable as a table of function pointers, for sink writer methods
    /// called by slot.
    /// </summary>
    static unsafe void** V(nint o) => (void**)*(nint*)o;
}
