using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RemoteSupport.Media;

/// A written recording, read back through Media Foundation's source reader. Every frame is decoded to 32-bit RGB and counted; only the first is kept, as a bitmap, along with the picture size and the time of the last frame.
public static partial class Mp4Reader
{
    // Turned on so the reader converts the decoded frames to the RGB32 type asked for below.
    private static Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");

    private const uint FirstVideo = 0xFFFFFFFC;

    private const uint MF_SOURCE_READERF_ENDOFSTREAM = 2;

    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSourceReaderFromURL(string url, nint attrs, out nint reader);

    public static Info Read(string path)
    {
        ScreenRecorder.Check(Mf.MFStartup(Mf.MF_VERSION, Mf.MFSTARTUP_FULL), "starting Media Foundation");
        nint attributes = 0, reader = 0, offered = 0, actual = 0;
        try
        {
            ScreenRecorder.Check(ScreenRecorder.MFCreateAttributes(out attributes, 1), "creating the reader's attributes");
            Mf.SetUINT32(attributes, MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING, 1);

            ScreenRecorder.Check(MFCreateSourceReaderFromURL(path, attributes, out reader), "opening the recording");
            ScreenRecorder.Check(Mf.MFCreateMediaType(out offered), "creating the output type");
            Mf.SetGUID(offered, Mf.MF_MT_MAJOR_TYPE, Mf.MFMediaType_Video);
            Mf.SetGUID(offered, Mf.MF_MT_SUBTYPE, ScreenRecorder.MFVideoFormat_RGB32);
            ScreenRecorder.Check(SetCurrentMediaType(reader, FirstVideo, offered), "asking for 32-bit frames");
            ScreenRecorder.Check(GetCurrentMediaType(reader, FirstVideo, out actual), "reading the frame format");

            var (w, h) = Mf.GetPair(actual, ref Mf.MF_MT_FRAME_SIZE);
            int stride = Mf.GetUINT32(actual, Mf.MF_MT_DEFAULT_STRIDE, out uint defaultStride) >= 0 ? (int)defaultStride : (int)(w * 4);

            int frames = 0;
            long lastTime = 0;
            Bitmap? first = null;
            uint flags;
            do
            {
                ScreenRecorder.Check(ReadSample(reader, FirstVideo, out flags, out long time, out nint sample), "reading a frame");
                if (sample != 0)
                {
                    frames++;
                    lastTime = time;
                    first ??= ToBitmap(sample, (int)w, (int)h, stride);
                    Mf.Release(sample);
                }
            }
            while ((flags & MF_SOURCE_READERF_ENDOFSTREAM) == 0);

            return new Info((int)w, (int)h, frames, TimeSpan.FromTicks(lastTime), first!);
        }
        finally
        {
            Mf.ReleaseAndClear(ref attributes);
            Mf.ReleaseAndClear(ref offered);
            Mf.ReleaseAndClear(ref actual);
            Mf.ReleaseAndClear(ref reader);
            Mf.MFShutdown();
        }
    }

    // MF's RGB32 is copied row by row into a 32-bit bitmap; a negative stride means the rows are stored bottom-up.
    private static unsafe Bitmap ToBitmap(nint sample, int w, int h, int stride)
    {
        ScreenRecorder.Check(Mf.ConvertToContiguousBuffer(sample, out nint contiguous), "reading the frame's pixels");
        try
        {
            ScreenRecorder.Check(Mf.Lock(contiguous, out nint data, out _, out _), "locking the frame");
            var bitmap = new Bitmap(w, h, PixelFormat.Format32bppRgb);
            var bits = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            for (var y = 0; y < h; y++)
            {
                var source = stride >= 0 ? data + (nint)y * stride : data + (nint)(h - 1 - y) * -stride;
                Buffer.MemoryCopy((void*)source, (void*)(bits.Scan0 + (nint)y * bits.Stride), w * 4L, w * 4L);
            }
            bitmap.UnlockBits(bits);
            Mf.Unlock(contiguous);
            return bitmap;
        }
        finally
        {
            Mf.Release(contiguous);
        }
    }

    /// What a file holds once it has been read back: the size it decoded to, the frames in it, the time of its last frame, and the picture at its first frame.
    public sealed record Info(int Width, int Height, int Frames, TimeSpan Length, Bitmap First);

    // The COM object's method table.
    private static unsafe void** V(nint o) => (void**)*(nint*)o;
}
