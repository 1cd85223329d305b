/*
 * A rounded push button painted entirely by itself in one of five styles. It stays a Button, so
 * Click, DialogResult and a form's AcceptButton/CancelButton work as usual. Hover and press are
 * tracked here; OnPaint draws the fill (or, for Ghost, an outline) from the style and those flags,
 * a ring while it has the keyboard focus, and the centred text. A disabled button is grey whatever
 * its style. Setting Style repaints it.
 */
namespace RemoteSupport.UI;

/// <summary>How a RoundButton looks: the main action, a second action, a quiet one, or a destructive
/// one.</summary>
public enum BtnStyle { Accent, Primary, Neutral, Ghost, Danger }

public class RoundButton : Button
{
    private readonly Theme _t;
    private BtnStyle _style;
    private bool _hover, _down;

    public RoundButton(Theme t, BtnStyle style)
    {
        _t = t;
        _style = style;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        Font = t.ButtonFont;
        Cursor = Cursors.Hand;
        Height = Ground.Line(Font) + 20;
    }

    public BtnStyle Style
    {
        get => _style;
        set { if (_style == value) return; _style = value; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { _hover = _down = false; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    /// <summary>The fill and text colours of the style at rest; Ghost has no fill of its own.</summary>
    private (Color fill, Color text) Colours() => _style switch
    {
        BtnStyle.Accent => (_t.Accent, Theme.On(_t.Accent)),
        BtnStyle.Primary => (_t.Purple, Theme.On(_t.Purple)),
        BtnStyle.Neutral => (_t.SurfaceAlt, _t.SurfaceAltText),
        BtnStyle.Danger => (_t.BadText, Theme.On(_t.BadText)),
        _ => (Color.Transparent, _t.Ink),
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        var r = new Rectangle(1, 1, Width - 3, Height - 3);
        if (r.Width <= 0 || r.Height <= 0) return;
        Theme.Smooth(g);

        var (fill, text) = Colours();
        if (!Enabled) { fill = _t.DisabledBg; text = _t.Muted; }
        else if (_style == BtnStyle.Ghost) { if (_hover || _down) fill = _t.SurfaceAlt; }
        // Pressed is a shade darker, hover a tint lighter.
        else if (_down) fill = Color.FromArgb(fill.R * 85 / 100, fill.G * 85 / 100, fill.B * 85 / 100);
        else if (_hover) fill = Theme.Lighten(fill, 0.12);

        using var path = Theme.RoundedPath(r, _t.RadiusButton);
        if (fill.A > 0)
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
        if (_style == BtnStyle.Ghost)
            using (var pen = new Pen(_t.FieldBorder, 1.2f)) g.DrawPath(pen, path);
        if (Focused && ShowFocusCues && Enabled)
            using (var ring = new Pen(Color.FromArgb(160, _t.Purple), 1.6f))
            using (var outer = Theme.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), _t.RadiusButton + 1))
                g.DrawPath(ring, outer);

        TextRenderer.DrawText(g, Text, Font, r, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | (UseMnemonic ? TextFormatFlags.HidePrefix : TextFormatFlags.NoPrefix));
    }
}
