/*
 * Runs a two-panel dialog that first asks who a one-time code is for, then shows the code that
 * comes back, with a live countdown and buttons that send a prepared message. Pressing Make a code
 * checks the hint and raises MakeCode. The subscriber answers by calling ShowCode, and CodeGone,
 * or the one-second timer through DrawUntil, later marks the code unusable. Both panels share one
 * card and only one is visible at a time. The window is sized once, in the constructor, to fit the
 * taller panel, and StopCode lets the subscriber withdraw a live code.
 */
using System.Drawing;
using RemoteSupport.Shared;
using RemoteSupport.UI;
using WinForms = System.Windows.Forms;

namespace RemoteSupport.Client;

/// <summary>
/// The raise-a-hand code, made from the setup window. The question is asked first, and a hint
/// typed inside a menu the user has not agreed to is a hint somebody else reads, so nothing is
/// asked of the helper until the user presses Make a code.
/// </summary>
public sealed class OutsiderCodeDialog : WinForms.Form
{
    private readonly Theme _t;
    private readonly Branding _brand;
    /// <summary>
    /// Both panels fill the same card, so switching their Visible flags swaps the question for the
    /// result without moving the window.
    /// </summary>
    private readonly WinForms.Panel _ask;
    private readonly WinForms.Panel _show;
    private readonly InputBox _for;
    private readonly WinForms.Label _askHint;
    private readonly WinForms.Label _code;
    private readonly WinForms.Label _codeFor;
    private readonly WinForms.Label _codeUntil;
    private readonly WinForms.Label _sent;
    private readonly RoundButton _make;
    private readonly RoundButton _copy;
    private readonly RoundButton _whatsApp;
    private readonly RoundButton _email;
    /// <summary>
    /// Refreshes the remaining-time line each second; it is started only by ShowCode and stopped by
    /// CodeGone or by closing.
    /// </summary>
    private readonly WinForms.Timer _tick = new() { Interval = 1000 };
    /// <summary>
    /// Expiry of the last code in UTC; null until a code arrives, which keeps DrawUntil from doing
    /// anything before then.
    /// </summary>
    private DateTime? _until;
    /// <summary>
    /// The text that Copy, WhatsApp and Email all send; ShowCode rebuilds it for each new code.
    /// </summary>
    private string _message = "";
    /// <summary>Who the helper asked, or "" when nobody is in this window to ask about.</summary>
    private readonly string _asker;

    public event Action<string>? MakeCode;     // the hint the client will show
    public event Action? StopCode;              // take the live code back

