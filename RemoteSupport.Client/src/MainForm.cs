using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using RemoteSupport.Shared;
using RemoteSupport.UI;

namespace RemoteSupport.Client;

public sealed class MainForm : Form
{
    private readonly Branding _brand;
    private readonly DeviceIdentity _id;
    private readonly DeviceLink _link;
    private readonly CancellationTokenSource _cts = new();
    private readonly string _wsBase;
    private readonly Theme _t;

    private RoundButton _requestBtn = null!;
    private Pill _statusPill = null!;
    private RichTextBox _chatLog = null!;
    private InputBox _chatInput = null!;
    private NotifyIcon _tray = null!;

    // The warning strip that rides along with whatever else the customer
    // has open, and the compact 1:1 chat that opens from it. The chat keeps
    // clear of the strip when the strip is showing.
    private SessionBanner? _banner;
    private ChatPopup? _chat;
    private bool _sessionActive;
    private bool _ringing;
    private bool _connected;
    private bool _beingListenedTo;
    private string _technicianName = "";
    private bool _sessionHeld;

    // The server's refusal, once. It goes away when the connection comes
    // back, which is how this clears itself.
    private string? _serverRefusal;

    // Who the most recent support request was for, remembered across restarts.
    private string _contactName;

    // The two places the same switch shows up: as a line in the window, and as
    // a row in the tray menu.
    private ToolStripMenuItem _requestItem = null!;
    private CheckBox _unattendedBox = null!;
    private Label _unattendedNote = null!;
    private ToolStripMenuItem _unattendedItem = null!;
    private bool _applyingUnattended;
    private bool _unattendedOn;
    private bool _unattendedKnown;

    // Whether the agent that serves unattended access is online.
    private bool _agentOnline;

    // Asks for the period unattended access should be allowed for. Declining
    // returns null and puts the checkbox back.
    internal Func<int?>? ConfirmUnattended;
    private bool _awaitingConfirm;
    private DateTimeOffset? _unattendedUntil;

    // The unattended password, whether there is one, and the menu item that is
    // the only way to set it.
    private ToolStripMenuItem _passwordItem = null!;
    private bool _hasPassword;

    // Let someone else connect, without coming through an assistance request:
    // a code here, handed to them, that lets one person in once.
    private ToolStripMenuItem _outsiderItem = null!;
    private OutsiderCodeDialog? _codeDialog;

    // Which person's code is still working, on this machine.
    private string _liveCodeFor = "";

    // Asks once and not again while the question is already open.
    // See UninstallAsync for why.
    private bool _uninstallAsking;

