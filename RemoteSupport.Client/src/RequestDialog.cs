using System.Drawing;
using RemoteSupport.Shared;
using RemoteSupport.UI;
namespace RemoteSupport.Client;

/// "Request Support": the user's name and, optionally, an email address; a short subject
/// saying what is wrong and optional details; and, when a screenshot was taken before the
/// dialog opened, a small preview of it with a checkbox to leave it out and a button to
/// take a new one. Drawn as a rounded card on a canvas, with the buttons bottom-right.
public sealed class RequestDialog : Form
{
    public const int SubjectMax = 80;

    readonly InputBox _name, _email, _subject, _details;
    readonly RoundCheck? _withShot;
    readonly System.Windows.Forms.Label _hint;
    readonly Theme _t;
    ScreenSnap? _shot;
    readonly ScreenSnap? _given;
    readonly PictureBox? _pic;
    readonly System.Windows.Forms.Label? _note;
    readonly RoundButton? _retake;
    readonly System.Action? _placeShot;
    readonly Font _noteBold;
    const string NoteTaken = "Taken just now — this is what will be sent.";
    const string NoteDesktop = "Only your desktop is showing. Open what you need help with, then take a new picture.";
    const string NoteNone = "No picture will be sent.";

    public string ContactName => _name.Value.Trim();
    /// The email address the user typed, cleaned — empty when they gave none; one that
    /// does not look like an address is refused before the dialog closes.
    public string ContactEmail => GivenPerson.CleanEmail(_email.Value);
    public string Subject => _subject.Value.Trim();
    public string Details => _details.Value.Trim();
    public bool IncludeScreenshot => _withShot?.Checked == true && _shot != null;
    /// The picture to send — null when there is none to send.
    public byte[]? Screenshot => IncludeScreenshot ? _shot!.Jpeg : null;