    public OutsiderCodeDialog(Theme t, Branding brand, string asker = "")
    {
        _t = t;
        _brand = brand;
        // Trimmed once here, so an asker of only spaces is passed on as "" when the message is
        // built.
        _asker = asker.Trim();
        Text = "Let someone else connect";
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        StartPosition = WinForms.FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        Font = t.Body;
        BackColor = t.Mist;
        Shown += (_, _) => NativeDark.Apply(this, t);

        var canvas = new CanvasPanel(t) { Dock = WinForms.DockStyle.Fill, Padding = new WinForms.Padding(18) };
        Controls.Add(canvas);
        var card = new Card(t, 22) { Dock = WinForms.DockStyle.Fill };
        canvas.Controls.Add(card);

        // Button height follows the font: the height of "Ag" plus 18 px of room.
        int btnH = WinForms.TextRenderer.MeasureText("Ag", t.ButtonFont).Height + 18;
        // Width is the text width plus 36 px, but never below least; text measuring 80 px with a
        // least of 130 gives 130.
        Size Btn(string text, int least) => new(
            Math.Max(least, WinForms.TextRenderer.MeasureText(text, t.ButtonFont).Width + 36), btnH);
        // Takes the wider of the two button rows, counting their 10 px gaps, so neither row is
        // clipped.
        int row = Math.Max(Btn("Stop this code", 140).Width + 10 + Btn("Make a new code", 150).Width + 10 + Btn("Close", 100).Width,
                           Btn("Copy the message", 150).Width + 10 + Btn("WhatsApp", 110).Width + 10 + Btn("Email", 100).Width);
        // Width is at least 520; inner is what is left for text inside both paddings, e.g. 520
        // minus 36 for the canvas and 44 for the card gives 440.
        int width = Math.Max(520, row + canvas.Padding.Horizontal + card.Padding.Horizontal + 8);
        int inner = width - canvas.Padding.Horizontal - card.Padding.Horizontal;
        // Height the text needs when word-wrapped to inner, plus 6 px, so each paragraph label
        // gets a fixed height that fits its lines.
        int Wrap(string text, Font f) => WinForms.TextRenderer
            .MeasureText(text, f, new Size(inner, int.MaxValue), WinForms.TextFormatFlags.WordBreak).Height + 6;
        WinForms.Label Para(string s, Font f, Color c) => new()
        {
            Text = s,
            Dock = WinForms.DockStyle.Top,
            Font = f,
            ForeColor = c,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            Height = Wrap(s, f),
        };
        // RightToLeft flow puts the first control added at the right edge, which is why the main
        // button of each row is added first.
        WinForms.FlowLayoutPanel Row() => new()
        {
            Dock = WinForms.DockStyle.Bottom,
            Height = btnH + 12,
            BackColor = Color.Transparent,
            FlowDirection = WinForms.FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new WinForms.Padding(0, 10, 0, 0),
        };

        // The question. Must I? and Why do you want to know? are the two questions it must
        // answer before anybody is asked to type something.
        _ask = new WinForms.Panel { Dock = WinForms.DockStyle.Fill, BackColor = Color.Transparent };
        var lead = Para("Let someone else connect", t.H2, t.Ink);
        var warning = Para(
            "Only give a code to somebody YOU contacted — your accountant, a company you asked for help. "
                + "Nobody legitimate phones you out of the blue and asks for a code. If somebody did, close this window.",
            t.BodyBold, t.BadText);
        var detail = Para(
            "They can connect once, within ten minutes, and you will still be asked to Allow them. "
                + $"{brand.CompanyName} will be told and can watch and end it.",
            t.Small, t.Muted);

        var forLabel = new WinForms.Label
        {
            Text = "Who is it for?",
            Dock = WinForms.DockStyle.Top,
            Font = t.BodyBold,
            ForeColor = t.Ink,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            TextAlign = ContentAlignment.BottomLeft,
            Padding = new WinForms.Padding(0, 0, 0, 4),
            Height = WinForms.TextRenderer.MeasureText("Ag", t.BodyBold).Height + 14,
        };
        _for = new InputBox(t, false, false, 40) { Dock = WinForms.DockStyle.Top };
        _for.Box.PlaceholderText = "e.g. Smith & Co Accountants";
        _for.Box.MaxLength = 80;
        _for.Height = _for.Box.PreferredHeight + 16;
        // Tall enough for two lines of small text, so a longer refusal from the check still fits.
        _askHint = new WinForms.Label
        {
            Text = "",
            Dock = WinForms.DockStyle.Bottom,
            Font = t.Small,
            ForeColor = t.BadText,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false,
            Height = Wrap("Ag\nAg", t.Small),
        };
        var askRow = Row();
        _make = new RoundButton(t, BtnStyle.Accent)
        {
            Text = "Make a code",
            Size = Btn("Make a code", 130),
            Margin = new WinForms.Padding(0),
        };
        _make.Click += (_, _) => Ask();
        var askClose = new RoundButton(t, BtnStyle.Ghost)
        {
            Text = "Cancel",
            Size = Btn("Cancel", 100),
            Margin = new WinForms.Padding(0, 0, 10, 0),
        };
        askClose.Click += (_, _) => Close();
        askRow.Controls.Add(_make);
        askRow.Controls.Add(askClose);

        // The last control added is docked first, so the Top controls go in reverse: lead ends up
        // highest and _for lowest. _askHint, added last among the Bottom ones, sits below the
        // buttons.
        _ask.Controls.Add(_for);
        _ask.Controls.Add(forLabel);
        _ask.Controls.Add(detail);
        _ask.Controls.Add(warning);
        _ask.Controls.Add(lead);
        _ask.Controls.Add(askRow);
        _ask.Controls.Add(_askHint);

        // Sum of every child height in the question panel, compared with showH below to size the
        // window.
        int askH = lead.Height + warning.Height + detail.Height + forLabel.Height + _for.Height + _askHint.Height
            + askRow.Height;

        // The code, shown for long enough to write down or say, plus the message ready to send.
        _show = new WinForms.Panel { Dock = WinForms.DockStyle.Fill, BackColor = Color.Transparent, Visible = false };
        var headline = Para("Give them this code", t.H2, t.Ink);
        // Owned by this form and disposed when it is, through the Disposed handler below.
        var codeFont = new Font("Segoe UI", 30f, FontStyle.Bold);
        // Height is measured from a sample string in the same large font, so it is fixed before
        // any real code is set.
        _code = new WinForms.Label
        {
            Dock = WinForms.DockStyle.Top,
            Font = codeFont,
            ForeColor = t.Ink,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Height = WinForms.TextRenderer.MeasureText("000 000 000", codeFont).Height + 16,
        };
        _codeFor = Para("For", t.BodyBold, t.Ink);
        _codeFor.TextAlign = ContentAlignment.MiddleCenter;
        // DrawUntil replaces this text once a code arrives.
        _codeUntil = Para("Works once, until 00:00 — 10 minutes left", t.Small, t.Muted);
        _codeUntil.TextAlign = ContentAlignment.MiddleCenter;
        var how = Para("When they connect, you will be asked to Allow them, by name. If it is not who you gave "
                + $"the code to, press Deny — and tell {brand.CompanyName}.", t.Small, t.Muted);
        how.Padding = new WinForms.Padding(0, 14, 0, 0);
        // Adds the 14 px of top padding, which Wrap did not count, so the wrapped text is not cut
        // off.
        how.Height += 14;
        var codeRow = Row();
        var done = new RoundButton(t, BtnStyle.Accent) { Text = "Close", Size = Btn("Close", 100), Margin = new WinForms.Padding(0) };
        done.Click += (_, _) => Close();
        var again = new RoundButton(t, BtnStyle.Ghost) { Text = "Make a new code", Size = Btn("Make a new code", 150), Margin = new WinForms.Padding(0, 0, 10, 0) };
        // Returns to the question panel only; StopCode is not raised, so the earlier code is not
        // withdrawn here.
        again.Click += (_, _) =>
        {
            _show.Visible = false;
            _ask.Visible = true;
            _askHint.Text = "";
            _for.Box.Focus();
        };
        var stop = new RoundButton(t, BtnStyle.Danger) { Text = "Stop this code", Size = Btn("Stop this code", 140), Margin = new WinForms.Padding(0, 0, 10, 0) };
        // StopCode is raised before Close, so the subscriber can withdraw the code while this
        // window still exists.
        stop.Click += (_, _) => { StopCode?.Invoke(); Close(); };
        codeRow.Controls.Add(done);
        codeRow.Controls.Add(again);
        codeRow.Controls.Add(stop);

        var sendRow = Row();
        _email = new RoundButton(t, BtnStyle.Neutral) { Text = "Email", Size = Btn("Email", 100), Margin = new WinForms.Padding(0) };
        _whatsApp = new RoundButton(t, BtnStyle.Neutral) { Text = "WhatsApp", Size = Btn("WhatsApp", 110), Margin = new WinForms.Padding(0, 0, 10, 0) };
        _copy = new RoundButton(t, BtnStyle.Neutral) { Text = "Copy the message", Size = Btn("Copy the message", 150), Margin = new WinForms.Padding(0, 0, 10, 0) };
        _copy.Click += (_, _) => CopyMessage();
        // The URL is built from _message at click time, so it always carries the code shown last.
        _whatsApp.Click += (_, _) => Open(OutsideHelpMessage.WhatsAppUrl(_message), "WhatsApp");
        _email.Click += (_, _) => Open(OutsideHelpMessage.MailUrl(_message), "your email");
        sendRow.Controls.Add(_email);
        sendRow.Controls.Add(_whatsApp);
        sendRow.Controls.Add(_copy);

        _sent = Para("Or send it: the message has the code and how to connect.", t.Small, t.Muted);
        _sent.TextAlign = ContentAlignment.MiddleCenter;

        // Same reverse docking: how ends up lowest of the Top labels, and codeRow, added last,
        // sits below sendRow at the bottom.
        _show.Controls.Add(how);
        _show.Controls.Add(_sent);
        _show.Controls.Add(_codeUntil);
        _show.Controls.Add(_codeFor);
        _show.Controls.Add(_code);
        _show.Controls.Add(headline);
        _show.Controls.Add(sendRow);
        _show.Controls.Add(codeRow);

        int showH = headline.Height + _code.Height + _codeFor.Height + _codeUntil.Height + _sent.Height
            + how.Height + sendRow.Height + codeRow.Height + 12;

        card.Controls.Add(_ask);
        card.Controls.Add(_show);
        // Fitting the taller panel means the switch in ShowCode or the Make a new code button
        // never resizes the window.
        ClientSize = new Size(width, canvas.Padding.Vertical + card.Padding.Vertical + Math.Max(askH, showH) + 8);

        // Enter presses Make a code while the question shows; ShowCode clears this.
        AcceptButton = _make;
        // Any edit clears an old refusal, so the hint never describes text that has since changed.
        _for.Box.TextChanged += (_, _) => _askHint.Text = "";
        _tick.Tick += (_, _) => DrawUntil();
        // The timer is disposed when the form closes, so no tick reaches controls that are being
        // torn down.
        FormClosed += (_, _) => _tick.Dispose();
        Disposed += (_, _) => codeFont.Dispose();
        Shown += (_, _) =>
        {
            try { if (_ask.Visible) { _for.Box.Focus(); } } catch { /* best effort */ }
        };
    }

