using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;

namespace RemoteSupport.Agent;

internal sealed partial class AgentForm : Form
{
    private const int HotKeyId = 1;
    private const uint ModifierControl = 2;
    private const uint ModifierShift = 4;
    private const uint ModifierNoRepeat = 0x4000;
    private const uint VirtualF12 = 0x7B;
    private const int WmHotKey = 0x312;
    private static readonly string WindowTitle = "AlviLor " + "Support";
    private static readonly string CompanionTitle = "AlviLor " + "Agent";

    private readonly bool _unattended;
    private readonly bool _administrator;
    private readonly AgentView _view;
    private readonly System.Windows.Forms.Timer _frames = new() { Interval = 125 };
    private readonly SemaphoreSlim _mediaGate = new(1, 1);
    private readonly WindowsDisplay _display = new();
    private readonly DisplayResolution _resolution;
    private volatile DesktopSession? _session;
    private volatile SessionConnection? _connection;
    private string? _pendingRequest;
    private string? _approvedRequest;
    private string? _mode;
    private volatile bool _sharing, _capturing;
    private string _technician = "Technician";
    private CaptureSettings _captureSettings = CaptureSettings.Legacy;
    private volatile bool _paused = true;
    private volatile bool _desktopAllowed = true;
    private bool _uacAvailable;
    private bool _clipboardOffered;
    private bool _filesOffered;
    private RemoteShell? _shell;
    private volatile WindowsPrivacy? _privacy;
    private bool _privacyOffered;
    private bool _uacActive;
    private SessionChatForm? _chat;
    private bool _chatOffered;
    private volatile FileTransfer? _files;
    private volatile string? _clipboardEpoch;
    private int _clipboardBusy;
    private volatile bool _closing;
    private System.Threading.SynchronizationContext? _uiContext;
    private int _uiThread;
    private Rectangle _bounds;
    private MonitorDisplay[] _monitorCatalog = [];
    private bool _monitorsOffered, _monitorsEnabled;
    private int _monitorEpoch;
    private string? _selectedMonitor;
    private bool _hotKeyRegistered;
    private ReconnectPermission? _resume;
    private bool _recovering;
    private bool _streamStats;
    private int _retryGeneration;
    private StreamCapture? _stream;
    private CompanionLink? _link;
    private NotifyIcon? _tray;
    private bool _exitRequested;
    private volatile bool _serviceConnected;
    private bool _serviceInitialised;
    private bool _initialised;
    private JsonElement? _offer;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    private TextBox _server => _view.Server;
    private TextBox _code => _view.Code;
    private Label _status => _view.Status;
    private Label _request => _view.Request;
    private UiButton _connect => _view.Connect;
    private UiButton _allow => _view.Allow;
    private UiButton _decline => _view.Decline;
    private UiButton _stop => _view.Stop;
    private UiCard _consent => _view.Consent;
    private UiButton _pause => _view.Pause;
    private Label _serviceStatus => _view.ServiceStatus;

    public AgentForm(bool unattended = false)
    {
        _unattended = unattended;
        _resolution = new(_display, DesktopCapture.IsNormalDesktop);
        using var identity = WindowsIdentity.GetCurrent();
        _administrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        _view = new AgentView(unattended, privileged: false, administrator: _administrator);
        if (!unattended) _connect.Text = "Connect to technician";
        DesktopUi.Window(this, IdleTitle, 490, unattended ? 500 : 600);
        if (unattended) SupportLayout.Window(this, true);
        Controls.Add(_view);
        _view.Details.Click += (_, _) => DesktopUi.Details(this, _unattended ? "Unattended access" : "Your support session", AccessDetails());
        _status.TextChanged += (_, _) => RefreshPresentation();
        _connect.EnabledChanged += (_, _) => RefreshPresentation();
        _stop.EnabledChanged += (_, _) => RefreshPresentation();
        AcceptButton = _unattended ? null : _connect;
        _connect.Click += async (_, _) => await ConnectAsync();
        _allow.Click += async (_, _) => await ConsentAsync(true);
        _decline.Click += async (_, _) => await ConsentAsync(false);
        _view.Chat.Click += (_, _) =>
        {
            _chat?.OpenChat();
            _view.Chat.Text = "Chat with technician";
        };
        _stop.Click += async (_, _) => await LocalStopAsync();
        _pause.Click += async (_, _) =>
        {
            _paused = !_paused;
            var stopping = _paused ? StopAsync("Unattended access paused locally.", notifyServer: true, reasonCode: "user_stopped") : Task.CompletedTask;
            UpdateCompanionStatus();
            await Task.WhenAll(stopping, _link?.SendStatusAsync() ?? Task.CompletedTask);
        };
        _frames.Tick += async (_, _) => await CaptureAsync();
        SystemEvents.SessionSwitch += SessionChanged;
        SystemEvents.DisplaySettingsChanged += DisplayChanged;
        FormClosing += (_, e) =>
        {
            if (_closing) return;
            if (_unattended && !_exitRequested && e.CloseReason == CloseReason.UserClosing && _tray is { Visible: true })
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            ResetChat();
            _shell?.Dispose();
            _shell = null;
            _files?.Dispose();
            _files = null;
            _closing = true;
            _resume = null;
            _sharing = false;
            _frames.Stop();
            _session?.Stop("user_stopped");
            _session = null;
            _privacy?.Dispose();
            _privacy = null;
            RestoreDisplay();
            _connection?.Dispose();
            _connection = null;
            _link?.Dispose();
            _tray?.Dispose();
            SystemEvents.SessionSwitch -= SessionChanged;
            SystemEvents.DisplaySettingsChanged -= DisplayChanged;
            if (_hotKeyRegistered) UnregisterHotKey(Handle, HotKeyId);
        };
    }

    private void RefreshPresentation()
    {
        var presentation = AgentPresentation.Resolve(_unattended, _sharing, _recovering, _consent.Visible, false, _connection is not null, _serviceConnected, _paused, _desktopAllowed, _technician, _mode);
        if (_uacActive) presentation = new AgentPresentation(AgentPhase.Sharing, "UAC support active", "A technician can view and control this desktop and UAC prompts. Press Ctrl+Shift+F11 to stop.", "Sharing");
        _view.Apply(presentation, _hotKeyRegistered);
    }

