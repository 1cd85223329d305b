/*
 * The window's background area: the Mist colour the cards sit on, double-buffered so the cards and
 * their transparent children repaint without flicker, and filling its parent.
 */
namespace RemoteSupport.UI;

public class CanvasPanel : Panel
{
    public CanvasPanel(Theme t)
    {
        BackColor = t.Mist;
        Dock = DockStyle.Fill;
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }
}
