/*
 * A status label in a fully rounded capsule of its own colours. Text, back and fore are the only
 * state; Set changes all three together. The pill sizes itself to its text: the width is the text
 * plus 26 px and the height a line plus 8. Its corners show what it stands on.
 */
namespace RemoteSupport.UI;

public class Pill : Control
{
    private Color _back, _fore;

    public Pill(Theme t, string text, Color back, Color fore)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = t.Small;
        TabStop = false;
        Height = Ground.Line(Font) + 8;
        Set(text, back, fore);
    }

    public void Set(string text, Color back, Color fore)
    {
        _back = back;
        _fore = fore;
        Text = text;
        Width = TextRenderer.MeasureText(Text, Font).Width + 26;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        if (r.Width <= 0 || r.Height <= 0) return;
        Theme.Smooth(e.Graphics);
        using (var path = Theme.RoundedPath(r, r.Height / 2))
        using (var b = new SolidBrush(_back))
            e.Graphics.FillPath(b, path);
        TextRenderer.DrawText(e.Graphics, Text, Font, r, _fore, TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
