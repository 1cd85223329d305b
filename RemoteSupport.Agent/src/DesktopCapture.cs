/*
 * Screen capture for a desktop session, written for Windows (GDI BitBlt from the screen DC, the
 * cursor drawn in with DrawIconEx). A frame whose pixels match the last one sent (FrameChanges) is
 * skipped; otherwise it is fitted to the viewer's limits and sent as a JPEG at their quality.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RemoteSupport.Agent;

internal sealed class DesktopAccessLostException() : Exception("The desktop is no longer available for sharing.");

internal static class DesktopCapture
{
    private const int SrcCopy = 0x00CC0020, CaptureBlt = 0x40000000;
    private const int CursorShowing = 0x1, DiNormal = 0x3;

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int width, int height, int step, IntPtr brush, int flags);

    /// The user's own desktop is the input desktop of this unlocked session (not the lock screen
    /// or a UAC prompt's secure desktop).
    internal static bool IsNormalDesktop()
    {
        using var process = Process.GetCurrentProcess();
        return UacDesktop.Current(process.SessionId) == "Default";
    }

    internal static bool IsUnlockedSession()
    {
        using var process = Process.GetCurrentProcess();
        return WindowsSessionState.Unlocked(process.SessionId);
    }

    /// The screen inside bounds as a JPEG, or null when it has not changed since the last frame.
    internal static byte[]? CaptureStream(Rectangle bounds, bool includeCursor, out string operation, CaptureSettings settings, StreamCapture stream)
    {
        operation = "capturing the screen";
        var started = Stopwatch.GetTimestamp();
        using var screen = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
        using (var graphics = Graphics.FromImage(screen))
        {
            var target = graphics.GetHdc();
            var source = GetDC(IntPtr.Zero);
            try
            {
                if (source == IntPtr.Zero || !BitBlt(target, 0, 0, bounds.Width, bounds.Height, source, bounds.X, bounds.Y, SrcCopy | CaptureBlt))
                    throw new Win32Exception();
                if (includeCursor) DrawCursor(target, bounds);
            }
            finally
            {
                if (source != IntPtr.Zero) ReleaseDC(IntPtr.Zero, source);
                graphics.ReleaseHdc(target);
            }
        }
        operation = "reading the screen image";
        var data = screen.LockBits(new Rectangle(Point.Empty, bounds.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            var rowBytes = bounds.Width * 4;
            if (stream.Pixels.Length != rowBytes * bounds.Height) stream.Pixels = new byte[rowBytes * bounds.Height];
            FramePixels.Copy(data.Scan0, data.Stride, rowBytes, bounds.Height, stream.Pixels);
        }
        finally { screen.UnlockBits(data); }
        stream.CaptureMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        if (!stream.Changes.Changed(stream.Pixels, Environment.TickCount64))
        {
            stream.Skipped++;
            return null;
        }

        operation = "encoding the screen image";
        started = Stopwatch.GetTimestamp();
        var size = settings.Fit(bounds.Size);
        using var scaled = size == bounds.Size ? null : new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
        if (scaled is not null)
        {
            using var graphics = Graphics.FromImage(scaled);
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(screen, new Rectangle(Point.Empty, size));
        }
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, settings.Quality);
        using var output = new MemoryStream();
        (scaled ?? screen).Save(output, jpeg, parameters);
        stream.EncodeMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        return output.ToArray();
    }

    private static void DrawCursor(IntPtr dc, Rectangle bounds)
    {
        var cursor = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref cursor) || (cursor.Flags & CursorShowing) == 0 || cursor.Cursor == IntPtr.Zero) return;
        if (!GetIconInfo(cursor.Cursor, out var icon)) return;
        if (icon.Mask != IntPtr.Zero) DeleteObject(icon.Mask);
        if (icon.Color != IntPtr.Zero) DeleteObject(icon.Color);
        DrawIconEx(dc, cursor.X - icon.HotspotX - bounds.X, cursor.Y - icon.HotspotY - bounds.Y, cursor.Cursor, 0, 0, 0, IntPtr.Zero, DiNormal);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo { public int Size; public int Flags; public IntPtr Cursor; public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo { public bool Icon; public int HotspotX, HotspotY; public IntPtr Mask, Color; }
}