    public RequestDialog(string defaultName, Theme t, Branding brand, ScreenSnap? shot = null, string defaultEmail = "")
    {
        _t = t;
        _shot = _given = shot;
        _noteBold = new(t.Small, FontStyle.Bold);
        Text = "Request Support";
        ClientSize = new Size(520, 540);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        Font = t.Body;
        BackColor = t.Mist;
        // The window's own chrome follows the theme; done on Shown, once the window exists.
        Shown += (_, _) => NativeDark.Apply(this, t);

        // Outer canvas panel with a rounded card inside it.
        var bg = new CanvasPanel(t) { Dock = DockStyle.Fill, Padding = new Padding(18) };
        Controls.Add(bg);
        var card = new Card(t, 22) { Dock = DockStyle.Fill };
        bg.Controls.Add(card);
        int labelH = TextRenderer.MeasureText("Ag", t.BodyBold).Height + 10;
        int boxH = TextRenderer.MeasureText("Ag", t.Small, new Size(1000, int.MaxValue), TextFormatFlags.NoPadding).Height + 6;
        int btnH = TextRenderer.MeasureText("Ag", t.ButtonFont).Height + 20;

        // -- Buttons, bottom-right --
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = btnH + 14,
            BackColor = Color.Transparent, FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            Padding = new Padding(0, 10, 0, 0) };
        var ok = new RoundButton(t, BtnStyle.Accent) { Text = "Request Now",
            Size = new Size(TextRenderer.MeasureText("Request Now", t.ButtonFont).Width + 48, btnH), Margin = new Padding(0) };
        var cancel = new RoundButton(t, BtnStyle.Ghost) { Text = "Cancel",
            Size = new Size(TextRenderer.MeasureText("Cancel", t.ButtonFont).Width + 48, btnH), DialogResult = DialogResult.Cancel,
            Margin = new Padding(10, 0, 0, 0) };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);

        System.Windows.Forms.Label Prompt(string text) => new() { Text = text, Dock = DockStyle.Top, Height = labelH, Font = t.BodyBold,
            ForeColor = t.Ink, BackColor = Color.Transparent, TextAlign = ContentAlignment.BottomLeft,
            Padding = new Padding(0, 0, 0, 4), UseMnemonic = false };

        // -- The user's name --
        _name = new InputBox(t) { Dock = DockStyle.Top };
        _name.Height = _name.Box.PreferredHeight + 16;
        _name.Value = defaultName;

        // -- The email address, optional --
        _email = new InputBox(t) { Dock = DockStyle.Top };
        _email.Height = _email.Box.PreferredHeight + 16;
        _email.Box.MaxLength = 200;
        _email.Value = defaultEmail;
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + labelH + _email.Height);

        // -- Single-line subject ("What is wrong?"), not multiline --
        _subject = new InputBox(t) { Dock = DockStyle.Top };
        _subject.Height = _subject.Box.PreferredHeight + 16;
        _subject.Box.MaxLength = SubjectMax;

        // -- Details: a few lines, optional — fills the rest --
        _details = new InputBox(t, multiline: true, height: TextRenderer.MeasureText("Ag", t.Body).Height * 4 + 14) { Dock = DockStyle.Fill };

        // -- Hint line (validation), shown just above the buttons --
        _hint = new System.Windows.Forms.Label { Text = "", Dock = DockStyle.Bottom, Height = boxH, Font = t.Small,
            ForeColor = t.BadText, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };

        // The picture, below its checkbox, with the note and the retake button beside it.
        Panel? shotRow = null;
        if (shot != null)
        {
            var img = shot.Preview;
            int pw = 176, ph = Math.Max(60, pw * img.Height / Math.Max(1, img.Width));
            _withShot = new RoundCheck(t) { Text = "Include a picture of my screen", Checked = true };
            int checkH = _withShot.PreferredSize.Height;
            _pic = new PictureBox { Size = new Size(pw, ph), Image = img, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent, BorderStyle = BorderStyle.FixedSingle };
            _note = new System.Windows.Forms.Label { Text = NoteTaken, AutoSize = false,
                Font = t.Small, ForeColor = t.Muted, BackColor = Color.Transparent, UseMnemonic = false };
            _retake = new RoundButton(t, BtnStyle.Ghost) { Text = "Take a new picture",
                Size = new Size(TextRenderer.MeasureText("Take a new picture", t.ButtonFont).Width + 32, btnH) };
            int besideW = Math.Max(60, ClientSize.Width - 2 * bg.Padding.Left - 2 * card.Padding.Left - (pw + 2) - 12);
            // The tallest of the three notes sets the height beside the picture, so changing
            // the note never changes the size of the dialog.
            int tallestNoteH = new[] {
                (NoteTaken, t.Small), (NoteDesktop, _noteBold), (NoteNone, t.Small) }
                .Max(n => TextRenderer.MeasureText(n.Item1, n.Item2, new Size(besideW, int.MaxValue), TextFormatFlags.WordBreak).Height + 4);
            int bodyH = Math.Max(ph, tallestNoteH + 8 + btnH);
            shotRow = new Panel { Dock = DockStyle.Bottom, Height = 6 + checkH + 6 + bodyH + 6, BackColor = Color.Transparent };
            void Place()
            {
                _withShot.Location = new Point(0, 6);
                _pic.Location = new Point(2, 6 + checkH + 6);
                int noteX = _withShot.Checked ? _pic.Right + 12 : 0;
                int beside = Math.Max(10, shotRow.ClientSize.Width - noteX);
                int noteH = TextRenderer.MeasureText(_note.Text, _note.Font, new(beside, int.MaxValue), TextFormatFlags.WordBreak).Height + 4;
                int alongH = noteH + (_withShot.Checked ? 8 + btnH : 0);
                int top = _pic.Top + Math.Max(0, (bodyH - alongH) / 2);
                _note.SetBounds(noteX, top, beside, noteH);
                _retake.Width = Math.Min(TextRenderer.MeasureText(_retake.Text, t.ButtonFont).Width + 32, beside);
                _retake.Location = new Point(noteX, _note.Bottom + 8);
            }
            shotRow.Resize += (_, _) => Place();

            shotRow.Controls.Add(_withShot);
            shotRow.Controls.Add(_pic);
            shotRow.Controls.Add(_note);
            shotRow.Controls.Add(_retake);
            _withShot.CheckedChanged += (_, _) => ShowShotState();
            _retake.Click += (_, _) => Retake();
            _placeShot = Place;
            ShowShotState();
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + shotRow.Height);
        }

        // -- Order matters for docking: items added last claim space first.
        // Body area stacks top to bottom, then the hint line above the buttons. --
        card.Controls.Add(_details);
        card.Controls.Add(Prompt("Tell us more (optional)"));
        card.Controls.Add(_subject);
        card.Controls.Add(Prompt("What do you need help with? A few words"));
        card.Controls.Add(_email);
        card.Controls.Add(Prompt("Your email (optional)"));
        card.Controls.Add(_name);
        card.Controls.Add(Prompt("Your name"));
        card.Controls.Add(new System.Windows.Forms.Label { Text = "Request support", Dock = DockStyle.Top,
            Height = TextRenderer.MeasureText("Ag", t.H2).Height + 12, Font = t.H2, ForeColor = t.Ink, BackColor = Color.Transparent });
        if (shotRow != null) card.Controls.Add(shotRow);
        card.Controls.Add(_hint);
        card.Controls.Add(buttons);

        ok.Click += (_, _) => Submit();
        AcceptButton = ok;
        CancelButton = cancel;
        _subject.Box.TextChanged += (_, _) => { if (_hint.Text.Length > 0 && Describes(Subject)) _hint.Text = ""; };
        // Tab order — the name first, then the email, the subject, then the details.
        _name.NextField(_email.Box);
        _email.NextField(_subject.Box);
        _subject.NextField(_details.Box);
        // Starts in the name box with its text selected.
        Shown += (_, _) => { try { _name.Box.Focus(); _name.Box.SelectAll(); } catch { } };
    }

    static bool Describes(string s) => s.Trim().Length >= 3;
    void ShowShotState()
    {
        if (_withShot == null || _pic == null || _note == null || _retake == null) return;
        bool on = _withShot.Checked;
        // A picture showing nothing but the desktop gets a warning note.
        bool empty = on && _shot?.OnlyDesktop == true;
        _pic.Visible = on;
        _retake.Visible = on;
        _note.Text = !on ? NoteNone : empty ? NoteDesktop : NoteTaken;
        _note.ForeColor = empty ? _t.WarnText : _t.Muted;
        _note.Font = empty ? _noteBold : _t.Small;
        _placeShot?.Invoke();
    }

    void Retake()
    {
        var shown = new[] { this, Owner }.Where(f => f is { Visible: true })
            .Select(f => (form: f!, opacity: f!.Opacity)).ToList();
        try
        {
            foreach (var (form, _) in shown) { form.Opacity = 0; form.Update(); }
            // The picture is taken once the user confirms, with these windows out of sight.
            using (var pick = new PictureBar(_t, Screen.FromControl(this)))
            {
                if (pick.ShowDialog(this) != DialogResult.OK) return;
            }
            var taken = ScreenSnap.Take(shown.Select(m => m.form).ToArray());
            if (taken == null) return;
            var old = _shot;
            _shot = taken;
            if (_pic != null) _pic.Image = taken.Preview;
            // The picture given at the start belongs to the caller; one taken here is this
            // dialog's to dispose of.
            if (old != null && old != _given) old.Dispose();
            // A new picture, taken on purpose, is meant to be sent.
            if (_withShot != null) _withShot.Checked = true;
            ShowShotState();
        }
        finally
        {
            foreach (var (form, o) in shown) { try { form.Opacity = o; } catch { } }
            try { Activate(); } catch { }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _shot != null && _shot != _given) _shot.Dispose();
        if (disposing) _noteBold.Dispose();
        base.Dispose(disposing);
    }

    void Submit()
    {
        if (!Describes(Subject)) { _hint.Text = "Please say in a few words what is wrong."; try { _subject.Box.Focus(); } catch { } return; }
        if (_email.Value.Trim().Length > 0 && !GivenPerson.LooksLikeEmail(_email.Value))
        { _hint.Text = "That email address does not look right."; try { _email.Box.Focus(); } catch { } return; }
        DialogResult = DialogResult.OK;
    }
}
