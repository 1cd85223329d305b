/*
 * The band across the top of a window with the company's logo, or a letter badge when it has none,
 * its name and a line under it. It docks itself to the top at the height it is given. The logo is
 * scaled to fit the band's height, keeping its shape; the title is in H2, or H3 when H2 would not
 * fit beside the logo, and ends in an ellipsis when even that is too long.
 */
using System.Drawing.Drawing2D;

namespace RemoteSupport.UI;

public class BrandHeader : Control
{
    private readonly Theme _t;
    private readonly Image? _logo;
    private readonly string _title;
    private readonly string _subtitle;

    public BrandHeader(Theme t, Image? logo, string title, string subtitle, int height)
    {
        _t = t;
        _logo = logo;
        _title = title ?? "";
        _subtitle = subtitle ?? "";
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = t.Surface;
        ForeColor = t.Ink;
        Dock = DockStyle.Top;
        Height = height;
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Theme.Smooth(g);
        int pad = Math.Max(10, Height / 5);
        int side = Height - pad * 2;
        if (side <= 0) return;

        // The logo box is a square of the band's inner height, or up to twice as wide for a wide
        // logo.
        Rectangle mark;
        if (_logo is not null)
        {
            int w = Math.Min(side * 2, Math.Max(1, side * _logo.Width / Math.Max(1, _logo.Height)));
            int h = Math.Min(side, Math.Max(1, w * _logo.Height / Math.Max(1, _logo.Width)));
            mark = new Rectangle(pad, (Height - h) / 2, w, h);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(_logo, mark);
        }
        else
        {
            mark = new Rectangle(pad, pad, side, side);
            using (var path = Theme.RoundedPath(mark, _t.RadiusCard))
            using (var fill = new SolidBrush(_t.Accent))
                g.FillPath(fill, path);
            string letter = _title.Trim().Length > 0 ? _title.Trim().Substring(0, 1).ToUpperInvariant() : "?";
            using var big = new Font(_t.H2.FontFamily, Math.Max(8f, side * 0.42f), FontStyle.Bold, GraphicsUnit.Pixel);
            TextRenderer.DrawText(g, letter, big, mark, Theme.On(_t.Accent),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        int x = mark.Right + pad;
        int width = Math.Max(0, Width - x - pad);
        Font title = TextRenderer.MeasureText(_title, _t.H2).Width <= width ? _t.H2 : _t.H3;
        int th = Ground.Line(title), sh = _subtitle.Length > 0 ? Ground.Line(_t.Body) : 0;
        int top = (Height - th - sh) / 2;
        const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(g, _title, title, new Rectangle(x, top, width, th), _t.Ink, flags);
        if (sh > 0)
            TextRenderer.DrawText(g, _subtitle, _t.Body, new Rectangle(x, top + th, width, sh), _t.Muted, flags);

        // A hairline under the band divides it from the window's background.
        g.SmoothingMode = SmoothingMode.None;
        using var line = new Pen(_t.FieldBorder);
        g.DrawLine(line, 0, Height - 1, Width, Height - 1);
    }
}
