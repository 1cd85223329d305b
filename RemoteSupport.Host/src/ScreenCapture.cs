using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RemoteSupport.Shared;

namespace RemoteSupport.Host;

/// <summary>Where the screen's pictures come from: the monitors, and each one's changed parts as JPEG tiles.</summary>
public interface IScreenSource : IDisposable
{
    List<MonitorInfo> Monitors { get; }
    int TileScale { get; set; }
    string Name { get; }
    CaptureTiming LastTiming { get; }
    string LastError { get; }
    void Refresh();
    List<(int x, int y, int w, int h, byte[] jpeg)> CaptureTiles(int monitor, int jpegQuality, bool forceFull);
    void ReleaseIdle();
}

/// <summary>How long the last capture took (ms), in its steps, and what it gave.</summary>
public readonly record struct CaptureTiming(double CaptureMs, double DiffMs, double EncodeMs, int Tiles, int TotalTiles, long Bytes);

/// <summary>What every capture shares: the monitors as Windows lays them out, timing, and tile pictures.</summary>
public static class ScreenCapture
{
    const uint MONITORINFOF_PRIMARY = 1;

    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
    delegate bool MonitorEnum(nint monitor, nint hdc, ref RECT r, nint data);
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnum cb, nint data);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    /// <summary>Every monitor on the desktop, numbered in the order Windows gives them.</summary>
    public static List<MonitorInfo> EnumerateMonitors()
    {
        var list = new List<MonitorInfo>();
        MonitorEnum cb = (h, _, ref _, _) =>
        {
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(h, ref mi))
                list.Add(new MonitorInfo
                {
                    Index = list.Count, Primary = (mi.dwFlags & MONITORINFOF_PRIMARY) != 0,
                    X = mi.rcMonitor.Left, Y = mi.rcMonitor.Top,
                    Width = mi.rcMonitor.Right - mi.rcMonitor.Left, Height = mi.rcMonitor.Bottom - mi.rcMonitor.Top,
                });
            return true;
        };
        EnumDisplayMonitors(0, 0, cb, 0);
        GC.KeepAlive(cb);
        return list;
    }

    /// <summary>Milliseconds since a Stopwatch timestamp.</summary>
    public static double Ms(long since) => (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;

    /// <summary>A tile as JPEG, shrunk by <paramref name="scale"/> when it is above 1.</summary>
    public static byte[] TileJpeg(Bitmap tile, int scale, ImageCodecInfo codec, EncoderParameters quality)
    {
        using var ms = new MemoryStream();
        if (scale <= 1) tile.Save(ms, codec, quality);
        else
        {
            using var small = new Bitmap(Math.Max(1, tile.Width / scale), Math.Max(1, tile.Height / scale));
            using (var g = Graphics.FromImage(small))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                g.DrawImage(tile, 0, 0, small.Width, small.Height);
            }
            small.Save(ms, codec, quality);
        }
        return ms.ToArray();
    }
}

/// <summary>The GDI calls the capture primes its first picture with.</summary>
public static class Native
{
    public const int SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;
    [DllImport("user32.dll")] public static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint hwnd, nint hdc);
    [DllImport("gdi32.dll")] public static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, int rop);
}
