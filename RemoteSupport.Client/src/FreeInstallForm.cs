using System.Runtime.InteropServices;
using RemoteSupport.Shared;
using RemoteSupport.UI;

namespace RemoteSupport.Client;

/// <summary>"Get set up": adds THIS computer to the Basic customer's list, so it can be reached later
/// with nobody sitting in front of it. Safe to run any number of times.
/// Two requests, in this order: the server first checks that the machine may be added (the plan's device
/// cap is the whole point of Basic). Only then is the computer installed, set up, and its unattended
/// password set. States the outcome in words, never as a title bar.</summary>
public sealed class FreeInstallForm : Form
{
    private readonly Theme _t;
    private readonly Branding _brand;
    private readonly string _slug, _origin;
    private readonly InputBox _pw, _again;
    private readonly Label _status;
    private readonly RoundButton _go;
    private bool _busy, _done;
    private readonly bool _basic;
    // Set by the password step when the server asks for this computer to be confirmed as the same machine
    // in the console.
    private bool _awaitingConfirm;

    /// <summary>Installs the client. <code>-1</code> declined UAC, <code>0</code> installed; anything else
    /// means the install stopped before it finished. Set up by the constructor.</summary>
    public Func<Task<int>>? Installer { get; set; }

    /// <summary>Whether the plan allows this computer to be added, asked BEFORE anything is installed —
    /// installing and <i>then</i> finding out you are at the device limit is not acceptable. <code>null</code>
    /// means go ahead; anything else is the sentence to show.</summary>
    public Func<Task<string?>>? MayAdd { get; set; }

    /// <summary>Saves the new unattended password once the installed service has an identity. Returns
    /// the sentence to show on failure, empty otherwise — including "the service did not start":
    /// installing and FINDING that out later is the wrong answer; the whole point of this screen is that
    /// the computer is reachable afterwards.</summary>
    public Func<string, Task<string?>>? SetPassword { get; set; }

    /// <summary>Saves "no password typed, ask the local user", exactly as <see cref="SetPassword"/> does.
    /// Returns the sentence to show on failure, empty otherwise.</summary>
    public Func<Task<string?>>? SetAttendedOnly { get; set; }

