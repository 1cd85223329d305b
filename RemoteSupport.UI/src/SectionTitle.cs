/*
 * A label whose text is prefixed with spaces, leaving room on the left where OnPaint draws a
 * filled circle in the given colour after the normal label painting. The height and dot size are
 * fixed once in the constructor from the heading font.
 */
namespace RemoteSupport.UI;

/// <summary>
/// A bold section heading with a leading accent dot.
/// The dot is sized from the title's own text height so it stays
/// vertically centred with the text at any DPI.
/// </summary>
public class SectionTitle : Label
{
    readonly Color _dot;
    readonly int _dotSize;

    public SectionTitle(Theme t, string text, Color dot)
    {
        _dot = dot;
        // The leading spaces keep the text clear of the dot drawn at x 0.
        Text = "     " + text;
        Font = t.H3;
        ForeColor = t.Ink;
        AutoSize = false;
        BackColor = Color.Transparent;
        TextAlign = ContentAlignment.MiddleLeft;
        // Mnemonics are off, so an ampersand in the title shows literally.
        UseMnemonic = false;

        int textH = TextRenderer.MeasureText("Ag", Font).Height;
        Height = textH + 8;                 // text height + breathing room
        // The dot is a third of the text height but at least 8, so 27 gives 9.
        _dotSize = Math.Max(8, textH / 3);
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Theme.Smooth(e.Graphics);
        using var b = new SolidBrush(_dot);
        e.Graphics.FillEllipse(b, 0, (Height - _dotSize) / 2, _dotSize, _dotSize);
    }
}
