/*
 * Shows a date and opens a CalendarView in a drop-down so a new one can be picked. _value is the
 * only state. It changes through the arrow keys or through the calendar's Picked event, and each
 * real change refreshes Text, repaints and raises ValueChanged. _open stops a second popup from
 * opening and keeps the field highlighted while the popup shows. Each opening builds a fresh
 * calendar around the current day, and the drop-down is disposed after it closes. The calendar
 * lays out a fixed six-by-seven grid starting on the culture's first weekday, and moves its month
 * and keyboard day by keys, wheel or header arrows.
 */
namespace RemoteSupport.UI;

using System.Drawing.Drawing2D;
using System.Globalization;

/// <summary>
/// A date you read the way you write one - "dddd d MMMM yyyy" - and choose from a calendar.
/// </summary>
/// <remarks>
/// It is a control rather than an <see cref="InputBox"/> because there is nothing to type: the
/// whole box is the colour-filled field, with the date in the left and a chevron at the right.
///
/// The calendar it opens is a <see cref="ToolStripControlHost"/> inside a
/// <see cref="ToolStripDropDown"/>: the popup sizes itself to the calendar and takes the border,
/// so the calendar paints edge to edge instead of sitting in a window inside a window.
/// </remarks>
public partial class DateBox : Control
{
    private readonly Theme _t;
    /// <summary>
    /// True from the moment the drop-down is shown until its Closed event fires.
    /// </summary>
    private bool _open;
    private bool _hover;

    public DateBox(Theme t)
    {
        _t = t;
        Font = t.Body;
        ForeColor = t.Ink;
        TabStop = true;
        Cursor = Cursors.Hand;
        // Selectable lets the control take the focus and so receive its keys.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.StandardClick
            | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        // One text line plus 16 px of padding, so the field follows the font.
        Height = Ground.Line(Font) + 16;
        AccessibleRole = AccessibleRole.ComboBox;
        // The _value initialiser runs before this body, so Text starts as today's date in the
        // default format.
        Text = _value.ToString(Format);
    }

    /// <summary>
    /// OnPaint formats _value with the current Format on every paint, while Text is refreshed only
    /// when Value next changes.
    /// </summary>
    public string Format { get; set; } = "dddd d MMMM yyyy";

