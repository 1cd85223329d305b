/*
 * The app's palette, fonts and drawing helpers. FromBranding picks the light or dark palette for a
 * surface: the customer's windows follow Windows' app mode, the Host's notices are always light.
 * Ground draws the shared field and control outlines the controls sit on.
 */
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using RemoteSupport.Shared;

namespace RemoteSupport.UI;

/// Which program's windows a theme is for.
public enum AppSurface { Customer, Host }

public sealed class Theme
{
    public bool IsDark { get; private init; }
    public Color Surface { get; private init; }
    public Color SurfaceAlt { get; private init; }
    public Color SurfaceAltText { get; private init; }
    public Color Ink { get; private init; }
    public Color Muted { get; private init; }
    public Color FieldBorder { get; private init; }
    public Color Purple { get; private init; }
    public Color Grape { get; private init; }
    public Color Accent { get; private init; }
    public Color DisabledBg { get; private init; }
    public Color Mist { get; private init; }
    public Color CardBg { get; private init; }
    public Color BadText { get; private init; }
    public Color WarnText { get; private init; }
    public Color WarnBg { get; private init; }
    public Color OkText { get; private init; }
    public Color OkBg { get; private init; }
    public int RadiusInput { get; } = 10;
    public int RadiusCard { get; } = 14;
    public int RadiusButton { get; } = 10;

    public Font Body { get; } = new("Segoe UI", 10f);
    public Font BodyBold { get; } = new("Segoe UI", 10f, FontStyle.Bold);
    public Font Small { get; } = new("Segoe UI", 8.75f);
    public Font H2 { get; } = new("Segoe UI", 15f, FontStyle.Bold);
    public Font H3 { get; } = new("Segoe UI", 12f, FontStyle.Bold);
    public Font ButtonFont { get; } = new("Segoe UI", 10f, FontStyle.Bold);

    public static Theme FromBranding(Branding brand, AppSurface surface) =>
        surface == AppSurface.Customer && WindowsAppsDark() ? Dark() : Light();

    private static Theme Light() => new()
    {
        Surface = Color.White, SurfaceAlt = Color.FromArgb(238, 235, 248), SurfaceAltText = Color.FromArgb(40, 30, 80),
        Ink = Color.FromArgb(28, 27, 34), Muted = Color.FromArgb(108, 106, 118), FieldBorder = Color.FromArgb(206, 203, 216),
        Purple = Color.FromArgb(112, 72, 232), Grape = Color.FromArgb(92, 52, 196), Accent = Color.FromArgb(112, 72, 232),
        DisabledBg = Color.FromArgb(234, 233, 238), Mist = Color.FromArgb(246, 245, 250), CardBg = Color.White,
        BadText = Color.FromArgb(190, 38, 50), WarnText = Color.FromArgb(140, 86, 0), WarnBg = Color.FromArgb(255, 243, 214),
        OkText = Color.FromArgb(22, 120, 62), OkBg = Color.FromArgb(222, 245, 230),
    };

    private static Theme Dark() => new()
    {
        IsDark = true,
        Surface = Color.FromArgb(36, 35, 42), SurfaceAlt = Color.FromArgb(56, 52, 72), SurfaceAltText = Color.FromArgb(236, 232, 255),
        Ink = Color.FromArgb(236, 235, 240), Muted = Color.FromArgb(160, 158, 170), FieldBorder = Color.FromArgb(74, 72, 84),
        Purple = Color.FromArgb(150, 120, 255), Grape = Color.FromArgb(176, 150, 255), Accent = Color.FromArgb(130, 96, 250),
        DisabledBg = Color.FromArgb(52, 51, 58), Mist = Color.FromArgb(26, 25, 30), CardBg = Color.FromArgb(36, 35, 42),
        BadText = Color.FromArgb(255, 120, 120), WarnText = Color.FromArgb(255, 196, 100), WarnBg = Color.FromArgb(70, 54, 20),
        OkText = Color.FromArgb(110, 220, 150), OkBg = Color.FromArgb(24, 64, 40),
    };

    /// Windows' "app mode": AppsUseLightTheme 0 means dark. No such value means light.
    private static bool WindowsAppsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    public static void Smooth(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
    }

    public static GraphicsPath RoundedPath(Rectangle r, int radius)
    {
        var p = new GraphicsPath();
        int d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (d <= 1) { p.AddRectangle(r); return p; }
        p.AddArc(r.Left, r.Top, d, d, 180, 90);
        p.AddArc(r.Right - d, r.Top, d, d, 270, 90);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        p.AddArc(r.Left, r.Bottom - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// Black or white, whichever reads better on the fill.
    public static Color On(Color fill) =>
        0.299 * fill.R + 0.587 * fill.G + 0.114 * fill.B > 160 ? Color.FromArgb(28, 27, 34) : Color.White;

    /// Moves each channel the given share of the way to white.
    public static Color Lighten(Color c, double by) => Color.FromArgb(c.A,
        c.R + (int)((255 - c.R) * by), c.G + (int)((255 - c.G) * by), c.B + (int)((255 - c.B) * by));
}

/// The ground controls stand on: line heights, the field plate and the rounded control outline.
public static class Ground
{
    public static int Line(Font f) => TextRenderer.MeasureText("Ag", f).Height;

    public static void Field(Graphics g, Rectangle r, Theme t, bool highlighted, bool enabled)
    {
        Theme.Smooth(g);
        using var p = Theme.RoundedPath(r, t.RadiusInput);
        using (var fill = new SolidBrush(enabled ? t.Surface : t.DisabledBg)) g.FillPath(fill, p);
        using var pen = new Pen(highlighted ? t.Purple : t.FieldBorder, highlighted ? 1.8f : 1.2f);
        g.DrawPath(pen, p);
    }

    public static void Round(Graphics g, Control c, Theme t, Color outline, float width)
    {
        Theme.Smooth(g);
        using var p = Theme.RoundedPath(new Rectangle(0, 0, c.Width - 1, c.Height - 1), t.RadiusInput);
        using var pen = new Pen(outline, width);
        g.DrawPath(pen, p);
    }
}
