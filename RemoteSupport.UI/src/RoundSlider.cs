/*
 * Draws a horizontal slider and turns mouse and keyboard input into an integer value within a
 * range. Value is the single entry point: the range setters, mouse handling and key handling all
 * assign it, and it clamps, repaints and raises ValueChanged only when the stored number actually
 * changes. Painting and hit-testing share one geometry (Thumb, TrackLeft, TrackRight), so X and
 * From map between values and pixels in opposite directions.
 */
namespace RemoteSupport.UI;

// Horizontal value slider: a rounded track with a round thumb.
public class RoundSlider : Control
{
    private readonly Theme _t;
    /// <summary>
    /// The range defaults to 0 to 100, with the value starting at 50.
    /// </summary>
    private int _min, _max = 100, _value = 50;
    private bool _drag, _hover;

    public event EventHandler? ValueChanged;

    public RoundSlider(Theme t)
    {
        _t = t;
        TabStop = true;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Height = Math.Max(26, Ground.Line(t.Body) + 8);
        AccessibleRole = AccessibleRole.Slider;
    }

    /// <summary>
    /// Reassigning Value re-clamps the current value into the new range; ValueChanged fires only if
    /// that clamp moved it.
    /// </summary>
    public int Minimum { get => _min; set { _min = value; Value = _value; Invalidate(); } }
    public int Maximum { get => _max; set { _max = value; Value = _value; Invalidate(); } }
    public int Value
    {
        get => _value;
        set
        {
            // The upper bound is Math.Max(_min, _max), so an inverted range collapses every value
            // to _min instead of making Math.Clamp throw.
            int v = Math.Clamp(value, _min, Math.Max(_min, _max));
            if (v == _value) return;
            _value = v; Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Height 26 gives a 15 px thumb; with Width 200 the track runs from 8 to 191, so the thumb
    /// never overhangs either edge.
    /// </summary>
    private int Thumb => Math.Max(14, Height / 2 + 2);
    private int TrackLeft => Thumb / 2 + 1;
    private int TrackRight => Width - Thumb / 2 - 2;
    /// <summary>
    /// Turns a value into an x pixel on the track, and equal bounds pin it to the left end; with
    /// the track above, 50 of 0 to 100 gives 8 + 183 × 0.5 = 99.5.
    /// </summary>
    private float X(int v) => TrackLeft + (TrackRight - TrackLeft) * (_max == _min ? 0 : (float)(v - _min) / (_max - _min));
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; Theme.Smooth(g);
        // Track thickness is a seventh of the height, but never under 4 px.
        int th = Math.Max(4, Height / 7), y = Height / 2;
        var track = new Rectangle(TrackLeft, y - th / 2, Math.Max(1, TrackRight - TrackLeft), th);
        using (var p = Theme.RoundedPath(track, th / 2)) using (var b = new SolidBrush(_t.IsDark ? _t.FieldBorder : _t.SurfaceAlt)) g.FillPath(b, p);
        float x = X(_value);
        // The accent fill runs from the track's left edge to the thumb centre and is kept at least
        // 1 px wide.
        using (var p = Theme.RoundedPath(new Rectangle(track.Left, track.Top, Math.Max(1, (int)(x - track.Left)), th), th / 2))
        using (var b = new SolidBrush(Enabled ? _t.Accent : _t.Muted)) g.FillPath(b, p);
        int d = Thumb;
        var thumb = new RectangleF(x - d / 2f, y - d / 2f, d, d);
        using (var b = new SolidBrush(Enabled ? (_drag || _hover ? Theme.Lighten(_t.Accent, 0.10) : _t.Accent) : _t.Muted)) g.FillEllipse(b, thumb);
        using (var pen = new Pen(_t.Surface, 2)) g.DrawEllipse(pen, RectangleF.Inflate(thumb, -1.5f, -1.5f));
        if (Focused) using (var pen = new Pen(Color.FromArgb(140, _t.Purple), 1.6f)) g.DrawEllipse(pen, RectangleF.Inflate(thumb, 2, 2));
    }
    private void From(int px)
    {
        // Reverses X and rounds to the nearest whole value; a pixel past either end of the track
        // is clamped by the Value setter.
        Value = _min + (int)Math.Round((px - TrackLeft) / (double)Math.Max(1, TrackRight - TrackLeft) * (_max - _min));
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return;
        // Capturing the mouse keeps move and up events coming while the pointer is dragged outside
        // the control.
        Focus(); _drag = true; Capture = true; From(e.X);
    }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (_drag) From(e.X); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _drag = false; Capture = false; Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override bool IsInputKey(Keys keyData)
    {
        var k = keyData & Keys.KeyCode;
        // Arrow keys would otherwise move focus to another control; claiming them sends them to
        // OnKeyDown.
        return k == Keys.Left || k == Keys.Right || k == Keys.Down || k == Keys.Up || base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The page step is a twentieth of the range and at least 1, so 0 to 100 moves by 5.
        int big = Math.Max(1, (_max - _min) / 20);
        switch (e.KeyCode)
        {
            case Keys.Left: case Keys.Down: Value -= 1; break;
            case Keys.Right: case Keys.Up: Value += 1; break;
            case Keys.PageDown: Value -= big; break;
            case Keys.PageUp: Value += big; break;
            case Keys.Home: Value = _min; break;
            case Keys.End: Value = _max; break;
            // Any other key returns without setting Handled.
            default: return;
        }
        e.Handled = true;
    }
}
