using RemoteSupport.Shared;
using RemoteSupport.UI;

namespace RemoteSupport.Client;

/// The unattended password technicians must type to connect with nobody here: set, change or remove it.
public sealed class UnattendedPasswordDialog : Form
{
    public enum Outcome { Set, Remove }

    public Outcome Choice { get; private set; } = Outcome.Set;
    public string Password => _pw.Box.Text;

    private readonly InputBox _pw, _again;
    private readonly Label _problem;

    /// What is wrong with the password typed twice, "" when it will do.
    public static string Problem(string pw, string again) =>
        (pw ?? "").Length < 8 ? "The password needs at least 8 characters."
        : pw != again ? "The two passwords are not the same."
        : "";

    public UnattendedPasswordDialog(Theme t, Branding brand, bool hasPassword, bool unattendedOn)
    {
        Text = "Unattended password";
        ClientSize = new Size(460, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        Font = t.Body;
        BackColor = t.Mist;
        Shown += (_, _) => { NativeDark.Apply(this, t); _pw.Box.Focus(); };

        var bg = new CanvasPanel(t) { Dock = DockStyle.Fill, Padding = new Padding(18) };
        var card = new Card(t, 18) { Dock = DockStyle.Fill };
        bg.Controls.Add(card);
        Controls.Add(bg);
        int btnH = TextRenderer.MeasureText("Ag", t.ButtonFont).Height + 20;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = btnH + 10, BackColor = Color.Transparent,
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        RoundButton Button(string text, BtnStyle style) => new(t, style) { Text = text,
            Size = new Size(TextRenderer.MeasureText(text, t.ButtonFont).Width + 40, btnH), Margin = new Padding(8, 0, 0, 0) };
        var save = Button("Save", BtnStyle.Accent);
        var cancel = Button("Cancel", BtnStyle.Ghost);
        cancel.DialogResult = DialogResult.Cancel;
        buttons.Controls.AddRange(new Control[] { save, cancel });
        if (hasPassword)
        {
            var remove = Button("Remove password", BtnStyle.Danger);
            remove.Click += (_, _) => { Choice = Outcome.Remove; DialogResult = DialogResult.OK; };
            buttons.Controls.Add(remove);
        }
        Label Caption(string text) => new() { Text = text, Dock = DockStyle.Top, Height = 28, Font = t.BodyBold, ForeColor = t.Ink,
            BackColor = Color.Transparent, TextAlign = ContentAlignment.BottomLeft, UseMnemonic = false };
        var intro = new Label { Dock = DockStyle.Top, Height = 70, Font = t.Small, ForeColor = t.Muted, BackColor = Color.Transparent, UseMnemonic = false,
            Text = (hasPassword ? "A password is set. " : "")
                + "Technicians at " + brand.CompanyName + " type this password to connect when nobody is here."
                + (unattendedOn ? "" : " Unattended access is off at the moment; the password is kept for when it is on.") };
        _pw = new InputBox(t, password: true) { Dock = DockStyle.Top };
        _again = new InputBox(t, password: true) { Dock = DockStyle.Top };
        _pw.NextField(_again.Box);
        _problem = new Label { Dock = DockStyle.Top, Height = 40, Font = t.Small, ForeColor = t.BadText, BackColor = Color.Transparent, UseMnemonic = false };
        save.Click += (_, _) =>
        {
            _problem.Text = Problem(_pw.Box.Text, _again.Box.Text);
            if (_problem.Text.Length == 0) { Choice = Outcome.Set; DialogResult = DialogResult.OK; }
        };
        card.Controls.Add(buttons);
        foreach (var c in new Control[] { intro, Caption("New password (8+ characters)"), _pw, Caption("Type it again"), _again, _problem }.Reverse())
            card.Controls.Add(c);
        AcceptButton = save;
        CancelButton = cancel;
    }
}
