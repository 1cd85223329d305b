/*
 * Restyles ToolStrip drop-downs in a Theme's colours, and on Windows 11 asks the Desktop Window
 * Manager for rounded corners and a themed border. Themed installs ThemedMenuRenderer, which
 * paints backgrounds, highlights, text, separators, checks and arrows and hands its Colours table
 * to the professional renderer for everything else. Sub-menus are themed lazily: each Opening
 * event themes any child drop-down not yet themed, and that child then themes its own children
 * when it opens.
 */
using System.Runtime.InteropServices;

namespace RemoteSupport.UI;

// Makes every drop-down menu use the app's palette (dark in dark mode) and round on Windows 11.
public static class ThemedMenus
{
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34;
    private const int DWMWCP_ROUND = 2;

    /// <summary>
    /// Build 22000 is the first Windows 11 build; both the DWM calls and the skipped border drawing
    /// depend on this flag.
    /// </summary>
    internal static readonly bool Rounded = Environment.OSVersion.Version.Build >= 22000;

    public static T Themed<T>(this T menu, Theme t) where T : ToolStripDropDown
    {
        menu.Renderer = new ThemedMenuRenderer(t);
        menu.BackColor = t.Surface;
        menu.ForeColor = t.Ink;
        menu.Opening += (_, _) => { foreach (ToolStripItem i in menu.Items) Sub(i, t); };
        // DWM attributes apply to a window handle, so they are set whenever a handle is created,
        // or right away if one already exists.
        menu.HandleCreated += (_, _) => Round(menu, t);
        if (menu.IsHandleCreated) Round(menu, t);
        return menu;
    }

    // Sub-menus are created on demand, so theme them as each one opens.
    private static void Sub(ToolStripItem item, Theme t)
    {
        // Checking for the renderer stops a drop-down from being themed twice and collecting
        // duplicate event handlers.
        if (item is ToolStripDropDownItem d && d.HasDropDownItems && d.DropDown.Renderer is not ThemedMenuRenderer)
            d.DropDown.Themed(t);
    }

    private static void Round(Control menu, Theme t)
    {
        if (!Rounded) return;
        try
        {
            int corner = DWMWCP_ROUND;
            DwmSetWindowAttribute(menu.Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, 4);
            // DWM expects a Win32 COLORREF, which ColorTranslator.ToWin32 produces from the border
            // colour.
            int border = ColorTranslator.ToWin32(t.FieldBorder);
            DwmSetWindowAttribute(menu.Handle, DWMWA_BORDER_COLOR, ref border, 4);
        }
        catch { }
    }
}

public sealed class ThemedMenuRenderer : ToolStripProfessionalRenderer
{
    private readonly Theme _t;

    public ThemedMenuRenderer(Theme t) : base(new Colours(t))
    {
        _t = t;
        // Square edges stop the base renderer from drawing its own rounded corners.
        RoundedEdges = false;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var b = new SolidBrush(_t.Surface);
        e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (ThemedMenus.Rounded) return;                          // Windows 11 rounds the window itself
        using var pen = new Pen(_t.FieldBorder);
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        using var b = new SolidBrush(_t.Surface);                 // no grey icon column
        e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Only selected, enabled items get a highlight: a rounded rectangle inset 4 px at the
        // sides and 1 px at top and bottom.
        if (!e.Item.Selected || !e.Item.Enabled) return;
        Theme.Smooth(e.Graphics);
        using var p = Theme.RoundedPath(new Rectangle(4, 1, e.Item.Width - 8, e.Item.Height - 2), 6);
        using var b = new SolidBrush(_t.SurfaceAlt);
        e.Graphics.FillPath(b, p);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled text is Muted, selected text is SurfaceAltText to contrast with the highlight,
        // and other text is Ink.
        e.TextColor = !e.Item.Enabled ? _t.Muted : e.Item.Selected ? _t.SurfaceAltText : _t.Ink;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        int y = e.Item.Height / 2;
        using var pen = new Pen(_t.FieldBorder);
        e.Graphics.DrawLine(pen, 10, y, e.Item.Width - 10, y);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        Theme.Smooth(e.Graphics);
        var r = e.ImageRectangle;
        // The tick's three points are fractions of the image rectangle's shorter side, and the pen
        // is an eighth of that side but at least 1.8 px.
        float u = Math.Min(r.Width, r.Height);
        using var pen = new Pen(_t.Grape, Math.Max(1.8f, u / 8)) { StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        e.Graphics.DrawLines(pen, new[] { new PointF(r.Left + u * 0.22f, r.Top + u * 0.52f),
            new PointF(r.Left + u * 0.42f, r.Top + u * 0.72f), new PointF(r.Left + u * 0.8f, r.Top + u * 0.30f) });
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // A missing item counts as enabled, so its arrow is drawn in Muted.
        e.ArrowColor = e.Item?.Enabled == false ? _t.FieldBorder : _t.Muted;
        base.OnRenderArrow(e);
    }

    // Feed the professional renderer the app's colours, with transparent item borders
    // and the app's selection colour.
    private sealed class Colours : ProfessionalColorTable
    {
        private readonly Theme _t;
        public Colours(Theme t) { _t = t; UseSystemColors = false; }
        public override Color ToolStripDropDownBackground => _t.Surface;
        public override Color ImageMarginGradientBegin => _t.Surface;
        public override Color ImageMarginGradientMiddle => _t.Surface;
        public override Color ImageMarginGradientEnd => _t.Surface;
        public override Color MenuBorder => _t.FieldBorder;
        public override Color MenuItemBorder => Color.Transparent;
        public override Color MenuItemSelected => _t.SurfaceAlt;
        public override Color SeparatorDark => _t.FieldBorder;
        public override Color SeparatorLight => _t.FieldBorder;
    }
}
