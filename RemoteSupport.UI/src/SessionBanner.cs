/*
 * The thin strip at the top centre of the primary screen while a support session runs, above other
 * windows and shown without taking the focus from whatever the person is doing. One status line
 * says who is connected and what they can do, marked by a dot and a frame in the state's colour.
 * Under it an optional voice line carries a sentence and up to two answers, which raise
 * MicAnswered. The strip measures its lines and sets its own height each time either changes.
 * ShowEnded leaves the last word up for a few seconds and then hides it.
 */
namespace RemoteSupport.UI;

public class SessionBanner : Form
{
    private const int Pad = 12, Dot = 10;
    private readonly Theme _t;
    private readonly Label _status, _voice;
    private readonly RoundButton _yes, _no;
    private readonly System.Windows.Forms.Timer _endTimer = new() { Interval = 5000 };
    private Color _mark;

    /// <summary>True for the answer that lets the technician hear, false for the other.</summary>
    public event Action<bool>? MicAnswered;

    public SessionBanner(Theme t)
    {
        _t = t;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        // Set before the window exists, so it is created topmost rather than moved there later,
        // which would activate it.
        TopMost = true;
        BackColor = t.CardBg;
        ForeColor = t.Ink;
        Font = t.Body;
        Text = "Support session";
        _mark = t.Accent;

        _status = new Label { Font = t.BodyBold, ForeColor = t.Ink, BackColor = Color.Transparent, UseMnemonic = false,
            AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        _voice = new Label { Font = t.Body, ForeColor = t.Ink, BackColor = Color.Transparent, UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft, Visible = false };
        _yes = new RoundButton(t, BtnStyle.Accent) { Visible = false, TabStop = false };
        _no = new RoundButton(t, BtnStyle.Ghost) { Visible = false, TabStop = false };
        _yes.Click += (_, _) => MicAnswered?.Invoke(true);
        _no.Click += (_, _) => MicAnswered?.Invoke(false);
        Controls.AddRange(new Control[] { _status, _voice, _yes, _no });

        _endTimer.Tick += (_, _) => HideNow();
        Relayout();
    }

    protected override bool ShowWithoutActivation => true;

    public void SetVoice(string? text, string? yes, string? no)
    {
        _voice.Text = text ?? "";
        _voice.Visible = text is not null;
        _yes.Text = yes ?? "";
        _yes.Visible = text is not null && yes is not null;
        _no.Text = no ?? "";
        _no.Visible = text is not null && no is not null;
        Relayout();
    }

    public void ShowInProgress(string product, string tech)
        => Present($"{product}: {Who(tech)} can see and control this computer.", _t.Accent);

    public void ShowHeld(string product, string tech)
        => Present($"{product}: {Who(tech)}'s connection has dropped. Waiting to see if it comes back.", _t.WarnText);

    public void ShowListening(string product, string tech)
        => Present($"{product}: {Who(tech)} can see this computer and hear its sound.", _t.BadText);

    public void ShowEnded(string product)
    {
        SetVoice(null, null, null);
        Present($"{product}: the support session has ended.", _t.OkText);
        _endTimer.Start();
    }

    public void HideNow()
    {
        _endTimer.Stop();
        if (Visible) Hide();
    }

    private static string Who(string tech) => string.IsNullOrWhiteSpace(tech) ? "Your technician" : tech;

    private void Present(string text, Color mark)
    {
        _endTimer.Stop();
        _status.Text = text;
        _mark = mark;
        Relayout();
        if (!Visible) Show();
        Invalidate();
    }

    /// <summary>Sizes the strip to its lines and puts it back at the top centre of the primary screen.</summary>
    private void Relayout()
    {
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        int width = Math.Min(680, work.Width - 40);
        int left = Pad + Dot + 10, inner = width - left - Pad;

        int statusH = Ground.Line(_status.Font) + 8;
        _status.SetBounds(left, Pad, inner, statusH);
        int bottom = _status.Bottom;

        if (_voice.Visible)
        {
            int btnH = Ground.Line(_yes.Font) + 14;
            int x = width - Pad;
            foreach (var b in new[] { _no, _yes })
            {
                if (!b.Visible) continue;
                int w = TextRenderer.MeasureText(b.Text, b.Font).Width + 32;
                x -= w;
                b.SetBounds(x, 0, w, btnH);
                x -= 8;
            }
            int textW = Math.Max(80, x - left - 4);
            int textH = TextRenderer.MeasureText(_voice.Text, _voice.Font, new Size(textW, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4;
            int rowH = Math.Max(btnH, textH), top = bottom + 6;
            _voice.SetBounds(left, top, textW, rowH);
            _yes.Top = _no.Top = top + (rowH - btnH) / 2;
            bottom = top + rowH;
        }

        Bounds = new Rectangle(work.Left + (work.Width - width) / 2, work.Top, width, bottom + Pad);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Theme.Smooth(e.Graphics);
        using (var b = new SolidBrush(_mark))
            e.Graphics.FillEllipse(b, Pad + 2, _status.Top + (_status.Height - Dot) / 2, Dot, Dot);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        using var pen = new Pen(_mark, 2f);
        e.Graphics.DrawRectangle(pen, 1, 1, ClientSize.Width - 2, ClientSize.Height - 2);
    }

    // Alt+F4 on the strip hides it rather than disposing it: the session still needs it.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HideNow(); return; }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _endTimer.Dispose();
        base.Dispose(disposing);
    }
}