    private void Ask()
    {
        // A hint the server would refuse is caught here, in plain words, rather than the helper
        // finding out only after the whole family has been asked to sit and wait.
        string problem = OutsiderAccess.ForProblem(_for.Box.Text);
        // A non-empty result from ForProblem means the hint is refused: it is shown in red and
        // MakeCode is not raised.
        if (problem.Length > 0)
        {
            _askHint.ForeColor = _t.BadText;
            _askHint.Text = problem;
            _for.Box.Focus();
            return;
        }
        // Disabled so a second press cannot ask twice; ShowCode enables it again whatever the
        // outcome.
        _make.Enabled = false;
        _askHint.ForeColor = _t.Muted;
        _askHint.Text = "Making the code…";
        MakeCode?.Invoke(_for.Box.Text.Trim());
    }

    /// <summary>The code came back from the helper.</summary>
    public void ShowCode(OutsiderCodeMsg m)
    {
        _make.Enabled = true;
        // An empty code is treated like an error, so the result panel never shows a blank code.
        if (m.Error.Length > 0 || m.Code.Length == 0)
        {
            _show.Visible = false;
            _ask.Visible = true;
            _askHint.ForeColor = _t.BadText;
            _askHint.Text = m.Error.Length > 0 ? m.Error : "No code came back. Try again.";
            return;
        }

        // Only the displayed code is formatted; the raw m.Code goes into the message.
        _code.Text = OutsiderAccess.Format(m.Code);
        _codeFor.Text = "For " + m.For;
        _until = m.ExpiresUtc;
        _message = OutsideHelpMessage.Text(
            OutsideHelpMessage.WebBase(_brand.ServerUrl), m.Code, m.For, _asker, "");
        // Turned back on because CodeGone disables them for the code before.
        foreach (RoundButton b in new[] { _copy, _whatsApp, _email })
        {
            b.Enabled = true;
        }
        // Undoes the dimming from CodeGone and any status colour left by an earlier copy or open.
        _code.ForeColor = _t.Ink;
        _sent.ForeColor = _t.Muted;
        _sent.Text = "Or send it: the message has the code and how to connect.";
        // Drawn at once, so the countdown is right before the first tick, a second later.
        DrawUntil();
        _tick.Start();
        _ask.Visible = false;
        _show.Visible = true;
        // Cleared so Enter on the result panel cannot make another code by accident.
        AcceptButton = null;
    }

