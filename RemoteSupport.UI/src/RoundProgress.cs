/*
 * Paints a horizontal bar whose accent fill is proportional to Value over Maximum. Both setters
 * keep Value between 0 and Maximum and repaint at once.
 */
namespace RemoteSupport.UI;

// A rounded bar that gets fuller left to right - for showing how far something has travelled.
public class RoundProgress : Control
{
    private readonly Theme _t;
    private int _value, _max = 100;

    public RoundProgress(Theme t)
    {
        _t = t;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    /// <summary>
    /// Maximum is kept at least 1, so the division in OnPaint never divides by zero.
    /// </summary>
    public int Maximum { get => _max; set { _max = Math.Max(1, value); _value = Math.Min(_value, _max); Invalidate(); } }
    public int Value { get => _value; set { _value = Math.Clamp(value, 0, _max); Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        // The bar is a third of the height, at least 6 px, but always leaves 2 px of the control's
        // height free.
        int h = Math.Min(Math.Max(6, Height / 3), Height - 2);
        var r = new Rectangle(1, (Height - h) / 2, Math.Max(1, Width - 3), h);
        using (var path = Theme.RoundedPath(r, h / 2))
        using (var b = new SolidBrush(_t.IsDark ? _t.FieldBorder : _t.SurfaceAlt)) g.FillPath(b, path);
        // With Width 203 (bar width 200) and Value 30 of 100, the fill is 60 px wide.
        int w = (int)(r.Width * ((double)_value / _max));
        // A fill narrower than the bar's height is left undrawn, so a small value shows only the
        // empty track.
        if (w < h) return;
        using var done = Theme.RoundedPath(new Rectangle(r.Left, r.Top, w, h), h / 2);
        using var bb = new SolidBrush(_t.Accent);
        g.FillPath(bb, done);
    }
}
