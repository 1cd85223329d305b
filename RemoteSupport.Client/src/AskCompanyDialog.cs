using RemoteSupport.Shared;
using RemoteSupport.UI;

namespace RemoteSupport.Client;

/// Asks for the IT company's code when a downloaded copy cannot tell whose it is.
public sealed class AskCompanyDialog : Form
{
    private readonly InputBox _code;

    private AskCompanyDialog(string prompt)
    {
        var t = Theme.FromBranding(Branding.Load(), AppSurface.Customer);
        Text = "Remote support";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 200);
        BackColor = t.Mist;
        Font = t.Body;
        var text = new Label { Text = prompt, Font = t.Body, ForeColor = t.Ink, Location = new Point(20, 18), Size = new Size(400, 60) };
        _code = new InputBox(t) { Location = new Point(20, 84), Width = 400 };
        var ok = new RoundButton(t, BtnStyle.Accent) { Text = "Continue", DialogResult = DialogResult.OK, Location = new Point(210, 142), Size = new Size(100, 36) };
        var cancel = new RoundButton(t, BtnStyle.Neutral) { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(320, 142), Size = new Size(100, 36) };
        Controls.AddRange(new Control[] { text, _code, ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
        Shown += (_, _) => { NativeDark.Apply(this, t); _code.Box.Focus(); };
    }

    /// What was typed, or null when the person cancelled.
    public static string? Ask(string prompt)
    {
        // The dialog installs the window thread's synchronisation context; the caller goes on to
        // wait for the branding fetch on this thread, which would then never resume.
        var before = SynchronizationContext.Current;
        try
        {
            using var d = new AskCompanyDialog(prompt);
            return d.ShowDialog() == DialogResult.OK ? d._code.Value : null;
        }
        finally { SynchronizationContext.SetSynchronizationContext(before); }
    }
}