    /// <summary>The code is gone — used up, expired, or stopped — so this window must say so.</summary>
    public void CodeGone(string why)
    {
        // Nothing to mark when no code is on screen, e.g. while the question panel shows.
        if (!_show.Visible)
        {
            return;
        }
        // Stopping the timer keeps DrawUntil from writing over the reason given here.
        _tick.Stop();
        _code.ForeColor = _t.Muted;
        _codeUntil.Text = why;
        foreach (RoundButton b in new[] { _copy, _whatsApp, _email })
        {
            b.Enabled = false;
        }
    }

    private void CopyMessage()
    {
        // The status line, not a dialog: the code is already on screen, so the message only has
        // to say that what was put on the clipboard is what it should be.
        try
        {
            // Any exception from the clipboard falls to the catch, which tells the user to read
            // the code out instead.
            WinForms.Clipboard.SetText(_message);
            _sent.ForeColor = _t.Ink;
            _sent.Text = "Copied. Paste it into a message to them.";
        }
        catch
        {
            _sent.ForeColor = _t.BadText;
            _sent.Text = "It could not be copied. Read them the code instead.";
        }
    }

    private void Open(string url, string what)
    {
        try
        {
            // Shell execution passes the URL to whatever handler Windows has for it; any failure
            // to start lands in the catch.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            _sent.ForeColor = _t.Ink;
            _sent.Text = $"Opened {what} with the message in it. Choose who to send it to.";
        }
        catch
        {
            _sent.ForeColor = _t.BadText;
            _sent.Text = $"Could not open {what}. Use Copy the message instead.";
        }
    }

    private void DrawUntil()
    {
        // Before the first code there is no expiry, so nothing is drawn.
        if (_until is not { } until)
        {
            return;
        }
        var left = until - DateTime.UtcNow;
        // Once expiry passes, CodeGone stops the timer and greys the code, so this branch runs
        // only once.
        if (left <= TimeSpan.Zero)
        {
            CodeGone("This code has run out. Make a new one if they still need to connect.");
            return;
        }
        // Rounded up, so 4 min 10 s left reads 5 minutes and 30 s reads 1 minute, never 0 while
        // the code still works.
        var minutes = (int)Math.Ceiling(left.TotalMinutes);
        // The expiry is shown in local time; "minute" takes an s except when exactly one is left.
        _codeUntil.Text = $"Works once, until {until.ToLocalTime():HH:mm} — {minutes} minute{(minutes == 1 ? "" : "s")} left";
    }
}