    private string AccessDetails()
    {
        var privilege = _administrator ? "Administrator session: control includes administrator applications on this desktop." : "Standard session: control uses the signed-in user's permissions. Administrator applications cannot be controlled.";
        var purpose = _unattended
            ? "Your administrator has authorised unattended viewing and control. A company technician can connect without asking each time. Pause access to block connections. End session also pauses unattended access."
            : "Sharing starts only after you approve the named technician and the displayed permissions. A support code alone never grants access. Close this app or choose End session to stop.";
        var note = purpose + "\r\n\r\n" + privilege +
            "\r\n\r\nControl sessions may run Command Prompt or PowerShell commands with your permissions, read and change text on your clipboard, save files to Downloads\\AlviLor, and send files selected on this screen when those permissions are enabled." +
            "\r\n\r\nWindows security prompts cannot be controlled remotely. Locking or signing out ends this desktop session." +
            (_unattended ? " Closing or minimising this window keeps AlviLor running in the system tray. To quit and stop desktop sharing, right-click the tray icon and choose Exit AlviLor. Optional sign-in access is managed separately by your company administrator." : "") + "\r\n\r\nStop shortcut: Ctrl + Shift + F12";
        if (_unattended) note += "\r\n\r\n" + _serviceStatus.Text.Replace("\n", "\r\n");
        return note + "\r\n\r\nComputer: " + Environment.MachineName + "\r\nServer: " + _server.Text + "\r\nVersion: " + Application.ProductVersion + "\r\nStatus: " + _status.Text;
    }

