/*
 * The agent window's small UI kit: colours, labels, buttons of a ButtonKind, vertical stacks and
 * cards (SupportLayout builds its page from them), the details dialog, and AgentView, the agent
 * window's content on a SupportLayout.
 */
namespace RemoteSupport.Agent;

internal static class Brand
{
    internal static readonly Color Ivory = Color.FromArgb(250, 248, 242);
    internal static readonly Color Ink = Color.FromArgb(30, 36, 34);
    internal static readonly Color Teal = Color.FromArgb(38, 82, 72);
}

internal static class DesktopUi
{
    internal static readonly Color Muted = Color.FromArgb(100, 108, 104);
    internal static readonly Color Green = Color.FromArgb(30, 128, 84);

    internal static void Window(Form form, string title, int width, int height)
    {
        form.Text = title;
        form.Font = new Font("Segoe UI", 9f);
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.ClientSize = new Size(width, height);
        form.StartPosition = FormStartPosition.CenterScreen;
        form.FormBorderStyle = FormBorderStyle.Sizable;
        form.MaximizeBox = false;
        form.BackColor = Brand.Ivory;
        form.ForeColor = Brand.Ink;
    }

    internal static Label Label(string text, float size, bool bold = false) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        BackColor = Color.Transparent,
        Margin = Padding.Empty,
    };

    internal static Control Header(string text)
    {
        var header = Label(text, 9, true);
        header.ForeColor = Brand.Teal;
        return header;
    }

    internal static UiButton Button(string text, ButtonKind kind) => new(kind) { Text = text };

    internal static void Details(Form? owner, string title, string text)
    {
        using var dialog = new Form();
        Window(dialog, title, 520, 420);
        dialog.ShowInTaskbar = false;
        dialog.MinimizeBox = false;
        var close = Button("Close", ButtonKind.Primary);
        close.DialogResult = DialogResult.OK;
        close.Dock = DockStyle.Bottom;
        var body = new TextBox
        {
            Text = text, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Brand.Ivory,
        };
        dialog.Controls.Add(body);
        dialog.Controls.Add(close);
        dialog.AcceptButton = dialog.CancelButton = close;
        dialog.StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        dialog.ShowDialog(owner);
    }
}

internal class UiButton : Button, IButtonControl
{
    internal UiButton(ButtonKind kind = ButtonKind.Secondary)
    {
        Kind = kind;
        UseMnemonic = false;
        FlatStyle = FlatStyle.Flat;
        AutoSize = true;
        Padding = new Padding(12, 5, 12, 5);
        Margin = new Padding(0, 0, 8, 0);
        Font = new Font("Segoe UI", 9.5f, kind == ButtonKind.Quiet ? FontStyle.Regular : FontStyle.Bold);
        (BackColor, ForeColor) = kind switch
        {
            ButtonKind.Primary => (Brand.Teal, Color.White),
            ButtonKind.Danger => (Color.Firebrick, Color.White),
            ButtonKind.Quiet => (Color.Transparent, Brand.Teal),
            _ => (Color.White, Brand.Ink),
        };
        FlatAppearance.BorderSize = kind is ButtonKind.Secondary ? 1 : 0;
        FlatAppearance.BorderColor = Color.FromArgb(200, 204, 200);
    }

    internal ButtonKind Kind { get; }
}

/// Controls one under another, each as wide as the stack; labels wrap to its width.
internal class UiStack : TableLayoutPanel
{
    internal UiStack()
    {
        ColumnCount = 1;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Dock = DockStyle.Top;
        BackColor = Color.Transparent;
    }

    internal void Add(Control c, int spacingAfter = 0)
    {
        c.Margin = new Padding(0, 0, 0, spacingAfter);
        c.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(c, 0, RowCount++);
        Wrap(c);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        foreach (Control c in Controls) Wrap(c);
    }

    private void Wrap(Control c)
    {
        if (c is Label label && label.AutoSize) label.MaximumSize = new Size(Math.Max(1, ClientSize.Width - Padding.Horizontal), 0);
    }
}

