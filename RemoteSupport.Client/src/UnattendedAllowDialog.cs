using RemoteSupport.Shared;
using RemoteSupport.UI;

namespace RemoteSupport.Client;

/// Asked each time unattended access is switched on: for how long technicians may connect with
/// nobody here. Minutes is that period after OK; 0 means until it is switched off.
public sealed class UnattendedAllowDialog : Form
{
    private readonly ThemedCombo _period;
    private static readonly (string Text, Func<int> Minutes)[] Periods =
    [
        ("For the next hour", () => 60),
        ("For the rest of today", () => Math.Max(1, (int)(DateTime.Today.AddDays(1) - DateTime.Now).TotalMinutes)),
        ("For the next 24 hours", () => 24 * 60),
        ("For a week", () => 7 * 24 * 60),
        ("Until I switch it off", () => 0),
    ];

    public int Minutes => Periods[Math.Max(0, _period.SelectedIndex)].Minutes();

    public UnattendedAllowDialog(Theme t, Branding brand)
    {
        Text = "Allow unattended access";
        ClientSize = new Size(460, 250);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        Font = t.Body;
        BackColor = t.Mist;
        Shown += (_, _) => NativeDark.Apply(this, t);

        var bg = new CanvasPanel(t) { Dock = DockStyle.Fill, Padding = new Padding(18) };
        var card = new Card(t, 18) { Dock = DockStyle.Fill };
        bg.Controls.Add(card);
        Controls.Add(bg);
        int btnH = TextRenderer.MeasureText("Ag", t.ButtonFont).Height + 20;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = btnH + 10, BackColor = Color.Transparent,
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var ok = new RoundButton(t, BtnStyle.Accent) { Text = "Allow", DialogResult = DialogResult.OK,
            Size = new Size(TextRenderer.MeasureText("Allow", t.ButtonFont).Width + 48, btnH), Margin = new Padding(0) };
        var cancel = new RoundButton(t, BtnStyle.Ghost) { Text = "Cancel", DialogResult = DialogResult.Cancel,
            Size = new Size(TextRenderer.MeasureText("Cancel", t.ButtonFont).Width + 48, btnH), Margin = new Padding(10, 0, 0, 0) };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        _period = new ThemedCombo(t) { Dock = DockStyle.Top };
        foreach (var p in Periods) _period.Items.Add(p.Text);
        _period.SelectedIndex = 0;
        var text = new Label { Dock = DockStyle.Top, Height = 84, Font = t.Body, ForeColor = t.Ink, BackColor = Color.Transparent, UseMnemonic = false,
            Text = "Technicians at " + brand.CompanyName + " will be able to connect to this computer when nobody is here, without asking. For how long?" };
        card.Controls.Add(buttons);
        card.Controls.Add(_period);
        card.Controls.Add(text);
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