    public event EventHandler? ValueChanged;
    /// <summary>
    /// Always a midnight: the setter drops the time, and Today is already midnight.
    /// </summary>
    private DateTime _value = DateTime.Today;
    public DateTime Value
    {
        get => _value;
        set
        {
            // The time part is stripped before comparing, so setting the same day at another hour
            // is a no-op and raises no event.
            DateTime d = value.Date;
            if (d == _value) return;
            _value = d;
            Text = d.ToString(Format);
            Invalidate();
            // Raised last, after Text and the repaint, and only when the day really changed.
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;

        // One pixel short of the client size so the field's outline stays inside; a collapsed
        // control paints nothing.
        var plate = new Rectangle(0, 0, Width - 1, Height - 1);
        if (plate.Width <= 0 || plate.Height <= 0)
            return;

        // The field shows its highlighted state while focused, while the calendar is open, or
        // while hovered and enabled.
        Ground.Field(g, plate, _t, Focused || _open
            || (_hover && Enabled), Enabled);
        // A 36 px field gets a 24 px chevron column; 18 px is the floor.
        int chevron = Math.Max(18, Height * 2 / 3);
        // The text runs from x 12 up to the chevron column and ends in an ellipsis when the format
        // is too long for it.
        TextRenderer.DrawText(g, _value.ToString(Format), Font,
            new Rectangle(12, 0, Width - 12 - chevron, Height), Enabled ? ForeColor : _t.Muted,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
            | TextFormatFlags.NoPrefix);

        Chevron(g, new Rectangle(Width - chevron - 4, 0, chevron, Height),
            Enabled ? _t.Muted : _t.FieldBorder, DeviceDpi);
    }

    /// <summary>A down-pointing V: the same mark a combo box and a spin box at a field are
    /// standardised on.</summary>
    internal static void Chevron(Graphics g, Rectangle r, Color c, int dpi)
    {
        Theme.Smooth(g);
        // s is half the V's width and also its height: a 24 px column gives s = 4, an 8 by 4 mark
        // centred in the column.
        float cx = r.Left + r.Width / 2f, cy = r.Top + r.Height / 2f;
        float s = Math.Max(3f, r.Width / 6f);
        // The stroke grows with DPI: 1.5 at 96 and 2.25 at 144.
        using var pen = new Pen(c, Math.Max(1.5f, dpi / 64f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLines(pen, [new PointF(cx - s, cy - s / 2), new PointF(cx, cy + s / 2), new PointF(cx + s, cy - s / 2)]);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button opens the calendar, and the field takes the focus first.
        if (e.Button != MouseButtons.Left || !Enabled) return;
        Focus();
        Open();
    }

    // The up and down arrows step a day, so they have to reach this control instead of moving
    // the focus on.
    protected override bool IsInputKey(Keys keyData)
        => ((keyData & ~Keys.Modifiers) is Keys.Up or Keys.Down) || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // With Alt held, Down opens the calendar instead of stepping back a day.
        if (e.KeyCode == Keys.Up && !e.Alt) { Value = Value.AddDays(1); e.Handled = true; }
        else if (e.KeyCode == Keys.Down && !e.Alt) { Value = Value.AddDays(-1); e.Handled = true; }
        else if (e.KeyCode is Keys.Enter or Keys.Space or Keys.F4
            || (e.Alt && e.KeyCode == Keys.Down)) { Open(); e.SuppressKeyPress = e.Handled = true; }
    }

    /// <summary>Pops the calendar open beneath the field.</summary>
    public void Open()
    {
        // A second click or key while open, or a disabled field, does nothing.
        if (_open || !Enabled)
            return;

        // A new calendar each time, seeded with the current day as both the chosen day and the
        // keyboard day.
        var calendar = new CalendarView(_t, _value) { Font = Font };
        // No margins or padding and AutoSize off, so the host is exactly the calendar's size and
        // the calendar fills it.
        var hosted = new ToolStripControlHost(calendar)
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AutoSize = false,
            Size = calendar.Size,
        };
        var drop = ThemedMenus.Themed(new CalendarDrop { Padding = new Padding(4), AutoClose = true }, _t);
        drop.Items.Add(hosted);

        // Assigning Value raises ValueChanged only if the day differs; focus then comes back to
        // the field.
        calendar.Picked += picked =>
        {
            Value = picked;
            drop.ClosePicked(hosted);
            Focus();
        };
        // Runs however the popup closes, by a pick or by clicking away. Disposal is queued so the
        // drop-down is not disposed while still raising its own Closed event.
        drop.Closed += (_, _) =>
        {
            _open = false;
            Invalidate();
            BeginInvoke(() => drop.Dispose());
        };
        _open = true;
        Invalidate();
        // Placed 2 px below the field's bottom-left corner.
        drop.Show(this, new Point(0, Height + 2));
        // Gives the calendar the focus so arrow keys, Enter and Page keys go to it.
        calendar.Focus();
    }

    /// <summary>
    /// Closes on a pick as a click on one of its items does. Mono's message loop sends the keys
    /// and mouse-downs to the drop-down it opened with until an item click, Escape or a click away
    /// lets go of it; a plain Close() does not, and the next click then reaches the disposed
    /// drop-down.
    /// </summary>
    private sealed class CalendarDrop : ToolStripDropDown
    {
        public void ClosePicked(ToolStripItem item)
        {
            OnItemClicked(new ToolStripItemClickedEventArgs(item));
            Close(ToolStripDropDownCloseReason.ItemClicked);
        }
    }
}

/// <summary>
/// One month of days: a rounded cell, the accent fill for the chosen day, the alternate surface
/// for the one under the pointer or the keyboard, and a ring to mark today.
/// </summary>
public sealed partial class CalendarView : Control
{
    private readonly Theme _t;
    private DateTime _month;       // the first of the month on screen
    private DateTime _cursor;      // the keyboard's day
    /// <summary>
    /// Fixed for the calendar's lifetime; picking raises Picked rather than changing it.
    /// </summary>
    private readonly DateTime _chosen;
    /// <summary>
    /// (-1, -1) means the pointer is over no cell.
    /// </summary>
    private Point _hoverCell = new(-1, -1);
    private readonly int _pad = 6;
    private readonly int _cell;
    private readonly int _row;
    private readonly int _head;
    /// <summary>
    /// Columns start on the current culture's first day of the week.
    /// </summary>
    private readonly DayOfWeek _first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

