using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteSupport.Client;

/// A picture of the whole screen for a support request, taken with this program's own windows out
/// of sight: a small preview to show and the JPEG to send.
public sealed class ScreenSnap : IDisposable
{
    public Image Preview { get; }
    public byte[] Jpeg { get; }
    /// Nothing but the desktop was on screen, so the picture will not show the problem.
    public bool OnlyDesktop { get; }

    private ScreenSnap(Image preview, byte[] jpeg, bool onlyDesktop) { Preview = preview; Jpeg = jpeg; OnlyDesktop = onlyDesktop; }

    /// Null when the screen could not be read.
    public static ScreenSnap? Take(params Form?[] own)
    {
        var hidden = own.Where(f => f is { Visible: true, IsDisposed: false }).Select(f => (form: f!, opacity: f!.Opacity)).ToList();
        try
        {
            foreach (var (f, _) in hidden) { f.Opacity = 0; f.Update(); }
            var area = SystemInformation.VirtualScreen;
            using var shot = new Bitmap(area.Width, area.Height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(area.Location, Point.Empty, area.Size);
            using var ms = new MemoryStream();
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var quality = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L) } })
                shot.Save(ms, codec, quality);
            float k = Math.Min(1f, 480f / shot.Width);
            var preview = new Bitmap(shot, Math.Max(1, (int)(shot.Width * k)), Math.Max(1, (int)(shot.Height * k)));
            return new ScreenSnap(preview, ms.ToArray(), OnlyTheDesktopShows());
        }
        catch { return null; }
        finally { foreach (var (f, opacity) in hidden) if (!f.IsDisposed) f.Opacity = opacity; }
    }

    public void Dispose() => Preview.Dispose();

    private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);

    /// Whether no other program has a window open on screen (Windows only; elsewhere it cannot tell).
    private static bool OnlyTheDesktopShows()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
        uint self = (uint)Environment.ProcessId;
        bool any = false;
        var cls = new StringBuilder(64);
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h) || GetWindowTextLength(h) == 0) return true;
            GetWindowThreadProcessId(h, out uint pid);
            cls.Clear();
            GetClassName(h, cls, cls.Capacity);
            if (pid == self || cls.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd") return true;
            any = true;
            return false;
        }, IntPtr.Zero);
        return !any;
    }
}
