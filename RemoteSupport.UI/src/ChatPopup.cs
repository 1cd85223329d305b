/*
 * The compact one-to-one chat that opens at the bottom right of the screen's working area, kept
 * ReserveBottom pixels above its bottom edge. Messages are lines in a read-only rich text log: the
 * time, who said it and the text, or an italic note for what the program itself reports. A
 * technician's message shows the window if it is hidden, without taking the focus; Open shows it
 * and puts the cursor in the box. What is typed is raised through OnSend and appears in the log
 * only when it comes back through Outgoing. Closing the window hides it.
 */
using RemoteSupport.Shared;

namespace RemoteSupport.UI;

public class ChatPopup : Form
{
    private readonly Theme _t;
    private readonly RichTextBox _log;
    private readonly InputBox _input;
    private readonly Font _note;
    private int _reserveBottom;

    /// <summary>The trimmed text the person typed and sent; never empty.</summary>
    public event Action<string>? OnSend;

    public ChatPopup(Theme t, string company)
    {
        _t = t;
        _note = new Font(t.Small, FontStyle.Italic);
        Text = company;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = t.Mist;
        Font = t.Body;
        ClientSize = new Size(340, 420);
        Shown += (_, _) => NativeDark.Apply(this, t);

        var canvas = new CanvasPanel(t) { Padding = new Padding(10) };
        var card = new Card(t, 12) { Dock = DockStyle.Fill };
        _log = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, TabStop = false,
            BackColor = t.CardBg, ForeColor = t.Ink, Font = t.Body,
        };
        var sendRow = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0) };
        _input = new InputBox(t) { Dock = DockStyle.Fill };
        _input.Box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Send(); } };
        var send = new RoundButton(t, BtnStyle.Accent) { Text = "Send", Dock = DockStyle.Right, Width = 72 };
        send.Click += (_, _) => Send();
        sendRow.Controls.Add(_input);
        sendRow.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.Transparent });
        sendRow.Controls.Add(send);
        card.Controls.Add(_log);
        card.Controls.Add(sendRow);
        card.Controls.Add(new SectionTitle(t, "Chat with " + company, t.Purple) { Dock = DockStyle.Top });
        canvas.Controls.Add(card);
        Controls.Add(canvas);
    }

    protected override bool ShowWithoutActivation => true;

    /// <summary>Pixels kept free above the bottom of the working area.</summary>
    public int ReserveBottom
    {
        get => _reserveBottom;
        set { _reserveBottom = Math.Max(0, value); if (Visible) Place(); }
    }

    public void Open()
    {
        Place();
        Show();
        Activate();
        _input.Box.Focus();
    }

    public void Incoming(ChatMsg m)
    {
        // Shown first: Mono's log drops the formatting of lines added before it has a window.
        if (!Visible) { Place(); Show(); }
        Line(m.Ts, m.From, _t.Grape, m.Text);
    }

    public void Outgoing(string text) => Line(DateTimeOffset.Now, "You", _t.OkText, text);

    public void System_(string text) => Append("— " + text + "\n", _t.Muted, _note);

    public void HideNow() => Hide();

    private void Send()
    {
        string text = _input.Value.Trim();
        if (text.Length == 0) return;
        OnSend?.Invoke(text);
        _input.Value = "";
    }

    private void Line(DateTimeOffset ts, string who, Color whoColour, string text)
    {
        Append($"{ts.ToLocalTime():HH:mm}  ", _t.Muted, _t.Small);
        Append(who + ": ", whoColour, _t.BodyBold);
        Append(text + "\n", _t.Ink, _t.Body);
    }

    // Formats the text after it is in: Mono's box ignores a format set on an empty selection at
    // the very start of an empty log.
    private void Append(string text, Color colour, Font font)
    {
        int start = _log.TextLength;
        _log.AppendText(text);
        _log.Select(start, _log.TextLength - start);
        _log.SelectionColor = colour;
        _log.SelectionFont = font;
        _log.Select(_log.TextLength, 0);
        _log.ScrollToCaret();
    }

    private void Place()
    {
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(work.Right - Width - 12, work.Bottom - Height - 12 - _reserveBottom);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _note.Dispose();
        base.Dispose(disposing);
    }
}