    public CalendarView(Theme t, DateTime chosen)
    {
        _t = t;
        _chosen = chosen.Date;
        _cursor = _chosen;
        _month = new DateTime(chosen.Year, chosen.Month, 1);
        Font = t.Body;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        BackColor = t.Surface;

        int line = Ground.Line(t.Body);
        // Cells are at least two lines wide, or wide enough for "Wed" in the small font plus 10
        // px.
        _cell = Math.Max(line * 2, TextRenderer.MeasureText("Wed", t.Small).Width + 10);
        _row = line + 12;
        _head = line + 18;
        // Seven rows of _row: the day names plus six weeks. A 20 px line and 40 px cells give 12 +
        // 280 = 292 wide and 12 + 38 + 32 × 7 = 274 high.
        Size = new Size(_pad * 2 + _cell * 7, _pad * 2 + _head + _row * 7);
    }

    /// <summary>Fires with the chosen day; the host closes the drop-down when it does.</summary>
    public event Action<DateTime>? Picked;

    /// <summary>The first day shown: the month's first, stepped back to a week start.</summary>
    private DateTime FirstShown
    {
        get
        {
            // A month starting on a Wednesday (3) with Monday (1) first gives back = (3 - 1 + 7) %
            // 7 = 2. A month starting on the week's first day gives 0.
            int back = ((int)_month.DayOfWeek - (int)_first + 7) % 7;
            return _month.AddDays(-back);
        }
    }

    /// <summary>
    /// The arrows sit in the title band's left and right corners, one cell wide and as tall as the
    /// title.
    /// </summary>
    private Rectangle Prev => new(_pad, _pad, _cell, _head - 6);
    private Rectangle Next => new(Width - _pad - _cell, _pad, _cell, _head - 6);
    /// <summary>
    /// The row + 1 skips the day-name row, so row 0 is the first week.
    /// </summary>
    private Rectangle CellRect(int col, int row) => new(_pad + col * _cell,
        _pad + _head + _row * (row + 1), _cell, _row);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Theme.Smooth(g);
        // The themed menu renderer owns the border and surface the drop-down is drawn onto; this
        // only has to cover our own empty bounds.
        using (var surface = new SolidBrush(_t.Surface))
            g.FillRectangle(surface, ClientRectangle);

