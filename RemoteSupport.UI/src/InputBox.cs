/*
 * Wraps a borderless TextBox in a panel that paints a rounded themed field, with an outline whose
 * colour and thickness follow the box's focus. Single-line boxes are kept vertically centred by
 * resize and font handlers, and multiline boxes fill the panel. After construction, GrowWithText
 * records the starting height as a minimum and a line-based maximum. From then on, text, handle
 * and size changes run Grow, which asks the native edit control for its line count and resizes the
 * panel, switching on a vertical scrollbar past the maximum. NextField hooks Enter and Tab to move
 * focus onward.
 */
namespace RemoteSupport.UI;

using System.Runtime.InteropServices;

public class InputBox : Panel
{
    readonly Theme _t;
    bool _focus;
    /// <summary>
    /// Both bounds stay zero until GrowWithText runs, and Grow treats a zero maximum as growth
    /// being switched off.
    /// </summary>
    private int _growMin, _growMax;
    /// <summary>
    /// Re-entry guard: setting Height resizes the docked box, whose SizeChanged would otherwise
    /// call Grow again from inside Grow.
    /// </summary>
    private bool _growing;
    const int EM_GETLINECOUNT = 0x00BA;

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    public TextBox Box { get; }

    public InputBox(Theme t, bool password = false, bool multiline = false, int height = 40)
    {
        _t = t;
        // Multiline fields are never shorter than 70 pixels, so the default 40 becomes 70.
        Height = multiline ? Math.Max(height, 70) : height;
        BackColor = Color.Transparent;
        TabStop = false;
        // top padding centres a single line inside the rounded field;
        // multiline uses its own margin so the text starts near the top edge.
        Padding = new Padding(12, multiline ? 8 : 0, 12, 0);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);

        Box = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10.5f), BackColor = t.Surface, ForeColor = t.Ink, Multiline = multiline, Dock = multiline ? DockStyle.Fill : DockStyle.None };
        if (password) Box.UseSystemPasswordChar = true;
        if (!multiline)
        {
            // Centre the single line and keep it anchored when resized or re-fonted.
            Box.Width = Width - 24;
            // For a 40-pixel panel and a 26-pixel box, the text sits at y 7.
            Box.Location = new Point(12, (Height - Box.Height) / 2);
            Box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Resize += (_, _) => { Box.Width = Width - 24; Box.Location = new Point(12, (Height - Box.Height) / 2); };
            Box.FontChanged += (_, _) => Box.Location = new Point(12, (Height - Box.Height) / 2);
        }
        // The flag only selects the outline pen in OnPaint, so the panel is invalidated to repaint
        // it.
        Box.GotFocus += (_, _) => { _focus = true; Invalidate(); };
        Box.LostFocus += (_, _) => { _focus = false; Invalidate(); };
        Controls.Add(Box);
    }

    public string Value { get => Box.Text; set => Box.Text = value; }

    /// <summary>
    /// Grows a multiline box to fit its contents up to maxLines, then scrolls.
    /// </summary>
    public InputBox GrowWithText(int maxLines = 15)
    {
        // Single-line boxes ignore the call, and returning this keeps the call chainable either
        // way.
        if (!Box.Multiline) return this;
        _growMin = Height;
        // With top padding 8, a 19-pixel line and 15 lines, the maximum is 8 + 285 + 8 = 301, and
        // it never falls below the starting height.
        _growMax = Math.Max(_growMin, Padding.Top + Padding.Bottom + LineHeight() * maxLines + 8);
        Box.WordWrap = true;
        Box.TextChanged += (_, _) => Grow();
        Box.HandleCreated += (_, _) => Grow();
        Box.SizeChanged += (_, _) => { if (!_growing) Grow(); };
        return this;
    }

    private int LineHeight() => TextRenderer.MeasureText("Ag", Box.Font).Height;

    private void Grow()
    {
        // Grow does nothing before GrowWithText, before the native handle exists (the line count
        // needs it), or while it is already resizing.
        if (_growMax == 0 || !Box.IsHandleCreated || _growing) return;
        _growing = true;
        try
        {
            // An empty box still counts as one line, so it is never sized below one row.
            int lines = Math.Max(1, (int)SendMessage(Box.Handle, EM_GETLINECOUNT, IntPtr.Zero, IntPtr.Zero));
            int needed = Padding.Top + Padding.Bottom + lines * LineHeight() + 8;
            // Clamped between the bounds: with a minimum of 70 and a maximum of 301, needing 120
            // gives 120, while needing 400 gives 301 and shows the scrollbar.
            int target = Math.Min(_growMax, Math.Max(_growMin, needed));
            var sb = needed > _growMax ? ScrollBars.Vertical : ScrollBars.None;
            if (Box.ScrollBars != sb) Box.ScrollBars = sb;
            if (Height != target) Height = target;
        }
        finally { _growing = false; }
    }

    /// <summary>Pressing Enter or Tab in the box moves focus to <paramref name="next"/>.</summary>
    public void NextField(Control next) =>
        Box.KeyDown += (_, e) =>
        {
            // Shift combinations pass through unchanged. Suppressing the key press keeps Enter
            // from reaching the box, and any exception from Focus is swallowed.
            if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Tab) && !e.Shift)
            { e.SuppressKeyPress = true; e.Handled = true; try { next.Focus(); } catch { } }
        };

    protected override void OnPaint(PaintEventArgs e)
    {
        Theme.Smooth(e.Graphics);
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        // Nothing is drawn when the panel is one pixel or less in either direction.
        if (rect.Width <= 0 || rect.Height <= 0) return;
        using var p = Theme.RoundedPath(rect, _t.RadiusInput);
        using var fill = new SolidBrush(_t.Surface);
        e.Graphics.FillPath(fill, p);
        using var pen = new Pen(_focus ? _t.Purple : _t.FieldBorder, _focus ? 1.8f : 1.2f);
        e.Graphics.DrawPath(pen, p);
    }
}
