/*
 * A rounded card: the panel itself is transparent, so its corners show whatever it sits on, and
 * its background paint fills a rounded rectangle in the card colour. Transparent children paint
 * through the same background, so labels and buttons on it stand on the card. The padding given
 * is the card's inner margin.
 */
namespace RemoteSupport.UI;

public class Card : Panel
{
    private readonly Theme _t;

    public Card(Theme t, int padding)
    {
        _t = t;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        ForeColor = t.Ink;
        Padding = new Padding(padding);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        if (r.Width <= 0 || r.Height <= 0) return;
        Theme.Smooth(e.Graphics);
        using var p = Theme.RoundedPath(r, _t.RadiusCard);
        using var fill = new SolidBrush(_t.CardBg);
        e.Graphics.FillPath(fill, p);
    }
}
