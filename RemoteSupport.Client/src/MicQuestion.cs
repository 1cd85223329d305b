/*
 * Asks the user whether a remote technician may hear them, as one window kept and reused across
 * asks. Ask fills in the message and brings the window forward. A button click, or the user
 * closing the window, reports the choice once through Answered. Withdraw hides the question
 * without reporting anything. The _answered flag is shared by all three: Ask clears it, and Answer
 * and Withdraw set it, so only the first response after each Ask reaches listeners.
 */
using System.Drawing;
using RemoteSupport.UI;
using WinForms = System.Windows.Forms;

namespace RemoteSupport.Client;

/// <summary>Between sessions, a small question that waits. It does not call the helper: a true answer
/// could open the microphone, and the act is the user's, in front of them.</summary>
public sealed class MicQuestion : WinForms.Form
{
    /// <summary>
    /// Filled in by each Ask with the name of who is speaking; empty until then.
    /// </summary>
    private readonly WinForms.Label _text;
    /// <summary>
    /// Guard so Answered fires at most once per Ask; also set by Withdraw so a late click after
    /// withdrawal is ignored.
    /// </summary>
    private bool _answered;

    /// <summary>
    /// Raised with true for "Use my microphone" and false for "Not now" or a user close; Withdraw
    /// never raises it.
    /// </summary>
    public event Action<bool>? Answered;

    public MicQuestion(Theme t, string productName)
    {
        Text = productName;
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        StartPosition = WinForms.FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        Font = t.Body;
        BackColor = t.Mist;
        Shown += (_, _) => NativeDark.Apply(this, t);

        var canvas = new CanvasPanel(t) { Dock = WinForms.DockStyle.Fill, Padding = new WinForms.Padding(18) };
        Controls.Add(canvas);

        var card = new Card(t, 20) { Dock = WinForms.DockStyle.Fill };
        canvas.Controls.Add(card);

        // Heights come from measuring "Ag", which has a tall letter and a descender, so the layout
        // follows the theme's fonts.
        int h3 = WinForms.TextRenderer.MeasureText("Ag", t.H3).Height;
        int body = WinForms.TextRenderer.MeasureText("Ag", t.Body).Height;
        int btnH = WinForms.TextRenderer.MeasureText("Ag", t.ButtonFont).Height + 18;

        var title = new WinForms.Label
        {
            Dock = WinForms.DockStyle.Top,
            Text = "Can your technician hear you?",
            Font = t.H3,
            ForeColor = t.Ink,
            BackColor = Color.Transparent,
            Height = h3 + 10,
            UseMnemonic = false,
        };
        _text = new WinForms.Label
        {
            Dock = WinForms.DockStyle.Top,
            Font = t.Body,
            ForeColor = t.Ink,
            BackColor = Color.Transparent,
            Height = body * 3 + 10,
            UseMnemonic = false,
        };

        var buttons = new WinForms.FlowLayoutPanel
        {
            Dock = WinForms.DockStyle.Bottom,
            FlowDirection = WinForms.FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Height = btnH + 12,
            Padding = new WinForms.Padding(0, 10, 0, 0),
        };
        var yes = new RoundButton(t, BtnStyle.Accent) { Text = "Use my microphone", Margin = new WinForms.Padding(0) };
        var no = new RoundButton(t, BtnStyle.Ghost) { Text = "Not now", Margin = new WinForms.Padding(10, 0, 0, 0) };
        foreach (var b in new[] { yes, no })
        {
            // Each button is its measured text width plus 40 px, and both share one height.
            b.Size = new Size(WinForms.TextRenderer.MeasureText(b.Text, t.ButtonFont).Width + 40, btnH);
        }
        yes.Click += (_, _) => Answer(true);
        no.Click += (_, _) => Answer(false);
        buttons.Controls.Add(yes);
        buttons.Controls.Add(no);

        // Top-docked controls stack from the last added to the first, so adding _text before title
        // puts the title above the message.
        card.Controls.Add(_text);
        card.Controls.Add(title);
        card.Controls.Add(buttons);

        // The content is 440 px wide plus both paddings; the height adds the three parts, both
        // paddings and 6 px to spare.
        ClientSize = new Size(
            440 + canvas.Padding.Horizontal + card.Padding.Horizontal,
            canvas.Padding.Vertical + card.Padding.Vertical + title.Height + _text.Height + buttons.Height + 6);
    }

    public void Ask(string who)
    {
        _text.Text = $"{who} is talking to you through this computer's speakers. "
            + "Would you like them to hear you too? Your microphone stays off unless you say yes.";
        // Re-arms the guard so this new question can be answered.
        _answered = false;

        // When already showing, only the text changes; the window is not pulled forward again.
        if (Visible)
        {
            return;
        }
        Show();
        // Switching TopMost off and on pushes the window back to the top before activating it; any
        // failure here is ignored.
        try { TopMost = false; TopMost = true; Activate(); } catch { /* best effort */ }
    }

    /// <summary>The technician has stopped talking, or the line dropped. The question goes too.</summary>
    public void Withdraw()
    {
        _answered = true;
        if (Visible)
        {
            Hide();
        }
    }

    private void Answer(bool allow)
    {
        if (_answered)
        {
            return;
        }
        // Set before Hide and the event so a second click or close during the handler is not
        // reported twice.
        _answered = true;
        Hide();
        Answered?.Invoke(allow);
    }

    protected override void OnFormClosing(WinForms.FormClosingEventArgs e)
    {
        // Closes from other causes, such as the application or Windows shutting down, go to the
        // base so the form can really close.
        if (e.CloseReason == WinForms.CloseReason.UserClosing)
        {
            e.Cancel = true; // "Not now", not gone: ask again next time
            Answer(false);
            return;
        }
        base.OnFormClosing(e);
    }
}