    private string IdleTitle => _unattended ? CompanionTitle : WindowTitle;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_initialised) return;
        _initialised = true;
        _uiContext = System.Threading.SynchronizationContext.Current ?? throw new InvalidOperationException("UI message loop unavailable.");
        _uiThread = Environment.CurrentManagedThreadId;
        _hotKeyRegistered = RegisterHotKey(Handle, HotKeyId, ModifierControl | ModifierShift | ModifierNoRepeat, VirtualF12);
        RefreshPresentation();
        if (_unattended)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open AlviLor", null, (_, _) => ShowAgentWindow());
            menu.Items.Add("Pause access and end session", null, async (_, _) => await LocalStopAsync());
            menu.Items.Add("Exit AlviLor", null, (_, _) => ExitCompanion());
            _tray = new NotifyIcon { Icon = Icon, Text = "AlviLor · Starting", Visible = true, ContextMenuStrip = menu };
            _tray.DoubleClick += (_, _) => ShowAgentWindow();
            Resize += (_, _) =>
            {
                if (WindowState == FormWindowState.Minimized && IsHandleCreated) BeginInvoke(new Action(() => { if (!_closing && WindowState == FormWindowState.Minimized) HideToTray(); }));
            };
            _link = new CompanionLink
            {
                Status = () => new { type = "status", available = _desktopAllowed && !_paused && (DesktopCapture.IsNormalDesktop() || (_sharing && _session is not null && DesktopCapture.IsUnlockedSession())), paused = _paused },
                Message = message => OnUi(() => ServiceMessageAsync(message)),
                Lost = () => OnUi(async () => { _serviceInitialised = false; _serviceConnected = false; await StopAsync("Device service unavailable.", notifyServer: true, reasonCode: "user_stopped"); UpdateCompanionStatus(); })
            };
            _link.Start();
            UpdateCompanionStatus();
        }
    }

    private void ShowAgentWindow()
    {
        if (_closing || IsDisposed) return;
        Show();
        WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();
    }

    private void HideToTray() => Hide();

    private void ExitCompanion()
    {
        _exitRequested = true;
        Close();
    }

    protected override void WndProc(ref Message message)
    {
        if (message.Msg == WmHotKey && message.WParam.ToInt32() == HotKeyId) _ = LocalStopAsync();
        base.WndProc(ref message);
    }

    private async Task LocalStopAsync()
    {
        if (_unattended) _paused = true;
        var stopping = StopAsync(_unattended ? "You ended the session and paused unattended access." : "You ended the session.", notifyServer: true, reasonCode: "user_stopped");
        if (_unattended) UpdateCompanionStatus();
        await Task.WhenAll(stopping, _link?.SendStatusAsync() ?? Task.CompletedTask);
    }

    private void UpdateCompanionStatus()
    {
        _pause.Text = _paused ? "Resume access" : "Pause access";
        _pause.Enabled = _serviceInitialised;
        var state = !_serviceConnected ? "Server disconnected" : _paused ? "Access paused" : "Unattended access enabled";
        if (_tray is not null) _tray.Text = "AlviLor" + (_administrator ? " (Admin)" : "") + " · " + (_uacActive ? "UAC support active" : _sharing ? "Sharing with technician" : _recovering ? "Reconnecting" : state);
        if (!_sharing && !_recovering) _status.Text = _uacActive ? "UAC-capable support is sharing this desktop. Pause access or press Ctrl+Shift+F11 to stop." : state + ". Your screen is not being shared.";
        RefreshPresentation();
    }

    private async Task ServiceMessageAsync(JsonElement data)
    {
        switch (data.GetProperty("type").GetString())
        {
            case "service":
                if (data.TryGetProperty("forcePause", out var forcePause) && forcePause.ValueKind == JsonValueKind.True) _paused = true;
                if (!_serviceInitialised) { _paused = data.GetProperty("paused").GetBoolean(); _serviceInitialised = true; }
                var wasUac = _uacActive;
                _uacActive = data.TryGetProperty("uacActive", out var uacActive) && uacActive.ValueKind == JsonValueKind.True;
                if (_uacActive || wasUac) _stop.Enabled = _uacActive || _sharing;
                _serviceConnected = data.GetProperty("connected").GetBoolean();
                _server.Text = data.GetProperty("server").GetString()!;
                var lockScreenAccess = data.TryGetProperty("lockScreenAccess", out var lockAccess) && lockAccess.ValueKind == JsonValueKind.True;
                _serviceStatus.Text = data.GetProperty("status").GetString()! + "\n" + _server.Text +
                    (lockScreenAccess ? "\nLock-screen access enabled by your administrator." : "\nLock-screen access disabled.");
                if (!_serviceConnected && (_connection is not null || _recovering)) await RecoverAsync("Device service disconnected.");
                if (_paused && _resume is not null) await StopAsync("Unattended access paused locally.", notifyServer: true, reasonCode: "user_stopped");
                UpdateCompanionStatus();
                break;
            case "update_exit":
                if (_connection is not null || _recovering || _sharing || _paused || _offer is not null) return;
                var resumed = Process.Start(new ProcessStartInfo(AgentUpdates.Helper)
                {
                    UseShellExecute = false,
                    ArgumentList = { "--resume-companion", data.GetProperty("updaterPid").GetInt32().ToString() }
                });
                try { ExitCompanion(); }
                finally { resumed?.Dispose(); }
                break;
            case "service_lost":
                _uacActive = false;
                _serviceConnected = false;
                await RecoverAsync("The device service lost its server connection.");
                UpdateCompanionStatus();
                break;
            case "cancel":
                if (_offer is not null && _offer.Value.GetProperty("sessionId").GetString() == data.GetProperty("sessionId").GetString())
                    await StopAsync("The unattended session ended.", notifyServer: false, reasonCode: "user_stopped");
                break;
            case "offer":
                if (_connection is not null || _recovering || _paused || !_desktopAllowed || !_serviceConnected ||
                    !DesktopCapture.IsNormalDesktop()) return;
                var mode = data.GetProperty("mode").GetString();
                var expires = data.GetProperty("expires").GetDouble();
                if ((mode != "view" && mode != "control") || expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ||
                    expires > DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds()) return;
                _offer = data.Clone();
                var offeredConnection = new SessionConnection();
                _connection = offeredConnection;
                _stop.Enabled = true;
                BindConnection(offeredConnection);
                try { await offeredConnection.ConnectAsync(DeviceConfig.ValidateServer(_server.Text), data.GetProperty("ticket").GetString()!, sessionMode: true); }
                catch (Exception) { if (ReferenceEquals(_connection, offeredConnection)) await StopAsync("Unattended connection failed.", notifyServer: false, reasonCode: "user_stopped"); }
                break;
            default:
                throw new InvalidDataException();
        }
    }

    private void BindConnection(SessionConnection connection)
    {
        var inbox = new DesktopSessionInbox(() => ReferenceEquals(_connection, connection) ? _session : null, message => OnUi(async () =>
        {
            if (ReferenceEquals(_connection, connection)) await HandleMessageAsync(message);
        }), async error =>
        {
            if (!ReferenceEquals(_connection, connection)) return;
            _privacy?.Dispose();
            _privacy = null;
            var reason = error is DesktopSessionException typed ? typed.ReasonCode : "agent_error";
            if (reason is "connection_failed" or "lease_expired" ||
                reason == "desktop_unavailable" && ServiceInterrupted)
            {
                await OnUi(async () => { if (ReferenceEquals(_connection, connection)) await RecoverAsync(SessionFailureText(reason)); });
                return;
            }
            try { await connection.SendJsonAsync(new { type = "stop", reason }).ConfigureAwait(false); } catch {}
            connection.Dispose();
            await OnUi(async () => { if (ReferenceEquals(_connection, connection)) await StopAsync(SessionFailureText(reason) + " (" + ErrorDetails(error) + ")", notifyServer: false, reasonCode: "user_stopped"); });
        });
        connection.Message = message =>
        {
            if (!ReferenceEquals(_connection, connection)) return Task.CompletedTask;
            if (message.GetProperty("type").GetString() == "shell") { _shell?.Post(message); return Task.CompletedTask; }
            if (message.GetProperty("type").GetString() == "file") { _files?.Post(message); return Task.CompletedTask; }
            switch (message.GetProperty("type").GetString())
            {
                case "ended" or "reconnecting":
                    _shell?.Dispose();
                    _shell = null;
                    _files?.Dispose();
                    _files = null;
                    break;
            }
            // Clipboard touches Windows global storage. Keep it outside the real-time
            // inbox/capture path and allow at most one clipboard request at a time.
            if (message.GetProperty("type").GetString() == "clipboard")
            {
                var clipboardSession = _session;
                var clipboardEpoch = _clipboardEpoch;
                var received = Environment.TickCount64;
                if (Interlocked.CompareExchange(ref _clipboardBusy, 1, 0) == 0)
                    _ = ClipboardAsync(connection, clipboardSession, clipboardEpoch, message, received);
                return Task.CompletedTask;
            }
            if (message.GetProperty("type").GetString() == "privacy") { _privacy?.Post(message); return Task.CompletedTask; }
            return inbox.ReceiveAsync(message);
        };
        connection.Disconnected = reason =>
        {
            var session = _session;
            if (!ReferenceEquals(_connection, connection)) return Task.CompletedTask;
            _shell?.Dispose();
            _shell = null;
            _files?.Dispose();
            _files = null;
            session?.Stop("connection_failed");
            _privacy?.Dispose();
            _privacy = null;
            return OnUi(async () => { if (!ReferenceEquals(_connection, connection)) return; if (connection.Rejected) await StopAsync("Reconnection was not authorised.", notifyServer: false, reasonCode: "user_stopped"); else await RecoverAsync(reason); });
        };
    }

    private async Task ClipboardAsync(SessionConnection connection, DesktopSession? session, string? epoch, JsonElement message, long received)
    {
        try { await OnUi(() => HandleClipboard(connection, session, epoch, message, received)); }
        catch (Exception) { }
        finally { Interlocked.Exchange(ref _clipboardBusy, 0); }
    }

    private async Task HandleClipboard(SessionConnection connection, DesktopSession? session, string? epoch, JsonElement message, long received)
    {
        if (_closing || session is null || !ReferenceEquals(_session, session) || !ReferenceEquals(_connection, connection) || epoch != _clipboardEpoch) return;
        var status = "unavailable";
        string? text = null;
        try
        {
            var now = DateTimeOffset.UtcNow;
            if (TextClipboard.Permitted(message, epoch, received,
                Environment.TickCount64, now.ToUnixTimeMilliseconds() / 1000.0))
                (status, text) = session.UseClipboard(() =>
                {
                    if (_closing || !ReferenceEquals(_session, session) || !ReferenceEquals(_connection, connection) ||
                        epoch != _clipboardEpoch || !AccessAllowed || !DesktopCapture.IsNormalDesktop())
                        return (status: "unavailable", text: (string?)null);
                    return message.GetProperty("action").GetString() == "get"
                        ? WindowsClipboard.Get(Handle)
                        : WindowsClipboard.Set(Handle, message.GetProperty("text").GetString());
                });
        }
        catch (Exception) { status = "unavailable"; text = null; }
        if (_closing || !ReferenceEquals(_session, session) || !ReferenceEquals(_connection, connection) ||
            epoch != _clipboardEpoch || session.Failure is not null) return;
        await connection.SendJsonAsync(new
        {
            type = "clipboard_result",
            requestId = message.GetProperty("requestId").GetInt32(),
            clipboardEpoch = message.GetProperty("clipboardEpoch").GetString(),
            status,
            text
        });
    }

    private static string SessionFailureText(string reason) => reason switch
    {
        "input_backlog" => "Remote input fell behind. The session stopped to prevent delayed clicks or key presses.",
        "lease_expired" => "The connection lease or session time limit expired.",
        "desktop_unavailable" => "The desktop or unattended access is no longer available.",
        "connection_failed" => "The viewer stopped receiving screen updates or disconnected.",
        _ => "The session stopped while handling a message or input operation."
    };

    private Task OnUi(Func<Task> action)
    {
        if (_closing || IsDisposed) return Task.CompletedTask;
        if (Environment.CurrentManagedThreadId == _uiThread) return action();
        var context = _uiContext;
        if (context is null) return Task.CompletedTask;
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            context.Post(async _ =>
            {
                try
                {
                    if (!_closing) await action();
                    completion.TrySetResult();
                }
                catch (Exception error)
                {
                    completion.TrySetException(error);
                }
            }, null);
        }
        catch (InvalidOperationException)
        {
            completion.TrySetResult();
        }
        return completion.Task;
    }

    private async Task ConnectAsync()
    {
        if (_connection is not null) return;
        var invalidServer = !Uri.TryCreate(_server.Text.Trim().TrimEnd('/'), UriKind.Absolute, out var server) ||
            server.UserInfo.Length != 0 || server.Query.Length != 0 || server.Fragment.Length != 0 ||
            server.AbsolutePath != "/" || (server.Scheme != Uri.UriSchemeHttps &&
            !(server.Scheme == Uri.UriSchemeHttp &&
              server.Host is "127.0.0.1" or "localhost" or "[::1]" or "::1"));
        if (invalidServer)
        {
            _status.Text = "Enter an HTTPS server address. HTTP is permitted only for a localhost test.";
            return;
        }
        var code = _code.Text.Trim();
        if (code.Replace("-", "").Replace(" ", "").Length != 20)
        {
            _status.Text = "Enter the complete four-part pairing code from your technician.";
            return;
        }
        _connect.Enabled = false; _server.Enabled = false; _code.Enabled = false; _stop.Enabled = true;
        _status.Text = "Connecting… Your screen is not being shared.";
        var connection = new SessionConnection();
        _connection = connection;
        RefreshPresentation();
        BindConnection(connection);
        try { await connection.ConnectAsync(server, code, sessionMode: false); }
        catch (Exception) { if (ReferenceEquals(_connection, connection)) await StopAsync("Could not connect. Check the server address, certificate trust, network and pairing code.", notifyServer: false, reasonCode: "user_stopped"); }
    }

    private async Task HandleMessageAsync(JsonElement message)
    {
        try
        {
            switch (message.GetProperty("type").GetString())
            {
                case "uac_replaced":
                    await StopAsync("Administrator access continues in the same technician session.", notifyServer: false, reasonCode: "user_stopped");
                    break;
                case "uac_prepare":
                    if (!_sharing || _mode != "control" || _connection is null) throw new UnauthorizedAccessException();
                    var preparingConnection = _connection;
                    _uacAvailable = false;
                    ResetChat();
                    _shell?.Dispose();
                    _shell = null;
                    _files?.Dispose();
                    _files = null;
                    _clipboardEpoch = null;
                    _resume = null;
                    _recovering = false;
                    _retryGeneration++;
                    _stream = null;
                    _sharing = false;
                    _frames.Stop();
                    var preparingSession = _session;
                    _session = null;
                    preparingSession?.Stop("user_stopped");
                    _privacy?.Dispose();
                    _privacy = null;
                    RestoreDisplay();
                    _status.Text = "Enabling administrator access for the current technician. The same session will continue.";
                    await preparingConnection.SendJsonAsync(new { type = "uac_prepared" });
                    break;
                case "reconnecting":
                    if (!message.TryGetProperty("attached", out var attached) || attached.ValueKind != JsonValueKind.True) await RecoverAsync("Connection interrupted.");
                    break;
                case "registered":
                    if (_unattended && (_offer is null || message.GetProperty("sessionId").GetString() != _offer.Value.GetProperty("sessionId").GetString()))
                        throw new InvalidDataException("Unmatched unattended session.");
                    _technician = message.GetProperty("technician").GetString() ?? "Technician";
                    _code.Clear();
                    _status.Text = "Paired with " + _technician + ". Waiting for an access request. Your screen is not being shared.";
                    break;
                case "chat_error" or "chat":
                    if (_chat?.Receive(message) == true) _view.Chat.Text = "Chat · New message";
                    break;
                case "request":
                    if (_sharing || _pendingRequest is not null) throw new InvalidDataException("Duplicate request.");
                    _mode = message.GetProperty("mode").GetString();
                    if (_mode is not ("view" or "control")) throw new InvalidDataException("Invalid access mode.");
                    _privacyOffered = _mode == "control" && message.TryGetProperty("desktopPrivacy", out var privacyOffered) && privacyOffered.ValueKind == JsonValueKind.True;
                    _chatOffered = message.TryGetProperty("chat", out var chatOffered) && chatOffered.ValueKind == JsonValueKind.True;
                    _monitorsOffered = message.TryGetProperty("monitors", out var monitorsOffered) && monitorsOffered.ValueKind == JsonValueKind.True;
                    _filesOffered = _mode == "control" && message.TryGetProperty("fileTransfer", out var filesOffered) && filesOffered.ValueKind == JsonValueKind.True;
                    _clipboardOffered = _mode == "control" && message.TryGetProperty("textClipboard", out var clipboardOffered) && clipboardOffered.ValueKind == JsonValueKind.True;
                    _pendingRequest = message.GetProperty("requestId").GetString();
                    if (string.IsNullOrEmpty(_pendingRequest)) throw new InvalidDataException();
                    if (_unattended)
                    {
                        // The expected offer remains the authority for unattended access.
                        // This verifies that the user session still matches that offer.
                        if (_offer is null || _paused || !_desktopAllowed || !_serviceConnected ||
                            _link?.Connected != true || !DesktopCapture.IsNormalDesktop() ||
                            _mode != _offer.Value.GetProperty("mode").GetString() ||
                            _offer.Value.GetProperty("expires").GetDouble() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                            throw new InvalidDataException("Unattended authorisation unavailable.");
                        await ConsentAsync(true);
                        break;
                    }
                    _view.Person.Text = _technician;
                    _request.Text = AgentPresentation.Permissions(_mode, _monitorsOffered, _clipboardOffered, _filesOffered, _administrator);
                    if (_privacyOffered) _request.Text += " The technician can temporarily hide your screens and, when permitted, block local keyboard and mouse input. Ctrl+Alt+Delete restores local access.";
                    if (_chatOffered) _request.Text += " You can chat with your technician during the session.";
                    if (_mode == "control" && message.TryGetProperty("remoteShell", out var shellOffered) && shellOffered.ValueKind == JsonValueKind.True) _request.Text += " Commands can also run in Command Prompt or PowerShell with your permissions.";
                    _allow.Text = _mode == "control" ? "Allow control" : "Allow viewing";
                    _allow.Enabled = true; _decline.Enabled = true;
                    _consent.Visible = true;
                    AcceptButton = null;
                    _decline.Focus();
                    WindowState = FormWindowState.Normal;
                    BringToFront();
                    Activate();
                    _status.Text = "Access requested. Your screen is not being shared yet.";
                    break;
                case "start":
                    if (_approvedRequest is null || message.GetProperty("requestId").GetString() != _approvedRequest ||
                        message.GetProperty("mode").GetString() != _mode || _sharing) throw new InvalidDataException("No matching local consent.");
                    _uacAvailable = message.TryGetProperty("uacAvailable", out var uacAvailable) && uacAvailable.ValueKind == JsonValueKind.True;
                    _clipboardEpoch = _clipboardOffered && message.TryGetProperty("textClipboard", out var clipboardEnabled) &&
                        clipboardEnabled.ValueKind == JsonValueKind.True &&
                        message.TryGetProperty("clipboardEpoch", out var offeredClipboardEpoch) && TextClipboard.ValidEpoch(offeredClipboardEpoch.GetString())
                        ? offeredClipboardEpoch.GetString() : null;
                    var viewerSettings = ViewerSettings.Read(message);
                    var expires = DateTimeOffset.FromUnixTimeSeconds((long)message.GetProperty("expires").GetDouble());
                    var startingConnection = _connection;
                    bool AccessStillAllowed() => !_closing && ReferenceEquals(_connection, startingConnection) && _approvedRequest is not null &&
                        expires > DateTimeOffset.UtcNow && AccessAllowed && DesktopCapture.IsNormalDesktop();
                    bool SessionStillValid() => !_closing && _sharing && ReferenceEquals(_connection, startingConnection) &&
                        expires > DateTimeOffset.UtcNow && AccessAllowed && DesktopCapture.IsNormalDesktop() && DisplayMatches();
                    void FrameRateNote(string note) => OnUi(() =>
                    {
                        if (_sharing && ReferenceEquals(_connection, startingConnection)) _status.Text = note;
                        return Task.CompletedTask;
                    });
                    NativeInput input = null!;
                    DesktopSession? activeSession = null;
                    void ApplyRemoteInput(JsonElement data) => input.Apply(data, _bounds);
                    void RestoreInput() => input.ReleaseAll(true);
                    bool SessionReady() => !_closing && _sharing && ReferenceEquals(_session, activeSession) &&
                        ReferenceEquals(_connection, startingConnection) && AccessAllowed && activeSession.Failure is null &&
                        DesktopCapture.IsNormalDesktop();
                    bool SessionControl() => !_closing && ReferenceEquals(_session, activeSession) &&
                        ReferenceEquals(_connection, startingConnection) && _mode == "control" &&
                        AccessAllowed && activeSession.Failure is null && DesktopCapture.IsNormalDesktop();
                    bool ShellReady() => !_closing && ReferenceEquals(_session, activeSession) &&
                        ReferenceEquals(_connection, startingConnection) && AccessAllowed && activeSession.Failure is null &&
                        DesktopCapture.IsNormalDesktop();
                    async Task SetFromFileAsync(string path, CancellationToken cancellation) => await InvokeAsync(() =>
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (_closing || !ReferenceEquals(_session, activeSession) || !ReferenceEquals(_connection, startingConnection) ||
                            _mode != "control" || !AccessAllowed || activeSession.Failure is not null || !DesktopCapture.IsNormalDesktop())
                            throw new OperationCanceledException();
                        var result = WindowsClipboard.SetFile(Handle, path);
                        if (result != "ok") throw new FileTransferException(result);
                    }, cancellation);
                    if (!AccessStillAllowed()) throw new DesktopAccessLostException();
                    var recovered = message.TryGetProperty("recovered", out var recoveredValue) && recoveredValue.ValueKind == JsonValueKind.True;
                    if (recovered && (_resume is null || !_recovering || !_resume.CanRetry(Environment.TickCount64, DateTimeOffset.UtcNow, RecoveryAllowed()) || expires != _resume.Expires ||
                        message.GetProperty("resumeToken").GetString() != _resume.Token || message.GetProperty("sessionId").GetString() != _resume.SessionId || !DisplayMatches())) throw new InvalidDataException("Recovery no longer matches local permission.");
                    // A recovered stream keeps its original display resolution.
                    if (!recovered) RestoreDisplay();
                    var resolution = recovered ? "unchanged" : _resolution.Apply(
                        viewerSettings.Resolution, _mode == "control", AccessStillAllowed, !_unattended);
                    if (!AccessStillAllowed()) throw new DesktopAccessLostException();
                    _monitorsEnabled = _monitorsOffered && message.TryGetProperty("monitors", out var monitorsEnabled) && monitorsEnabled.ValueKind == JsonValueKind.True;
                    _monitorEpoch = _monitorsEnabled ? message.GetProperty("monitorEpoch").GetInt32() : 0;
                    if (_monitorEpoch < 0) throw new InvalidDataException("Invalid monitor generation.");
                    if (!recovered)
                    {
                        _monitorCatalog = WindowsMonitors.Read();
                        var primary = _monitorCatalog.Single(d => d.Primary);
                        _selectedMonitor = primary.Id;
                        _bounds = primary.Bounds;
                    }
                    _captureSettings = viewerSettings.Capture;
                    if (message.TryGetProperty("reconnect", out var resumeEnabled) && resumeEnabled.ValueKind == JsonValueKind.True)
                    {
                        var token = message.GetProperty("resumeToken").GetString()!;
                        var session = message.GetProperty("sessionId").GetString()!;
                        if (token.Length != 43 || session.Length != 43) throw new InvalidDataException();
                        _resume ??= new(session, token, expires);
                        _resume.Resumed();
                    }
                    _recovering = false;
                    _retryGeneration++;
                    _stream = new();
                    _streamStats = message.TryGetProperty("streamStats", out var streamStats) && streamStats.ValueKind == JsonValueKind.True;
                    _sharing = true;
                    _privacy?.Dispose();
                    _privacy = null;
                    if (_privacyOffered && message.TryGetProperty("desktopPrivacy", out var privacyEnabled) && privacyEnabled.ValueKind == JsonValueKind.True &&
                        message.TryGetProperty("privacyEpoch", out var privacyEpoch) && TextClipboard.ValidEpoch(privacyEpoch.GetString()))
                        _privacy = new(privacyEpoch.GetString()!, message.TryGetProperty("inputBlock", out var blockInput) && blockInput.ValueKind == JsonValueKind.True, SessionStillValid, startingConnection!.SendJsonAsync, FrameRateNote);
                    var privacy = _privacy;
                    input = privacy is null ? new NativeInput(null, null, null) : new NativeInput(null, privacy.SendNative, null);
                    activeSession = new DesktopSession(_mode == "control",
                        message.TryGetProperty("frameAck", out var acknowledgementEnabled) && acknowledgementEnabled.ValueKind == JsonValueKind.True,
                        expires,
                        () => AccessAllowed && DesktopCapture.IsUnlockedSession() && DisplayMatches(),
                        ApplyRemoteInput,
                        RestoreInput,
                        null,
                        null,
                        () => !DesktopCapture.IsNormalDesktop(),
                        error => error is Win32Exception);
                    _session = activeSession;
                    ResetChat();
                    if (_chatOffered && message.TryGetProperty("chat", out var chatEnabled) && chatEnabled.ValueKind == JsonValueKind.True &&
                        message.TryGetProperty("chatEpoch", out var chatEpoch) && TextClipboard.ValidEpoch(chatEpoch.GetString()))
                    {
                        _chat = new(chatEpoch.GetString()!, _technician, SessionReady, startingConnection!.SendJsonAsync);
                        _view.Chat.Enabled = _view.Chat.Visible = true;
                    }
                    _shell?.Dispose();
                    _shell = null;
                    _files?.Dispose();
                    _files = null;
                    if (_filesOffered && message.TryGetProperty("fileTransfer", out var filesEnabled) && filesEnabled.ValueKind == JsonValueKind.True &&
                        message.TryGetProperty("fileEpoch", out var fileEpoch) && TextClipboard.ValidEpoch(fileEpoch.GetString()))
                    {
                        _files = new(fileEpoch.GetString()!, SessionControl, startingConnection!.SendJsonAsync,
                            WindowsFiles.PickAsync, WindowsFiles.Destination, WindowsFiles.MarkDownloaded, SetFromFileAsync);
                    }
                    if (_mode == "control" && message.TryGetProperty("shellEpoch", out var shellEpoch) && TextClipboard.ValidEpoch(shellEpoch.GetString()))
                    {
                        _shell = new(shellEpoch.GetString()!, ShellReady, startingConnection!.SendJsonAsync, "shell_result");
                    }
                    Text = "SHARING with " + _technician + " · AlviLor" + (_administrator ? " · Administrator" : "");
                    _status.Text = string.Join(" · ", new[] { _clipboardEpoch is not null ? "Text clipboard enabled" : null, _files is not null ? "File transfer enabled" : null, _shell is not null ? "Remote shell enabled" : null }.Where(x => x is not null));
                    RefreshPresentation();
                    _status.ForeColor = Color.Firebrick;
                    if (_unattended && !recovered)
                    {
                        ShowAgentWindow();
                        UpdateCompanionStatus();
                        _tray?.ShowBalloonTip(5000, "AlviLor session started", _technician + " is connected (" + _mode + "). End the session or pause access here.", ToolTipIcon.Info);
                    }
                    var startingConnectionForFrames = _connection;
                    _frames.Interval = activeSession.FrameAck ? 50 : 125;
                    await startingConnectionForFrames!.SendJsonAsync(new { type = "display", width = _bounds.Width, height = _bounds.Height });
                    if (_monitorsEnabled) await SendMonitorsAsync(startingConnectionForFrames!);
                    if (message.TryGetProperty("viewerSettings", out _))
                        await startingConnectionForFrames!.SendJsonAsync(new { type = "display_settings", requested = viewerSettings.Resolution, resolution, width = _bounds.Width, height = _bounds.Height });
                    if (ReferenceEquals(_connection, startingConnectionForFrames) && _sharing) _frames.Start();
                    break;
                case "monitor_select":
                    await SelectMonitorAsync(message);
                    break;
                case "lease":
                    break;
                case "frame_ack":
                    throw new InvalidDataException("Frame acknowledgement outside sharing.");
                case "ended":
                    await StopAsync(message.GetProperty("reason").GetString() ?? "Session ended.", notifyServer: false, reasonCode: "user_stopped");
                    break;
                case "pointer" or "release" or "key" or "wheel":
                    throw new InvalidDataException("Input outside an approved active session.");
                default:
                    throw new InvalidDataException("Unexpected message.");
            }
        }
        catch (Exception error)
        {
            await StopAsync($"The session stopped while handling a message or input operation ({ErrorDetails(error)}).", notifyServer: true, reasonCode: "agent_error");
        }
    }

    private async Task ConsentAsync(bool accepted)
    {
        var connection = _connection;
        if (connection is null || _pendingRequest is null) return;
        _allow.Enabled = false; _decline.Enabled = false;
        var request = _pendingRequest;
        _approvedRequest = accepted ? request : null;
        _consent.Visible = false;
        _status.Text = accepted ? "Permission granted. Waiting for the session to start…" : "Access declined.";
        try
        {
            await connection.SendJsonAsync(new { type = "consent", requestId = request, accepted });
            if (!accepted && ReferenceEquals(_connection, connection)) await StopAsync("You declined the connection.", notifyServer: false, reasonCode: "user_stopped");
        }
        catch (Exception) { if (ReferenceEquals(_connection, connection)) await StopAsync("Connection lost while responding to the request.", notifyServer: false, reasonCode: "user_stopped"); }
    }

    private async Task CaptureAsync()
    {
        if (!_sharing || _connection is null || _capturing) return;
        var session = _session;
        if (session is null) return;
        if (session.Failure is { } failure)
        {
            if (failure is "connection_failed" or "lease_expired" || ServiceInterrupted) await RecoverAsync(SessionFailureText(failure));
            else await StopAsync(SessionFailureText(failure), notifyServer: true, reasonCode: failure);
            return;
        }
        try { if (!session.CanCapture) return; }
        catch (DesktopSessionException stopped)
        {
            await StopAsync(SessionFailureText(stopped.ReasonCode), notifyServer: true, reasonCode: stopped.ReasonCode);
            return;
        }

        var connection = _connection;
        _capturing = true;
        await _mediaGate.WaitAsync();
        string operation = "checking display configuration";
        var reasonCode = "capture_failed";
        try
        {
            // Re-check after waiting for the media gate: the session or connection
            // may have changed meanwhile.
            if (!_sharing || !ReferenceEquals(_session, session) ||
                !ReferenceEquals(_connection, connection)) return;
            if (!DisplayMatches()) { await StopAsync("Display configuration changed. Start a new session.", notifyServer: true, reasonCode: "display_changed"); return; }
            var bounds = _bounds;
            var includeCursor = _mode != "control";
            var captureSettings = _captureSettings;
            var stream = _stream!;
            var image = await Task.Run(() => DesktopCapture.CaptureStream(bounds, includeCursor, out operation, captureSettings, stream));
            operation = "sending the screen image";
            reasonCode = "connection_failed";
            if (!_sharing || !ReferenceEquals(_connection, connection)) return;
            if (session.Suspended) return;
            if (!AccessAllowed || !DesktopCapture.IsNormalDesktop())
            {
                await StopAsync("The desktop is no longer available.", notifyServer: true, reasonCode: "desktop_unavailable");
                return;
            }
            if (image is not null)
            {
                session.FrameSent();
                var sending = Stopwatch.GetTimestamp();
                await connection.SendFrameAsync(image);
                stream.SendMs = Stopwatch.GetElapsedTime(sending).TotalMilliseconds;
            }
            object? stats = _streamStats ? stream.Report(session.FrameRoundTripMs) : null;
            if (stats is not null) await connection.SendJsonAsync(stats);
        }
        catch (Exception error)
        {
            if (ReferenceEquals(_session, session) && ReferenceEquals(_connection, connection) && (error is Win32Exception or DesktopSessionException))
            {
                try { if (session.Suspended) return; } catch (DesktopSessionException) {}
            }
            if (ReferenceEquals(_session, session) && ReferenceEquals(_connection, connection) && reasonCode == "connection_failed")
                await RecoverAsync("Screen connection interrupted.");
            else if (ReferenceEquals(_session, session) && ReferenceEquals(_connection, connection))
                await StopAsync($"Screen sharing stopped while {operation} ({ErrorDetails(error)}).",
                    notifyServer: true, reasonCode: (error as DesktopSessionException)?.ReasonCode ??
                    (error is DesktopAccessLostException ? "desktop_unavailable" : reasonCode));
        }
        finally
        {
            _capturing = false;
            _mediaGate.Release();
        }
    }

    private bool AccessAllowed => _desktopAllowed && (!_unattended || (!_paused && _serviceConnected && _link?.Connected == true));
    private bool RecoveryModeAllowed => !_unattended || (!_paused && _link?.Connected == true);
    private bool ServiceInterrupted => _unattended && !_serviceConnected && _link?.Connected == true;
    private bool ServiceReady => !_unattended || _serviceConnected;

    private bool RecoveryAllowed() => !_closing && _desktopAllowed && _approvedRequest is not null && RecoveryModeAllowed && DesktopCapture.IsNormalDesktop();

    private async Task RecoverAsync(string reason)
    {
        var permission = _resume;
        if (permission is null || !RecoveryAllowed())
        {
            await StopAsync(reason, notifyServer: true, reasonCode: "user_stopped");
            return;
        }
        permission.Begin(Environment.TickCount64);
        ResetChat();
        _shell?.Dispose();
        _shell = null;
        _files?.Dispose();
        _files = null;
        _clipboardEpoch = null;
        _sharing = false;
        _frames.Stop();
        _session?.Stop("connection_failed");
        _session = null;
        _stream = null;
        _privacy?.Dispose();
        _privacy = null;
        var oldConnection = _connection;
        _connection = null;
        oldConnection?.Dispose();
        _status.Text = "Reconnecting… Screen sharing and control are paused. You can still end the session.";
        Text = "RECONNECTING · AlviLor";
        if (_recovering) return;
        _recovering = true;
        RefreshPresentation();
        _ = RetryConnectionAsync(permission, ++_retryGeneration);
    }

    private async Task RetryConnectionAsync(ReconnectPermission permission, int generation)
    {
        var attempt = 0;
        while (_recovering && generation == _retryGeneration && ReferenceEquals(_resume, permission))
        {
            if (!permission.CanRetry(Environment.TickCount64, DateTimeOffset.UtcNow, RecoveryAllowed()))
            {
                await StopAsync("The reconnection window expired or desktop access changed.", notifyServer: false, reasonCode: "user_stopped");
                return;
            }
            if (_connection is null && ServiceReady)
            {
                var connection = new SessionConnection();
                _connection = connection;
                BindConnection(connection);
                try
                {
                    using var process = Process.GetCurrentProcess();
                    await connection.ConnectProtocolAsync(new Uri(_server.Text.Trim().TrimEnd('/')), "/ws/agent", new
                    {
                        type = "hello",
                        sessionId = permission.SessionId,
                        resumeToken = permission.Token,
                        sessionWorkspaceId = process.SessionId
                    });
                }
                catch
                {
                    if (ReferenceEquals(_connection, connection))
                    {
                        _connection = null;
                        connection.Dispose();
                    }
                }
                attempt++;
            }
            await Task.Delay(Math.Min(3000, 500 * Math.Max(1, attempt)));
        }
    }

    private static string ErrorDetails(Exception error)
    {
        string code = error is Win32Exception windows ? $"; Windows error {windows.NativeErrorCode}" : "";
        return $"{error.GetType().Name}; HRESULT 0x{error.HResult:X8}{code}";
    }

    private void ResetChat()
    {
        _chat?.Dispose();
        _chat = null;
        _view.Chat.Enabled = _view.Chat.Visible = false;
        _view.Chat.Text = "Chat with technician";
    }

    private async Task StopAsync(string reason, bool notifyServer = true, string reasonCode = "user_stopped")
    {
        if (_unattended && reasonCode == "desktop_unavailable")
        {
            using var current = Process.GetCurrentProcess();
            var session = WindowsSessions.Read(current.SessionId);
            if (session is not null && session.State == 0 && session.HasUser && session.Locked == true) reasonCode = "desktop_locked";
        }
        _uacAvailable = false;
        ResetChat();
        _chatOffered = false;
        _shell?.Dispose();
        _shell = null;
        _files?.Dispose();
        _files = null;
        _clipboardEpoch = null;
        _clipboardOffered = false;
        _filesOffered = false;
        _resume = null;
        _recovering = false;
        _retryGeneration++;
        _stream = null;
        _sharing = false;
        _frames.Stop();
        _session?.Stop(reasonCode);
        _session = null;
        _privacy?.Dispose();
        _privacy = null;
        _privacyOffered = false;
        var connection = _connection;
        _connection = null;
        _pendingRequest = null;
        _approvedRequest = null;
        _mode = null;
        _offer = null;
        RestoreDisplay();
        _consent.Visible = false;
        _stop.Enabled = false;
        _status.Text = reason + " Your screen is not being shared.";
        _status.ForeColor = Brand.Teal;
        Text = IdleTitle;
        if (_unattended) UpdateCompanionStatus();
        _server.Enabled = true; _code.Enabled = true; _connect.Enabled = true;
        AcceptButton = _unattended ? null : _connect;
        if (connection is not null)
        {
            if (notifyServer)
            {
                try { await connection.SendJsonAsync(new { type = "stop", reason = reasonCode }); }
                catch (Exception) { }
            }
            connection.Dispose();
        }
    }

    private void SessionChanged(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.SessionLogoff ||
            e.Reason == SessionSwitchReason.ConsoleDisconnect || e.Reason == SessionSwitchReason.RemoteDisconnect)
        {
            _desktopAllowed = false;
            OnUi(async () => { await StopAsync("Windows session changed or locked.", notifyServer: true, reasonCode: e.Reason == SessionSwitchReason.SessionLock ? "desktop_locked" : "desktop_unavailable"); await NotifyCompanionAsync(); });
        }
        else if (e.Reason == SessionSwitchReason.SessionUnlock ||
                 e.Reason == SessionSwitchReason.ConsoleConnect || e.Reason == SessionSwitchReason.RemoteConnect)
        {
            _desktopAllowed = true;
            OnUi(async () =>
            {
                if (!_sharing) RestoreDisplay();
                await NotifyCompanionAsync();
            });
        }
    }
    private Task NotifyCompanionAsync() => _link?.SendStatusAsync() ?? Task.CompletedTask;
    private void RestoreDisplay() { try { _resolution.TryRestore(); } catch (Exception) {} }

    private Task SendMonitorsAsync(SessionConnection connection) => connection.SendJsonAsync(new
    {
        type = "monitors",
        selected = _selectedMonitor,
        epoch = _monitorEpoch,
        monitors = _monitorCatalog.Select(d => new { id = d.Id, width = d.Bounds.Width, height = d.Bounds.Height, primary = d.Primary })
    });

    private async Task SelectMonitorAsync(JsonElement message)
    {
        var session = _session; var connection = _connection;
        if (!_sharing || !_monitorsEnabled || session is null || connection is null) throw new InvalidDataException("Monitor selection outside sharing.");
        var id = message.GetProperty("id").GetString()!;
        var epoch = message.GetProperty("monitorEpoch").GetInt32();
        var display = _monitorCatalog.SingleOrDefault(d => d.Id == id);
        if (display is null || id == _selectedMonitor || epoch != _monitorEpoch + 1L) throw new InvalidDataException("Invalid monitor selection.");
        await _mediaGate.WaitAsync();
        try
        {
            if (!_sharing || !ReferenceEquals(_session, session) || !ReferenceEquals(_connection, connection)) return;
            session.ChangeDisplay(() => { _bounds = display.Bounds; _selectedMonitor = id; _monitorEpoch = epoch; });
            _stream = new();
            await connection.SendJsonAsync(new { type = "display", width = _bounds.Width, height = _bounds.Height });
            await SendMonitorsAsync(connection);
        }
        finally { _mediaGate.Release(); }
    }

    private bool DisplayMatches() { try { return WindowsMonitors.MatchesCurrent(_monitorCatalog); } catch { return false; } }
    private void DisplayChanged(object? sender, EventArgs e) => OnUi(() => _sharing && !DisplayMatches() ? StopAsync("Display configuration changed. Start a new session.", notifyServer: true, reasonCode: "display_changed") : Task.CompletedTask);
}
