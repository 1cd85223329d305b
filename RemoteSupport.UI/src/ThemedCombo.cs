/*
 * An owner-drawn list with themed items and a custom chevron. The constructor fixes the list
 * style, owner drawing and an item height measured from the font. OnDrawItem paints each row in
 * theme colours. After every native paint message, WndProc paints over the native drop button and
 * frame, then has Ground.Round draw the outline, coloured by whether the control is focused or
 * dropped down. Focus changes invalidate so that this outline is redrawn.
 */
namespace RemoteSupport.UI;

/// <summary>
/// Owner-drawn drop-down list with themed items, a custom chevron and the
/// rounded control outline painted on top of the native frame.
/// </summary>
public partial class ThemedCombo : ComboBox
{
    readonly Theme _t;
    const int WM_PAINT = 0x000F;

    public ThemedCombo(Theme t)
    {
        _t = t;
        // A plain list: no editable text part.
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        DrawMode = DrawMode.OwnerDrawFixed;
        BackColor = t.Surface;
        ForeColor = t.Ink;
        Font = t.Body;
        // The item height is the height of "Ag" plus 6, so a 19-pixel text height gives 25.
        // OnFontChanged repeats this, so rows follow later font changes.
        ItemHeight = MeasuredItemHeight();
    }

    int MeasuredItemHeight() => TextRenderer.MeasureText("Ag", Font).Height + 6;

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        ItemHeight = MeasuredItemHeight();
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // The index is -1 when there is no item to draw, and such calls paint nothing.
        if (e.Index < 0) return;
        // The closed edit area never shows the highlight; only rows in the open list do.
        bool selected = !e.State.HasFlag(DrawItemState.ComboBoxEdit)
            && e.State.HasFlag(DrawItemState.Selected);
        using (var brush = new SolidBrush(selected ? _t.SurfaceAlt : _t.Surface))
            e.Graphics.FillRectangle(brush, e.Bounds);
        // Text colour is SurfaceAltText when selected, Ink when enabled, and Muted when disabled.
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font,
            Rectangle.Inflate(e.Bounds, -4, 0),
            selected ? _t.SurfaceAltText : Enabled ? _t.Ink : _t.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    protected override void WndProc(ref Message m)
    {
        // The native paint runs first so the custom drawing lands on top of it.
        base.WndProc(ref m);
        // Only paint messages are handled, and controls two pixels or smaller are skipped.
        if (m.Msg != WM_PAINT || Width <= 2 || Height <= 2) return;
        try
        {
            using var g = CreateGraphics();
            // The button area is as wide as a scrollbar arrow at the control's DPI plus 2, placed
            // against the right edge with a 1-pixel inset at top and bottom.
            int arrowWidth = SystemInformation.GetHorizontalScrollBarArrowWidthForDpi(DeviceDpi) + 2;
            var buttonBounds = new Rectangle(Width - arrowWidth - 2, 1, arrowWidth + 1, Height - 2);
            using (var erase = new SolidBrush(_t.Surface)) g.FillRectangle(erase, buttonBounds);

            Theme.Smooth(g);
            float centerX = buttonBounds.Left + buttonBounds.Width / 2f;
            float centerY = Height / 2f;
            // Each chevron arm is a fifth of the arrow width but at least 3, so a 19-pixel arrow
            // gives 3.8.
            float arm = Math.Max(3, arrowWidth / 5f);
            // The pen scales with DPI and is never thinner than 1.5: 96 DPI gives 1.5 and 192 DPI
            // gives 3.
            using (var chevron = new Pen(Enabled ? _t.Muted : _t.FieldBorder, Math.Max(1.5f, DeviceDpi / 64f)))
                g.DrawLines(chevron, new[] {
                    new PointF(centerX - arm, centerY - arm / 2f),
                    new PointF(centerX, centerY + arm / 2f),
                    new PointF(centerX + arm, centerY - arm / 2f) });

            // Cover the native outline with an inset and an edge stroke,
            // then redraw the complete rounded control at exact control edges.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            using (var eraseOutline = new Pen(_t.Surface))
            {
                g.DrawRectangle(eraseOutline, 1, 1, Width - 3, Height - 3);
                g.DrawRectangle(eraseOutline, 0, 0, Width - 1, Height - 1);
            }
            // The open list counts as focused, so the outline stays purple and thicker while the
            // drop-down is showing.
            Ground.Round(g, this, _t,
                Focused || DroppedDown ? _t.Purple : _t.FieldBorder,
                Focused || DroppedDown ? 1.8f : 1.2f);
        }
        catch { } // never let glyph work crash the message pump
    }

    /// <summary>
    /// Invalidating triggers a paint message, which redraws the focus-dependent outline in WndProc.
    /// </summary>
    protected override void OnGotFocus(EventArgs e)
    { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e)
    { base.OnLostFocus(e); Invalidate(); }
}