internal sealed class UiCard : UiStack
{
    internal UiCard()
    {
        Padding = new Padding(18);
        BackColor = Color.White;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Color.FromArgb(222, 220, 212));
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

/// The agent window's content: pairing fields (attended), consent card, status and session buttons.
internal sealed class AgentView : UserControl
{
    private readonly bool _unattended;
    private readonly SupportLayout _layout;
    private readonly Label _title = DesktopUi.Label("", 16, true);
    private readonly Label _description = DesktopUi.Label("", 10);
    private readonly Label _hotKey = DesktopUi.Label("Stop sharing at any time: Ctrl + Shift + F12", 9);
    private readonly UiStack _pairing = new();

    internal readonly TextBox Server = new() { Font = new Font("Segoe UI", 10f) };
    internal readonly TextBox Code = new() { Font = new Font("Segoe UI", 12f) };
    internal readonly Label Status = DesktopUi.Label("Your screen is not being shared.", 9.5f);
    internal readonly Label Request = DesktopUi.Label("", 10);
    internal readonly Label ServiceStatus = DesktopUi.Label("", 9);
    internal readonly Label Person = DesktopUi.Label("", 12, true);
    internal readonly UiButton Connect = DesktopUi.Button("Connect", ButtonKind.Primary);
    internal readonly UiButton Allow = DesktopUi.Button("Allow", ButtonKind.Primary);
    internal readonly UiButton Decline = DesktopUi.Button("Decline", ButtonKind.Secondary);
    internal readonly UiButton Stop = DesktopUi.Button("End session", ButtonKind.Danger);
    internal readonly UiButton Pause = DesktopUi.Button("Pause access", ButtonKind.Secondary);
    internal readonly UiButton Chat = DesktopUi.Button("Chat with technician", ButtonKind.Secondary);
    internal readonly UiButton Details = DesktopUi.Button("Privacy & details", ButtonKind.Quiet);
    internal readonly UiCard Consent = new();

    internal AgentView(bool unattended, bool privileged, bool administrator)
    {
        _unattended = unattended;
        Dock = DockStyle.Fill;
        _layout = new SupportLayout(this, unattended);
        var main = _layout.Main;
        main.Add(_title, 6);
        _description.ForeColor = DesktopUi.Muted;
        main.Add(_description, 18);
        if (!unattended)
        {
            _pairing.Add(DesktopUi.Label("Server address", 9, true), 4);
            _pairing.Add(Server, 10);
            _pairing.Add(DesktopUi.Label("Pairing code from your technician", 9, true), 4);
            _pairing.Add(Code, 10);
            _pairing.Add(Connect, 16);
            main.Add(_pairing);
        }
        Consent.Add(DesktopUi.Label("TECHNICIAN", 9, true), 6);
        Consent.Add(Person, 10);
        Consent.Add(Request, 14);
        Consent.Add(Row(Allow, Decline));
        Consent.Visible = false;
        main.Add(Consent, 16);
        main.Add(Status, 12);
        Stop.Enabled = false;
        Pause.Enabled = false;
        Pause.Visible = unattended;
        Chat.Enabled = Chat.Visible = false;
        main.Add(Row(Stop, Pause, Chat, Details), 12);
        _hotKey.ForeColor = DesktopUi.Muted;
        main.Add(_hotKey, 8);
        if (administrator || privileged)
        {
            var note = DesktopUi.Label(privileged ? "Elevated session: support includes Windows security prompts." : "Administrator session: control includes administrator applications.", 9);
            note.ForeColor = DesktopUi.Muted;
            main.Add(note, 8);
        }
        ServiceStatus.ForeColor = DesktopUi.Muted;
        ServiceStatus.Visible = unattended;
        main.Add(ServiceStatus);
    }

    private static Control Row(params Control[] buttons)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, BackColor = Color.Transparent, Margin = Padding.Empty };
        row.Controls.AddRange(buttons);
        return row;
    }

    internal void Apply(AgentPresentation p, bool hotKeyRegistered)
    {
        _title.Text = p.Title;
        _description.Text = p.Description;
        _layout.State.Text = p.Badge;
        _layout.StateDescription.Text = p.Description;
        _pairing.Visible = !_unattended && p.Phase is AgentPhase.Idle or AgentPhase.Code or AgentPhase.Connecting;
        _hotKey.Visible = hotKeyRegistered && p.Phase is AgentPhase.Sharing or AgentPhase.Reconnecting;
    }
}