    public FreeInstallForm(Branding brand, string slug, string origin, bool installed)
    {
        _brand = brand;
        _slug = slug;
        _origin = origin;
        _basic = brand.Basic;
        _t = Theme.FromBranding(brand, AppSurface.Customer);
        Text = brand.ProductName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        Font = _t.Body;
        BackColor = _t.Mist;
        // Use Shown, not the constructor: the Handle is not created there.
        Shown += (_, _) => NativeDark.Apply(this, _t);
        try { var icon = BrandIcon.Load(brand); if (icon != null) Icon = icon; } catch { }

        var canvas = new CanvasPanel(_t) { Dock = DockStyle.Fill, Padding = new Padding(18) };
        Controls.Add(canvas);
        var card = new Card(_t, 22) { Dock = DockStyle.Fill };
        canvas.Controls.Add(card);

        // Nothing is given a fixed height, because a translation is longer than its English ("Passwort",
        // "Passwort erneut eingeben"). Heights are measured at the real width, and the window is sized
        // from the measurements at the end, so adding a language cannot clip a label.
        int btnH = TextRenderer.MeasureText("Ag", _t.ButtonFont).Height + 18;
        int inner = 560 - canvas.Padding.Horizontal - card.Padding.Horizontal;

        Label Caption(string text) => new()
        {
            Text = text, Dock = DockStyle.Top, Font = _t.BodyBold, ForeColor = _t.Ink,
            BackColor = Color.Transparent, UseMnemonic = false, TextAlign = ContentAlignment.BottomLeft,
            Padding = new Padding(0, 0, 0, 4), Height = TextRenderer.MeasureText("Ag", _t.BodyBold).Height + 12
        };

        var heading = new Label
        {
            Text = installed ? (_basic ? "Change how this computer is reached" : "Change this computer's password") : "Add this computer",
            Dock = DockStyle.Top, Font = _t.H2, ForeColor = _t.Ink, BackColor = Color.Transparent,
            UseMnemonic = false
        };
        heading.Height = MeasurePara(heading.Text, _t.H2, inner) + 4;

        var intro = new Label
        {
            Text = (_basic
                    ? (installed ? "This computer is already added. " : "So you can reach this computer from your console. ")
                      + "Choose an unattended password to connect with nobody here — you type it once in the console, and it is remembered for you. Or leave both boxes blank: whoever is at this computer is then asked to allow each connection."
                    : (installed
                        ? "This computer is already added. Choose its new unattended password — whoever had the old one saved will be asked for the new one."
                        : "So you can reach this computer from your console, with nobody here. Choose its unattended password: you type it once in the console, and it is remembered for you."))
                   + "\n\nWhile you are connected, a notice saying \"Being controlled remotely\" shows on this screen. Windows will ask for administrator permission.",
            Dock = DockStyle.Top, Font = _t.Small, ForeColor = _t.Muted, BackColor = Color.Transparent,
            UseMnemonic = false
        };
        intro.Height = MeasurePara(intro.Text, _t.Small, inner) + 6;

        var pwLabel = Caption(_basic ? "Unattended password (8+ characters, or blank)" : "Unattended password (8+ characters)");
        _pw = new InputBox(_t, password: true) { Dock = DockStyle.Top };
        _pw.Height = _pw.Box.PreferredHeight + 16;

        var againLabel = Caption("Type it again");
        _again = new InputBox(_t, password: true) { Dock = DockStyle.Top };
        _again.Height = _again.Box.PreferredHeight + 16;

        _status = new Label
        {
            Text = "", Dock = DockStyle.Bottom, Font = _t.Small, ForeColor = _t.Ink,
            BackColor = Color.Transparent, UseMnemonic = false, TextAlign = ContentAlignment.TopLeft,
            Padding = new Padding(0, 8, 0, 0),
            Height = MeasurePara("a\nb\nc", _t.Small, inner) + 8
        };

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = btnH + 12, BackColor = Color.Transparent,
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 10, 0, 0)
        };
        var label = installed ? (_basic ? "Save" : "Change password") : "Add this computer";
        _go = new RoundButton(_t, BtnStyle.Accent) { Text = label, Size = AutoButton(label, 150, btnH), Margin = new Padding(0) };
        var cancel = new RoundButton(_t, BtnStyle.Ghost) { Text = "Cancel", Size = AutoButton("Cancel", 100, btnH), Margin = new Padding(10, 0, 0, 0) };
        cancel.Click += (_, _) => { if (!_busy) Close(); };
        actions.Controls.Add(_go);
        actions.Controls.Add(cancel);

        card.Controls.Add(_again);
        card.Controls.Add(againLabel);
        card.Controls.Add(_pw);
        card.Controls.Add(pwLabel);
        card.Controls.Add(intro);
        card.Controls.Add(heading);
        card.Controls.Add(actions);
        card.Controls.Add(_status);

        // Size from what the controls ACTUALLY measure. The width is fixed so the text wraps; the
        // height is the sum of what was measured above (heading, intro, label + box x2, actions,
        // status), plus the card's and canvas' own padding.
        ClientSize = new Size(560,
            canvas.Padding.Vertical + card.Padding.Vertical
            + heading.Height + intro.Height + pwLabel.Height + _pw.Height + againLabel.Height + _again.Height
            + _status.Height + actions.Height + 12);

        _go.Click += async (_, _) =>
        {
            if (_done) { Close(); return; }
            await AddAsync();
        };
        AcceptButton = _go;
        _pw.Box.TextChanged += (_, _) => { if (!_busy) SetStatus(""); };
        _again.Box.TextChanged += (_, _) => { if (!_busy) SetStatus(""); };
        _pw.NextField(_again.Box);
        Shown += (_, _) => { try { _pw.Box.Focus(); } catch { } };

        MayAdd = () => FreeSetup.MayAddAsync(_origin, _slug);
        Installer = async () =>
        {
            Directory.CreateDirectory(Launcher.CacheRoot);
            var setup = Launcher.PrepareSetup(slug);
            var rc = await Launcher.RunInstallerAsync(setup, unattended: false, log: LauncherForm.InstallLog, free: true);
            if (rc == 0) { try { Directory.Delete(setup, true); } catch { } }
            return rc;
        };
        SetPassword = async pw =>
        {
            var who = await FreeSetup.WaitForIdentityAsync(TimeSpan.FromSeconds(45));
            if (who is null) return "The support service did not start. Restart the computer and run this again.";
            return await FreeSetup.SetPasswordAsync(_brand.ServerUrl, _brand.TenantKey, who, pw,
                TimeSpan.FromSeconds(45), log: null,
                onUntrustedEndpoint: w => _awaitingConfirm = w);
        };
        SetAttendedOnly = async () =>
        {
            var who = await FreeSetup.WaitForIdentityAsync(TimeSpan.FromSeconds(45));
            if (who is null) return "The support service did not start. Restart the computer and run this again.";
            return await FreeSetup.SetAttendedOnlyAsync(_brand.ServerUrl, _brand.TenantKey, who,
                TimeSpan.FromSeconds(45), log: null);
        };
    }

    private void SetStatus(string text, bool bad = false)
    {
        _status.Text = text;
        _status.ForeColor = bad ? _t.BadText : _t.Ink;
    }

    private async Task AddAsync()
    {
        if (_busy || _done) return;
        // Basic allows leaving BOTH boxes blank: whoever is at this computer is then asked each time.
        var attended = _basic && _pw.Box.Text.Length == 0 && _again.Box.Text.Length == 0;
        var problem = attended ? "" : UnattendedPasswordDialog.Problem(_pw.Box.Text, _again.Box.Text);
        if (problem.Length > 0) { SetStatus(problem, bad: true); return; }

        _busy = true;
        _pw.Enabled = _again.Enabled = _go.Enabled = false;
        try
        {
            // BEFORE anything is installed: the plan decides whether this computer may be added.
            SetStatus("Checking this computer can be added…");
            var refused = await MayAdd!();
            if (refused is not null) { SetStatus(refused, bad: true); return; }

            SetStatus("Installing… Windows will ask for permission — choose Yes.");
            var rc = await Installer!();
            if (rc == -1) { SetStatus("Nothing was installed: the Windows permission prompt was declined. You can try again.", bad: true); return; }
            if (rc != 0) { SetStatus("The install stopped before it finished. The details are in " + LauncherForm.InstallLog + ".", bad: true); return; }

            SetStatus(attended ? "Finishing…" : "Setting the password…");
            var err = attended ? await SetAttendedOnly!() : await SetPassword!(_pw.Box.Text);
            if (err.Length > 0) { SetStatus(err, bad: true); return; }

            _done = true;
            SetStatus(_awaitingConfirm
                ? $"Done. {Environment.MachineName} was on your list before, so confirm it is the same computer first: in your console, right-click it and choose "
                  + "\"Confirm it is the same machine\". Then connect as usual."
                : attended
                  ? $"Done. {Environment.MachineName} is ready: connect to it from your console, and whoever is here is asked to allow it. Nothing of ours stays on this screen."
                  : $"Done. {Environment.MachineName} is ready: connect to it from your console. Nothing of ours stays on this screen.");
            _go.Text = "Close";
        }
        catch (Exception ex) { SetStatus("That did not work: " + ex.Message, bad: true); }
        finally { _busy = false; _go.Enabled = true; _pw.Enabled = _again.Enabled = !_done; }
    }

    /// <summary>Not while installing: closing would not stop it, and the window vanishing with no way to
    /// tell why is not acceptable.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_busy && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }

    private Size AutoButton(string text, int least, int height) =>
        new(Math.Max(least, TextRenderer.MeasureText(text, _t.ButtonFont).Width + 36), height);

    private static int MeasurePara(string text, Font f, int width) =>
        TextRenderer.MeasureText(text, f, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height + 6;
}