        TextRenderer.DrawText(g, _month.ToString("MMMM yyyy"), _t.BodyBold,
            new Rectangle(_pad, _pad, Width - _pad * 2, _head - 6), _t.Ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        Arrow(g, Prev, left: true);
        Arrow(g, Next, left: false);

        string[] names = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
        for (int i = 0; i < 7; i++)
        {
            // The culture's names are rotated to start at _first and cut to two characters.
            string day = names[((int)_first + i) % 7];
            var cell = new Rectangle(_pad + i * _cell, _pad + _head, _cell, _row);
            TextRenderer.DrawText(g, day.Length > 2 ? day[..2] : day, _t.Small, cell, _t.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }

        DateTime date = FirstShown;
        // Always 42 days, so every month fills the same fixed height and spills into its
        // neighbours.
        for (int row = 0; row < 6; row++)
            for (int col = 0; col < 7; col++, date = date.AddDays(1))
            {
                Rectangle r = Rectangle.Inflate(CellRect(col, row), -2, -2);
                bool chosen = date == _chosen;
                // The keyboard day is marked only while the calendar has the focus.
                bool atCursor = date == _cursor && Focused;
                bool hot = _hoverCell == new Point(col, row);
                // Days from the neighbouring months are muted.
                Color ink = date.Month == _month.Month ? _t.Ink : _t.Muted;

                using (GraphicsPath p = Theme.RoundedPath(r, Math.Min(r.Height / 2, 10)))
                {
                    if (chosen)
                    {
                        using var fill = new SolidBrush(_t.Accent);
                        g.FillPath(fill, p);
                        ink = Theme.On(_t.Accent);
                    }
                    else if (hot || atCursor)
                    {
                        using var wash = new SolidBrush(_t.SurfaceAlt);
                        g.FillPath(wash, p);
                        ink = _t.SurfaceAltText;
                    }
                    // Today gets a ring unless it is the chosen day, whose fill already stands
                    // out.
                    if (date == DateTime.Today && !chosen)
                        using (var ring = new Pen(_t.Purple, 1.4f)) g.DrawPath(ring, p);
                    TextRenderer.DrawText(g, date.Day.ToString(CultureInfo.CurrentCulture),
                        date == _chosen ? _t.BodyBold : _t.Body, r, ink,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                }
            }
    }

    /// <summary>The chevron arrow, drawn in grape.</summary>
    private void Arrow(Graphics g, Rectangle r, bool left)
    {
        float cx = r.Left + r.Width / 2f, cy = r.Top + r.Height / 2f;
        float s = Math.Max(3.5f, r.Height / 6f);
        using var pen = new Pen(_t.Grape, Math.Max(1.6f, DeviceDpi / 60f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Flipping d flips the V's point: for left, the middle point sits s / 2 left of centre and
        // the ends s / 2 right.
        float d = left ? -s / 2 : s / 2;
        g.DrawLines(pen, [new PointF(cx - d, cy - s), new PointF(cx + d, cy), new PointF(cx - d, cy + s)]);
    }

    /// <summary>
    /// Searches the 42 day cells; outside them it returns false and leaves cell at (-1, -1).
    /// </summary>
    private bool CellAt(Point p, out Point cell)
    {
        cell = new Point(-1, -1);
        for (int row = 0; row < 6; row++)
            for (int col = 0; col < 7; col++)
                if (CellRect(col, row).Contains(p)) { cell = new(col, row); return true; }
        return false;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The return value is ignored because (-1, -1) off the grid is exactly what clears the
        // hover.
        CellAt(e.Location, out Point cell);
        if (cell != _hoverCell) { _hoverCell = cell; Invalidate(); }
        Cursor = cell.X >= 0 || Prev.Contains(e.Location) || Next.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverCell = new(-1, -1);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The header arrows are tested before the day cells and change the month without picking.
        if (Prev.Contains(e.Location)) { Move(-1); return; }
        if (Next.Contains(e.Location)) { Move(1); return; }
        if (CellAt(e.Location, out Point cell))
            Picked?.Invoke(FirstShown.AddDays(cell.Y * 7 + cell.X));
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel up goes back a month, wheel down forward.
        Move(e.Delta > 0 ? -1 : 1);
    }

    private void Move(int months)
    {
        _month = _month.AddMonths(months);
        // The keyboard day moves with the month so it stays in view. AddMonths clamps it: January
        // 31 plus a month lands on the last day of February.
        _cursor = _cursor.AddMonths(months);
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
        => ((keyData & ~Keys.Modifiers) is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
            || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        int move = e.KeyCode switch
        {
            Keys.Left => -1, Keys.Right => 1, Keys.Up => -7, Keys.Down => 7, _ => 0,
        };
        if (move != 0)
        {
            _cursor = _cursor.AddDays(move);
            // The shown month follows the keyboard day, so stepping off the grid's month pages the
            // view.
            _month = new DateTime(_cursor.Year, _cursor.Month, 1);
            Invalidate();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.PageUp) { Move(-1); e.Handled = true; }
        else if (e.KeyCode == Keys.PageDown) { Move(1); e.Handled = true; }
        else if (e.KeyCode is Keys.Enter or Keys.Space) { Picked?.Invoke(_cursor); e.Handled = true; }
    }

    /// <summary>
    /// Repaints so the keyboard-day highlight appears once the calendar has the focus.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
}
