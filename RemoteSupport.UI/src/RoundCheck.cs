/*
 * Draws a check box entirely by itself. The constructor turns on user painting and double
 * buffering, and every change that alters the look (hover, focus, the check state, enabled) calls
 * Invalidate. OnPaint then rebuilds the box, its border or focus ring, the tick and the label from
 * those flags alone. The box size comes from the font's line height. The preferred size, used
 * while AutoSize is on, measures the label on one line; with AutoSize off, the label word-wraps in
 * whatever width is left after the box and gap.
 */
namespace RemoteSupport.UI;

using System.Drawing.Drawing2D;

/// <summary>
/// The themed check box: a rounded square with a drawn tick, purple when it has the keyboard, the
/// space bar toggles it like any other check box, and the text to its right wraps at a given width
/// unless the box sizes itself to its text.
/// </summary>
public class RoundCheck : CheckBox
{
    private readonly Theme _t;
    /// <summary>
    /// Set by mouse enter and leave, and read only by OnPaint to pick the border colour.
    /// </summary>
    private bool _hover;

    public RoundCheck(Theme t)
    {
        _t = t;
        Font = t.Body;
        ForeColor = t.Ink;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        AutoSize = true;
        // This keeps an ampersand literal, matching the NoPrefix flag used when measuring and
        // drawing, so the measured width fits the drawn text.
        UseMnemonic = false;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        // Opaque has to be off for the transparent back colour to let the parent show through
        // behind the box.
        SetStyle(ControlStyles.Opaque, false);
    }

    /// <summary>Three quarters of a line of the current font, never under fourteen pixels.</summary>
    private int BoxSize => Math.Max(14, Ground.Line(Font) * 3 / 4);

    /// <summary>A slice of the box, so the gap scales along with it.</summary>
    private int Gap => Math.Max(6, BoxSize / 2);

    public override Size GetPreferredSize(Size proposedSize)
    {
        Size text = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        // Example: BoxSize 15 gives Gap max(6, 7) = 7, and a label measuring 80 by 20 gives 15 + 7
        // + 80 + 4 = 106 wide by max(19, 24) = 24 high.
        return new Size(BoxSize + Gap + text.Width + 4, Math.Max(BoxSize + 4, text.Height + 4));
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Theme.Smooth(g);

        int size = BoxSize;
        // Held against the first line rather than the middle of the block, so a label that
        // wrapped onto three lines does not pull its tick three lines down.
        bool held = CheckAlign is ContentAlignment.TopLeft or ContentAlignment.TopCenter or ContentAlignment.TopRight;
        // A held box sits in the first text line: a 20 px line with a 15 px box puts its top at 3.
        // Otherwise it is centred, so a height of 24 puts it at 4. Starting at x 1 and drawing one
        // pixel smaller keeps the pen inside the control.
        var box = new Rectangle(1, held ? Math.Max(1, (Ground.Line(Font) - size) / 2 + 1) : (Height - size) / 2,
            size - 1, size - 1);

        using (GraphicsPath path = Theme.RoundedPath(box, Math.Max(3, size / 4)))
        {
            // Disabled is tested first, so a disabled ticked box is filled like a disabled empty
            // one; only its tick tells them apart.
            using (var fill = new SolidBrush(!Enabled ? _t.DisabledBg : Checked ? _t.Accent : _t.Surface))
                g.FillPath(fill, path);

            // An unticked or disabled box gets a border, lighter on hover and focus; a ticked one
            // only gets a ring around it while it has the focus.
            if (!Checked || !Enabled)
                using (var border = new Pen(!Enabled ? _t.FieldBorder : Focused || _hover ? _t.Purple : _t.Muted,
                    Focused ? 1.8f : 1.3f))
                    g.DrawPath(border, path);
            else if (Focused)
                using (var ring = new Pen(Color.FromArgb(150, _t.Purple), 1.6f))
                using (GraphicsPath outer = Theme.RoundedPath(Rectangle.Inflate(box, 1, 1), Math.Max(3, size / 4) + 1))
                    g.DrawPath(ring, outer);

            // The tick's three points are fractions of the box size, and its pen grows as size /
            // 8, so the mark scales with the font.
            if (Checked)
                using (var tick = new Pen(Enabled ? Theme.On(_t.Accent) : _t.Muted, Math.Max(1.6f, size / 8f))
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                    LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                })
                    g.DrawLines(tick, new[]
                    {
                            new PointF(box.Left + size * 0.24f, box.Top + size * 0.52f),
                            new PointF(box.Left + size * 0.42f, box.Top + size * 0.70f),
                            new PointF(box.Left + size * 0.76f, box.Top + size * 0.32f),
                    });
        }

        // The label starts past the box and gap; Math.Max stops a control narrower than the box
        // from getting a negative width.
        var text = new Rectangle(size + Gap, 0, Math.Max(0, Width - size - Gap), Height);
        // Top alignment goes with the held box so the first line and the tick line up.
        TextFormatFlags flags = (held ? TextFormatFlags.Top : TextFormatFlags.VerticalCenter)
            | TextFormatFlags.Left | TextFormatFlags.NoPrefix
            | (AutoSize ? TextFormatFlags.SingleLine : TextFormatFlags.WordBreak);
        TextRenderer.DrawText(g, Text, Font, text, Enabled ? ForeColor : _t.Muted, flags);
    }
}