    // How often this copy checks whether a newer version of itself is on disk.
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 60000 };
    // Watching for newly received branding to land on disk.
    private System.Windows.Forms.Timer? _brandTimer;

    // How long to go on watching for the branding to be saved.
    private DateTime _brandGiveUpUtc = DateTime.MinValue;
    private static readonly TimeSpan BrandWait = TimeSpan.FromMinutes(10);

    private MicQuestion? _mic;

    // Whether this session is carrying a conversation. Its own flag because a
    // microphone question that is left unanswered needs to be withdrawn when
    // the conversation ends, and the session's own flag is the session's, which
    // the technician can stop without that meaning the conversation is over.
    private bool _inCall;
    private string _lastMic = "";

    public MainForm(Branding brand)
    {
        var given = GivenPerson.Installed()?.Name;
        _contactName = LastContact.Load(string.IsNullOrEmpty(given) ? Environment.UserName : given);
        _brand = brand;
        _t = Theme.FromBranding(brand, AppSurface.Customer);
        _wsBase = BrandUtil.WsBase(brand.ServerUrl);
        _id = DeviceIdentity.LoadOrCreate();
        _link = new DeviceLink(_wsBase, _id, DeviceRole.Client, brand.TenantKey);
        _link.OfferWatch();
        _link.OfferWake();
        _link.Can.Add("always-ask");

        // A copy the customer downloaded itself does not take new branding.
        if (!Launcher.IsDownloadedCopy)
        {
            _link.Can.Add("branding");
            _link.BrandHash = brand.LiveHash;
        }
        _link.InstalledFor = GivenPerson.Installed();

        BuildUi();
        WireLink();

        HandleCreated += (_, _) => _ = _link.RunAsync(_cts.Token);
    }

    // Built the first time it is needed, so a session that never warns anyone
    // never creates a window.
    private SessionBanner Banner
    {
        get
        {
            if (_banner is null)
            {
                _banner = new SessionBanner(_t);
                _banner.MicAnswered += allow => _link.Send(new VoiceMicAnswerMsg { Allow = allow });
            }
            return _banner;
        }
    }

    private MicQuestion Mic
    {
        get
        {
            if (_mic is null)
            {
                _mic = new MicQuestion(_t, _brand.ProductName);
                _mic.Answered += allow => _link.Send(new VoiceMicAnswerMsg { Allow = allow });
            }
            return _mic;
        }
    }

    private void ShowVoice(VoiceStateMsg v)
    {
        if (!v.Call)
        {
            _mic?.Withdraw();
            if (_inCall)
                AppendSystem("The technician has stopped talking. Your microphone is off.");
            _inCall = false;
            _lastMic = "";
            Banner.SetVoice(null, null, null);
            return;
        }

        var who = string.IsNullOrWhiteSpace(v.Technicians)
            ? (string.IsNullOrWhiteSpace(_technicianName) ? "Your technician" : _technicianName)
            : v.Technicians;

        if (!_inCall)
        {
            AppendSystem($"{who} is talking to you through this computer's speakers.");
            if (v.Mic != "asking")
                _tray?.ShowBalloonTip(6000, _brand.ProductName, $"{who} is talking to you.",
                    ToolTipIcon.Info);
        }
        if (v.Mic == "asking")
            Mic.Ask(who);
        else
            _mic?.Withdraw();
        _inCall = true;

        if (v.Mic != _lastMic)
        {
            if (v.Mic == "on")
                AppendSystem("Your microphone is on. " + who + " can hear you.");
            else if (v.Mic == "declined" && _lastMic == "on")
                AppendSystem("Your microphone is off.");
            else if (v.Mic == "unavailable")
                AppendSystem("Your microphone could not be used: " + v.Detail + ".");
        }
        _lastMic = v.Mic;

        switch (v.Mic)
        {
            case "asking":
                Banner.SetVoice(who + @" is talking to you. Would you like them to hear you too?",
                    "Use my microphone", "Not now");
                break;
            case "on":
                Banner.SetVoice("Your microphone is on — " + who + " can hear you.", null,
                    "Turn my microphone off");
                break;
            case "declined":
                Banner.SetVoice(who + @" is talking to you. Your microphone is off.", "Use my microphone", null);
                break;
            case "unavailable":
                Banner.SetVoice(who + @" is talking to you. Your microphone could not be used: "
                                + v.Detail + ".", "Try again", null);
                break;
            default:
                Banner.SetVoice(who + @" is talking to you through this computer's speakers.", null, null);
                break;
        }
    }


    private ChatPopup Chat
    {
        get
        {
            if (_chat is null)
            {
                _chat = new ChatPopup(_t, _brand.CompanyName);
                _chat.OnSend += text => _link.SendChat(_contactName, text);
            }
            _chat.ReserveBottom = _banner is { Visible: true } ? _banner.Height + 8 : 0;
            return _chat;
        }
    }

    private void Inv(Action a)
    {
        try { if (IsDisposed) return; if (!IsHandleCreated) { a(); return; } BeginInvoke(a); } catch { }
    }

    private void BuildUi()
    {
        Text = _brand.CompanyName + " — " + _brand.ProductName;
        Size = new Size(460, 660);
        MinimumSize = new Size(420, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = _t.Mist;
        Shown += (_, _) => NativeDark.Apply(this, _t);
        Font = _t.Body;

        Image? logo = null;
        try { if (_brand.HasLogo) logo = Image.FromFile(_brand.LogoPath); } catch { }
        Controls.Add(new BrandHeader(_t, logo, _brand.CompanyName, _brand.ProductName, 100));

        var canvas = new CanvasPanel(_t) { Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 14) };
        Controls.Add(canvas);
        canvas.BringToFront();

        // Chat card (fills middle)
        var chatCard = new Card(_t, 14) { Dock = DockStyle.Fill };
        _chatLog = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
            BackColor = _t.Surface, Font = _t.Body, ForeColor = _t.Ink,
        };
        var sendRow = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0) };
        _chatInput = new InputBox(_t, false, false, 40) { Dock = DockStyle.Fill };
        _chatInput.Box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SendChat(); } };
        var sendBtn = new RoundButton(_t, BtnStyle.Accent) { Text = "Send", Dock = DockStyle.Right, Width = 78, Height = 40 };
        sendBtn.Click += (_, _) => SendChat();
        sendRow.Controls.Add(_chatInput);
        sendRow.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.Transparent });
        sendRow.Controls.Add(sendBtn);
        var chatTitle = new SectionTitle(_t, "Chat with a technician", _t.Purple) { Dock = DockStyle.Top };
        chatCard.Controls.Add(_chatLog);
        chatCard.Controls.Add(sendRow);
        chatCard.Controls.Add(chatTitle);

        // Action card (bottom)
        // The card is sized to what is in it rather than to a number that has
        // to be kept in step with the wording by hand: the status pill (28),
        // the gap, the button, the gap, and whatever the text takes at the card's
        // current width.
        actionCard = new Card(_t, 16) { Dock = DockStyle.Top, Height = 224 };
        _requestBtn = new RoundButton(_t, BtnStyle.Accent) { Text = "Request Support", Dock = DockStyle.Top, Height = 56, Font = new("Segoe UI", 12.5f, FontStyle.Bold) };
        _requestBtn.Click += (_, _) => ToggleRequest();
        var pillHolder = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.Transparent };
        _statusPill = new Pill(_t, "Connecting…", _t.WarnBg, _t.WarnText) { Dock = DockStyle.Left, Width = 200, Height = 26 };
        pillHolder.Controls.Add(_statusPill);
        welcome = new Label
        {
            Text = _brand.WelcomeText, Dock = DockStyle.Top, Height = 76,
            AutoEllipsis = false, ForeColor = _t.Muted, BackColor = Color.Transparent,
            Font = _t.Body,
        };
        fitting = false;
        actionCard.Resize += (_, _) => FitActionCard();
        HandleCreated += (_, _) => FitActionCard();

        _unattendedBox = new CheckBox { Text = "Allow unattended access", Enabled = false };
        _unattendedNote = new Label { UseMnemonic = false };
        _unattendedBox.CheckedChanged += (_, _) => UnattendedBoxClicked();

        actionCard.Controls.Add(pillHolder);
        actionCard.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Color.Transparent });
        actionCard.Controls.Add(_requestBtn);
        actionCard.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Color.Transparent });
        actionCard.Controls.Add(welcome);

        canvas.Controls.Add(chatCard);
        // The window's line for unattended access: the switch and what it means now.
        var unattendedRow = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.Transparent, Padding = new Padding(4, 10, 4, 4) };
        _unattendedBox.Dock = DockStyle.Top; _unattendedBox.ForeColor = _t.Ink;
        _unattendedNote.Dock = DockStyle.Fill; _unattendedNote.ForeColor = _t.Muted; _unattendedNote.Font = _t.Small;
        unattendedRow.Controls.Add(_unattendedNote);
        unattendedRow.Controls.Add(_unattendedBox);
        canvas.Controls.Add(unattendedRow);
        canvas.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 14, BackColor = Color.Transparent });
        canvas.Controls.Add(actionCard);

        // Tray icon
        var trayIcon = BrandIcon.Load(_brand);
        _tray = new NotifyIcon { Text = _brand.CompanyName + " " + _brand.ProductName, Visible = true, Icon = trayIcon ?? SystemIcons.Application };
        if (trayIcon is not null) Icon = trayIcon;
        var trayMenu = ThemedMenus.Themed(new ContextMenuStrip { Font = _t.Body }, _t);
        _requestItem = new("Request Support", null, (_, _) => ToggleRequest());
        trayMenu.Items.Add(_requestItem);
        trayMenu.Items.Add("Chat with a Technician", null, (_, _) => Chat.Open());

        // The menu item and the window's checkbox are the same switch seen
        // from two places (UpdateUnattendedUi), which is why this one is
        // CheckOnClick-off and reacts to its own click exactly once.
        _unattendedItem = new ToolStripMenuItem("Allow unattended access") { CheckOnClick = false, Enabled = false };
        _unattendedItem.Click += (_, _) => _unattendedBox.Checked = !_unattendedBox.Checked;
        trayMenu.Items.Add(_unattendedItem);
        _passwordItem = new ToolStripMenuItem("Unattended password…") { Enabled = false };
        _passwordItem.Click += (_, _) => AskUnattendedPassword();
        trayMenu.Items.Add(_passwordItem);
        _outsiderItem = new ToolStripMenuItem("Let someone else connect…") { Visible = false };
        _outsiderItem.Click += (_, _) => OpenOutsiderCode();
        trayMenu.Items.Add(_outsiderItem);
        trayMenu.Items.Add(new ToolStripSeparator());

        // Downloaded rather than installed: there is nothing to uninstall.
        if (!Launcher.IsDownloadedCopy)
            trayMenu.Items.Add("Uninstall…", null, (_, _) => _ = UninstallAsync());
        trayMenu.Items.Add("Exit", null, async (_, _) =>
        {
            // Tell the server this machine is going before it goes. Best-effort,
            // and against a short deadline so Exit stays quick.
            _tray.Visible = false;
            try { await _link.SayClosingAsync().WaitAsync(TimeSpan.FromSeconds(4)); }
            catch { }
            _cts.Cancel();
            Application.Exit();
        });
        _tray.ContextMenuStrip = trayMenu;
        UpdateUnattendedUi();
        _tray.DoubleClick += (_, _) => ShowWindow();

        FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); _tray.ShowBalloonTip(2000, _brand.ProductName, "Still running in the tray. Right-click the icon to request support.", ToolTipIcon.Info); }
        };
    }

    private bool fitting;
    private Card actionCard = null!;
    private Label welcome = null!;

    private void FitActionCard()
    {
        if (fitting) return;
        fitting = true;
        try
        {
            var width = actionCard.ClientSize.Width - actionCard.Padding.Horizontal;
            if (width <= 10) return;
            var text = TextRenderer.MeasureText(welcome.Text, welcome.Font,
                new Size(width, 0), TextFormatFlags.WordBreak).Height + 8; // the label's own inset
            const int button = 56, gap = 8;
            var card = 28 + 10 + button + gap + text + actionCard.Padding.Vertical;
            if (welcome.Height != text) welcome.Height = text;
            if (actionCard.Height != card) actionCard.Height = card;
        }
        finally { fitting = false; }
    }

    private void ShowWindow()
    {
        // The taskbar button has to come back with the window.
        if (!ShowInTaskbar && IsWindowEnabled(Handle))
        {
            ShowInTaskbar = true;
            NativeDark.Apply(this, _t);
        }
        Show(); WindowState = FormWindowState.Normal; Activate();
    }

    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool EnumThreadWindows(uint tid, EnumThreadWndProc cb, IntPtr lp);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    private delegate bool EnumThreadWndProc(IntPtr h, IntPtr lp);

    // Bring whatever this program is already asking the customer in a modal
    // dialog to the front instead, when there is one. The last one rather than
    // the first, because the last one is the one that was asked for last.
    public void OpenFromShortcut()
    {
        var modal = Application.OpenForms.Cast<Form>()
            .LastOrDefault(f => !ReferenceEquals(f, this) && f.Modal && f.Visible);
        if (modal is not null) ComeForward.ToFront(modal);
        else { ShowWindow(); ComeForward.ToFront(this); }
    }

    public void UninstallFromWindows() { _ = UninstallAsync(); }

    // Asks once, not twice: a second click on the menu item, or a second
    // launch asking for the same, should not open a second question.
    private async Task UninstallAsync()
    {
        if (_uninstallAsking) return;
        _uninstallAsking = true;
        try { await UninstallCoreAsync(); }
        finally { _uninstallAsking = false; }
    }

    private static bool AgentServiceInstalled()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\RemoteSupportAgent");
            return k is not null;
        }
        catch { return false; }
    }

    private async Task UninstallCoreAsync()
    {
        var confirm = MessageBox.Show(
            $"Remove {_brand.ProductName} from this computer?\n\n{_brand.CompanyName} will no longer be able to help you " +
            $"through it, and will see that it was uninstalled. Windows will ask for administrator permission.",
            "Uninstall " + _brand.ProductName,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes) return;

        var (installer, args) = ClientUninstall.Command(AppContext.BaseDirectory, Environment.ProcessId);
        if (installer is null)
        {
            MessageBox.Show(
                "This copy cannot uninstall itself. Ask " + _brand.CompanyName +
                " to remove it, or install the latest version and uninstall from that.",
                "Uninstall " + _brand.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // Elevated; the customer has already confirmed above.
            var psi = new ProcessStartInfo(installer, args) { UseShellExecute = true, Verb = "runas" };
            using var _ = Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show("The uninstaller could not start: " + ex.Message,
                "Uninstall " + _brand.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Tell the server this machine is being uninstalled, give it a moment
        // to get out, then go.
        _tray.Visible = false;
        try
        {
            _link.Send(new ClientUninstallingMsg());
            await Task.Delay(800);
        }
        catch { }
        _cts.Cancel();
        Application.Exit();
    }

    private void UnattendedBoxClicked()
    {
        if (_applyingUnattended) return;

        var turningOn = _unattendedBox.Checked;
        // The period is chosen each time unattended access is switched on.
        var minutes = 0;
        if (turningOn)
        {
            int? asked;
            if (ConfirmUnattended is not null)
                asked = ConfirmUnattended();
            else
            {
                using var dlg = new UnattendedAllowDialog(_t, _brand);
                asked = dlg.ShowDialog(this) == DialogResult.OK ? dlg.Minutes : null;
            }
            if (asked is not { } picked)
            {
                _applyingUnattended = true;
                try { _unattendedBox.Checked = _unattendedOn; }
                finally { _applyingUnattended = false; }
                return;
            }
            minutes = picked;
        }

        if (!_connected)
        {
            MessageBox.Show(this,
                "This computer is not connected to the support server at the moment, so the setting cannot be changed. " +
                "Try again once the status above says Connected.",
                _brand.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _applyingUnattended = true;
            try { _unattendedBox.Checked = _unattendedOn; }
            finally { _applyingUnattended = false; }
            return;
        }

        _link.Send(new SetUnattendedMsg { On = turningOn, Minutes = minutes });
    }

    private void AskUnattendedPassword()
    {
        using var dlg = new UnattendedPasswordDialog(_t, _brand, _hasPassword, _unattendedOn);
        if (dlg.ShowDialog() != DialogResult.OK) return;
        SetUnattendedPassword(dlg.Choice == UnattendedPasswordDialog.Outcome.Remove ? "" : dlg.Password);
    }

    internal bool SetUnattendedPassword(string password)
    {
        if (!_connected)
        {
            MessageBox.Show(this,
                "This computer is not connected to the support server at the moment, so the password cannot be changed. " +
                "Try again once the status says Connected.",
                _brand.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        _link.Send(new SetUnattendedPasswordMsg { Password = password });
        return true;
    }

    // One dialog at a time: asking again while one is open brings that one
    // forward rather than opening a second.
    private void OpenOutsiderCode()
    {
        if (_codeDialog is { IsDisposed: false }) { _codeDialog.Activate(); return; }
        _codeDialog = new OutsiderCodeDialog(_t, _brand, _contactName);
        _codeDialog.MakeCode += who => RequestOutsiderCode(who);
        _codeDialog.StopCode += () => StopOutsiderCode();
        _codeDialog.FormClosed += (_, _) => _codeDialog = null;
        _codeDialog.Show();
    }

    // Returns whether the request was sent at all.
    internal bool RequestOutsiderCode(string forWhom)
    {
        if (!_connected)
        {
            _codeDialog?.ShowCode(new OutsiderCodeMsg
            {
                Error = "This computer is not connected to the support server at the moment. Try again once it is.",
            });
            return false;
        }
        _link.Send(new OutsiderCodeRequestMsg { For = forWhom });
        return true;
    }

    internal void StopOutsiderCode()
    {
        if (_connected) _link.Send(new OutsiderCodeCancelMsg());
    }

    private void OnOutsiderCode(OutsiderCodeMsg c)
    {
        // The fact of it, in the chat, because anything going on with this
        // computer that the technician has not asked for has to be something the
        // customer is told about, not just something they can see if the window
        // is open. No code at all, nothing to say.
        if (c.Error.Length == 0 && c.Code.Length > 0)
            AppendSystem($"A code was made for {c.For}. It works once, until {c.ExpiresUtc?.ToLocalTime():HH:mm}.");
        _codeDialog?.ShowCode(c);
    }

    private void ApplyOutsiderState(OutsiderStateMsg s)
    {
        _outsiderItem.Visible = s.Allowed;
        var hadCode = _liveCodeFor.Length > 0;
        _liveCodeFor = s.LiveFor;
        // Said when this is what has just happened, so that a code that has
        // stopped working is not only found out by trying it.
        if (hadCode && s.LiveFor.Length == 0)
            _codeDialog?.CodeGone(s.Allowed
                ? "This code no longer works."
                : _brand.CompanyName + " has switched this off for this computer, so the code no longer works.");
        else if (!s.Allowed)
            _codeDialog?.ShowCode(new OutsiderCodeMsg { Error = _brand.CompanyName + " has switched this off for this computer." });
    }

    private void ApplyUnattendedState(UnattendedStateMsg s)
    {
        // The window is re-drawn from this whether or not anything has changed,
        // so the line that announces a change is printed only when there is
        // one to announce.
        var stateChanged = !_unattendedKnown || s.On != _unattendedOn || (s.On && s.UntilUtc != _unattendedUntil);
        _unattendedUntil = s.On ? s.UntilUtc : null;
        var passwordChanged = _unattendedKnown && s.HasPassword != _hasPassword;
        _hasPassword = s.HasPassword;
        if (s.PasswordProblem.Length > 0)
            AppendSystem("The unattended password was not changed: " + s.PasswordProblem);
        else if (passwordChanged)
            AppendSystem(s.HasPassword
                ? $"An unattended password is set — technicians at {_brand.CompanyName} must type it to connect without you asking."
                : "The unattended password was removed.");
        _unattendedKnown = true;
        _unattendedOn = s.On;
        _agentOnline = s.AgentOnline;
        _awaitingConfirm = s.AwaitingConfirm;
        _applyingUnattended = true;
        try
        {
            _unattendedBox.Checked = s.On;
            _unattendedItem.Checked = s.On;
        }
        finally { _applyingUnattended = false; }
        UpdateUnattendedUi();
        ApplyInstallerRequestOnce();
        if (stateChanged)
            AppendSystem(!s.On
                ? "Unattended access is off — technicians can only connect when you ask for support."
                : $"Unattended access is ON — technicians at {_brand.CompanyName} can connect when nobody is " +
                  $"at this computer{(_unattendedUntil is { } u ? ", " + UnattendedPeriods.Describe(u, DateTime.Now) + ", then it switches itself off." : ".")}");
    }

    // Whether this machine was installed with unattended access already asked
    // for, acted on once, when the state from the server is known.
    private void ApplyInstallerRequestOnce()
    {
        try
        {
            var marker = Path.Combine(DeviceIdentity.UserDir, "unattended-requested-applied");
            if (File.Exists(marker)) return;
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\TheRemoteSupportProgram");
            if (k?.GetValue("UnattendedRequested") is not int req || req != 1) return;
            Directory.CreateDirectory(DeviceIdentity.UserDir);
            File.WriteAllText(marker, DateTimeOffset.Now.ToString("o"));
            // Already on: the request is met, and marked so, so a later switch-off stays off.
            if (_unattendedOn) return;
            _link.Send(new SetUnattendedMsg { On = true });
            AppendSystem("This computer was installed with unattended access requested, so it has been switched on.");
        }
        catch { }
    }

    private void UpdateUnattendedUi()
    {
        var u = UnattendedWording.For(AgentServiceInstalled(), _agentOnline, _unattendedKnown, _connected, _unattendedOn, _brand.CompanyName, _hasPassword,
            _awaitingConfirm, _unattendedUntil is { } until ? UnattendedPeriods.Describe(until, DateTime.Now) : "");
        _passwordItem.Enabled = _unattendedKnown && _connected;
        _passwordItem.Text = _hasPassword ? "Unattended password — set…" : "Unattended password…";
        // The switch and its explanation, here in the window, and the same two
        // facts on the tray menu.
        _unattendedBox.Enabled = u.Usable;
        _unattendedItem.Enabled = u.Usable;
        _unattendedNote.Text = u.Note;
        _unattendedItem.ToolTipText = u.Note;
        _unattendedItem.Text = u.MenuText;
    }

    private void WireLink()
    {
        _link.OnConnectedChanged += c => Inv(() =>
        {
            // A connection coming back up clears what the server last refused
            // this machine for.
            if (c && _serverRefusal is not null) { _serverRefusal = null; AppendSystem("Connected to the support server again."); }
            _connected = c;
            UpdateStatus();
            UpdateUnattendedUi();
        });
        _link.OnServerError += why => Inv(() =>
        {
            // Said once per refusal rather than once per time it is sent,
            // because the server repeats it on every attempt until the
            // condition is gone.
            if (_serverRefusal == why) return;
            _serverRefusal = why;
            AppendSystem(why);
            _tray?.ShowBalloonTip(6000, _brand.ProductName, why, ToolTipIcon.Warning);
            UpdateStatus();
        });
        _link.OnBranding += m => Inv(() => OnBranding(m));
        _updateTimer.Tick += (_, _) => UpdateTick();
        _updateTimer.Start();
        _link.OnUnattendedState += s => Inv(() => ApplyUnattendedState(s));
        _link.OnOutsiderState += s => Inv(() => ApplyOutsiderState(s));
        _link.OnOutsiderCode += c => Inv(() => OnOutsiderCode(c));
        _link.OnCallUpdate += cu => Inv(() => OnCallUpdate(cu.Call));
        _link.OnChat += ch => Inv(() =>
        {
            AppendChat(ch);
            if (ch.FromTech) { Chat.Incoming(ch); Sounds.Ding(); }
            // Our own message coming back to us once the server has it, so it
            // is in the compact chat too; the detailed one above already has it.
            else if (_chat is { Visible: true }) _chat.Outgoing(ch.Text);
        });
        _link.OnStartSession += s => Inv(() =>
        {
            _sessionActive = true; _ringing = false;
            // With a host token, hand the session to the host.
            if (!string.IsNullOrEmpty(s.HostToken))
            {
                var needsConsent = _brand.RequireConsent || s.AskConsent;
                HostSpawner.Start(_wsBase, s.SessionId, s.HostToken, needsConsent, s.TechnicianName,
                                  s.VisitorCompany);
                // Said in the chat where somebody can read it, so the person
                // who asked for help knows what is being waited on.
                AppendSystem(needsConsent
                    ? s.TechnicianName + " is requesting to connect. Please respond to the prompt on your screen."
                    : s.TechnicianName + " has connected and can now see your screen.");
            }
            else AppendSystem(s.TechnicianName + " has connected and can now see your screen.");
            _technicianName = s.TechnicianName;
            _sessionHeld = false;
            Banner.ShowInProgress(_brand.ProductName, s.TechnicianName);
            UpdateStatus();
        });
        _link.OnSessionState += st => Inv(() =>
        {
            if (!st.Active) { if (!_sessionActive && !_sessionHeld) return; HostSpawner.Stop(st.SessionId); _sessionActive = false; _sessionHeld = false; _beingListenedTo = false;
                _inCall = false; _lastMic = ""; _mic?.Withdraw();
                AppendSystem("The support session has ended."); Banner.ShowEnded(_brand.ProductName); UpdateStatus(); return; }
            var wasActive = _sessionActive; var wasHeld = _sessionHeld;
            _sessionActive = true; _sessionHeld = st.Held;
            if (!string.IsNullOrWhiteSpace(st.TechnicianName)) _technicianName = st.TechnicianName;
            _beingListenedTo = st.Listening;
            // Only where the words change, never on every update that the
            // server happens to send.
            if (st.Held && !wasHeld)
            {
                AppendSystem($"{_technicianName}'s connection has dropped. Waiting a moment to see if it comes back.");
                Banner.ShowHeld(_brand.ProductName, _technicianName);
            }
            else if (!st.Held && (wasHeld || !wasActive))
            {
                if (wasHeld) AppendSystem($"{_technicianName} is connected again.");
                if (_beingListenedTo) Banner.ShowListening(_brand.ProductName, _technicianName);
                else Banner.ShowInProgress(_brand.ProductName, _technicianName);
            }
            UpdateStatus();
        });
        _link.OnAudioStatus += a => Inv(() =>
        {
            var now = a.Listening && a.Error.Length == 0;
            if (now == _beingListenedTo) return;
            _beingListenedTo = now;
            if (now)
            {
                AppendSystem($"{_technicianName} has started listening to this computer's sound.");
                Banner.ShowListening(_brand.ProductName, _technicianName);
                // With the window closed, the balloon is the only place on this side where
                // somebody will be told that they are being heard.
                _tray?.ShowBalloonTip(5000, _brand.ProductName,
                    $"{_technicianName} can now hear this computer's sound.", ToolTipIcon.Warning);
            }
            else
            {
                AppendSystem($"{_technicianName} has stopped listening to this computer's sound.");
                if (_sessionActive) Banner.ShowInProgress(_brand.ProductName, _technicianName);
            }
            UpdateStatus();
        });
        _link.OnFileActivity += fa => Inv(() => AppendSystem(fa.Describe(_technicianName)));
        _link.OnRecordingState += rs => Inv(() => AppendSystem(rs.On
            ? (string.IsNullOrWhiteSpace(rs.By) ? "The technician" : rs.By) + " started recording this session."
            : (string.IsNullOrWhiteSpace(rs.By) ? "The technician" : rs.By) + " stopped recording."));

        // A person using a code arriving is announced, and loudly, because this
        // is the one time somebody connects that the customer did not start.
        _link.OnOutsiderJoined += oj => Inv(() =>
        {
            AppendSystem(oj.Describe());
            _tray?.ShowBalloonTip(oj.Left ? 4000 : 8000, _brand.ProductName,
                oj.Describe(), oj.Left ? ToolTipIcon.Info : ToolTipIcon.Warning);
        });

        _link.OnVoiceState += v => Inv(() => ShowVoice(v));
        _link.OnSessionEnded += e => Inv(() =>
        {
            _inCall = false; _lastMic = ""; HostSpawner.Stop(e.SessionId);
            _sessionActive = false; _ringing = false; _sessionHeld = false; _beingListenedTo = false;
            AppendSystem("The support session has ended.");
            Banner.ShowEnded(_brand.ProductName);
            _tray?.ShowBalloonTip(4000, _brand.ProductName, "The remote support session has ended.", ToolTipIcon.Info);
            UpdateStatus();
        });
    }

    private void ToggleRequest()
    {
        if (_sessionActive) return;   // a support session is already underway — nothing is being requested
        if (_ringing) { _link.CancelCall(); _ringing = false; AppendSystem("Support request cancelled."); UpdateStatus(); return; }

        // What this computer is showing at the moment, taken before the
        // request dialog covers the screen, and attached to the request if
        // one is asked for.
        using var snap = ScreenSnap.Take(Visible ? this : null);
        using var dlg = new RequestDialog(_contactName, _t, _brand, snap, LastContact.EmailFor(_contactName, GivenPerson.Installed()))
        { StartPosition = Visible ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen };
        if (dlg.ShowDialog(Visible ? this : null) != DialogResult.OK) return;

        _contactName = string.IsNullOrWhiteSpace(dlg.ContactName) ? Environment.UserName : dlg.ContactName;
        LastContact.Remember(dlg.ContactName, dlg.ContactEmail);
        _link.RequestCall(_contactName, dlg.Subject, dlg.Details, dlg.Screenshot, dlg.ContactEmail);
        _ringing = true;
        AppendSystem("Requesting support… ringing our technicians.");
        UpdateStatus();
        if (!Visible)
            _tray.ShowBalloonTip(4000, _brand.ProductName, "Requesting support — ringing the technicians. You can carry on working; right-click this icon to cancel.", ToolTipIcon.Info);
    }

    private void OnCallUpdate(CallInfo call)
    {
        switch (call.Status)
        {
            case CallStatus.Accepted: _ringing = false; AppendSystem(call.AcceptedBy + " accepted your request."); break;
            case CallStatus.Cancelled: if (_ringing) { _ringing = false; AppendSystem("Your request was cancelled."); } break;
            case CallStatus.Ended: _sessionActive = false; break;
        }
        UpdateStatus();
    }

    private void SendChat()
    {
        var text = _chatInput.Value.Trim();
        if (text.Length == 0) return;
        _link.SendChat(_contactName, text);
        _chatInput.Value = "";
    }

    private void AppendChat(ChatMsg m)
    {
        var who = m.FromTech ? m.From : "You";
        var whoColor = m.FromTech ? _t.Grape : Color.FromArgb(15, 118, 92);
        _chatLog.SelectionStart = _chatLog.TextLength; _chatLog.SelectionColor = _t.Muted; _chatLog.SelectionFont = _t.Small;
        _chatLog.AppendText($"{m.Ts.ToLocalTime():HH:mm}  ");
        _chatLog.SelectionColor = whoColor; _chatLog.SelectionFont = _t.BodyBold; _chatLog.AppendText(who + ": ");
        _chatLog.SelectionFont = _t.Body; _chatLog.SelectionColor = _t.Ink; _chatLog.AppendText(m.Text + "\n");
        _chatLog.ScrollToCaret();
        if (m.FromTech && !Visible) _tray.ShowBalloonTip(3000, m.From, m.Text, ToolTipIcon.Info);
    }

    private void AppendSystem(string text) { if (_chat is { Visible: true }) _chat.System_(text); _chatLog.SelectionStart = _chatLog.TextLength; _chatLog.SelectionColor = _t.Muted; _chatLog.SelectionFont = new Font("Segoe UI", 9f, FontStyle.Italic); _chatLog.AppendText("— " + text + "\n"); _chatLog.SelectionFont = _t.Body; _chatLog.ScrollToCaret(); }

    private void FitPill()
    {
        using var g = _statusPill.CreateGraphics();
        var w = TextRenderer.MeasureText(g, _statusPill.Text, _statusPill.Font).Width + 26;
        _statusPill.Width = Math.Max(120, Math.Min(w, 320));
    }

    private void UpdateStatus()
    {
        if (_sessionActive && _sessionHeld)
        {
            _statusPill.Set("● Support session — technician's connection lost", _t.WarnBg, _t.WarnText);
            _requestBtn.Text = "Support In Progress"; _requestBtn.Enabled = false;
        }
        else if (_sessionActive && _beingListenedTo)
        {
            _statusPill.Set("● Support session — your sound is being heard", _t.WarnBg, _t.WarnText);
            _requestBtn.Text = "Support In Progress"; _requestBtn.Enabled = false;
        }
        else if (_sessionActive)
        {
            _statusPill.Set("● Support session in progress", _t.OkBg, _t.OkText);
            _requestBtn.Text = "Support In Progress"; _requestBtn.Enabled = false;
        }
        else if (_ringing)
        {
            _statusPill.Set("● Ringing technicians…", _t.WarnBg, _t.WarnText);
            _requestBtn.Text = "Cancel Request"; _requestBtn.Enabled = true;
            _requestBtn.Style = BtnStyle.Danger;
        }
        else if (_serverRefusal is not null)
        {
            // Considered before the plain connected/connecting split, because
            // a connection that is up but refused is neither of those, and
            // telling a customer "connected" while the button stays disabled
            // would be misleading.
            _statusPill.Set("● " + _serverRefusal, _t.WarnBg, _t.WarnText);
            _requestBtn.Text = "Request Support"; _requestBtn.Enabled = false;
            _requestBtn.Style = BtnStyle.Accent;
        }
        else if (_connected)
        {
            _statusPill.Set("● Connected — ready", _t.OkBg, _t.OkText);
            _requestBtn.Text = "Request Support"; _requestBtn.Enabled = true;
            _requestBtn.Style = BtnStyle.Accent;
        }
        else
        {
            _statusPill.Set("○ Connecting to support server…", _t.WarnBg, _t.WarnText);
            _requestBtn.Text = "Request Support"; _requestBtn.Enabled = false;
            _requestBtn.Style = BtnStyle.Accent;
        }
        FitPill(); _requestBtn.Invalidate();
        // The menu row mirrors the main button rather than having its own idea
        // of what this computer is doing: the same states, and disabled at
        // exactly the point the button is.
        if (_requestItem is not null)
        {
            _requestItem.Text = _sessionActive ? "Support in progress" : _ringing ? "Cancel request" : "Request Support";
            _requestItem.Enabled = _ringing || (_connected && !_sessionActive && _serverRefusal is null);
        }
    }
    private void UpdateTick()
    {
        string onDisk;
        try { onDisk = RemoteSupport.Shared.UpdateTrust.FileVersionOnDisk(Path.Combine(AppContext.BaseDirectory, "RemoteSupport.Client.exe")); }
        catch { return; }
        if (!AppVersion.IsStamped(onDisk)) return;
        if (AppVersion.Compare(onDisk, AppVersion.Current) <= 0) return;
        if (_sessionActive || _ringing || AnyWindowShowing()) return;
        // Stop before restarting.
        _updateTimer.Stop();
        RestartForBranding();
    }

    private void OnBranding(BrandingMsg m)
    {
        // Already the branding in use: nothing to do.
        if (m.Hash == _brand.LiveHash) return;

        RemoteSupport.Shared.BrandRefresh.Save(_brand.BaseDirectory, m, out _);
        _brandGiveUpUtc = DateTime.UtcNow + BrandWait;
        if (_brandTimer is null)
        {
            _brandTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _brandTimer.Tick += (_, _) => BrandTick();
        }
        _brandTimer.Start();
    }

    private void BrandTick()
    {
        var saved = RemoteSupport.Shared.BrandRefresh.HashOn(_brand.BaseDirectory);
        if (saved.Length == 0 || saved == _brand.LiveHash)
        {
            if (DateTime.UtcNow > _brandGiveUpUtc) _brandTimer?.Stop();
            return;
        }
        // Announced first, so the server sees the new branding is here even
        // though nothing changes until this program restarts.
        _link.BrandHash = saved;
        if (_sessionActive || _ringing || AnyWindowShowing()) return;
        _brandTimer?.Stop();
        RestartForBranding();
    }

    // Starts a fresh copy of this program in the tray, which waits for this
    // process to go, then exits.
    private void RestartForBranding()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Environment.ProcessPath!, $"--tray --after {Environment.ProcessId}")
            { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
        }
        catch { return; }
        _tray.Visible = false;
        _cts.Cancel();
        Application.Exit();
    }

    // Whether this program has any window up that someone could be looking at.
    private static bool AnyWindowShowing()
    {
        var any = false;
        EnumThreadWindows(GetCurrentThreadId(), (h, _) =>
        {
            if (IsWindowVisible(h) && !IsIconic(h)) { any = true; return false; }
            return true;
        }, IntPtr.Zero);
        return any;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _cts.Cancel();
        _tray.Visible = false;
        // Both windows, because a warning that is still there after the
        // session has gone is the one people learn to ignore.
        try { _banner?.HideNow(); _banner?.Dispose(); } catch { }
        try { _chat?.HideNow(); _chat?.Dispose(); } catch { }
        base.OnFormClosed(e);
    }
}
