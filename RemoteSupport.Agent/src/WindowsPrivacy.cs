/*
 * Desktop privacy for a control session, written for Windows: the technician can hide this
 * computer's screens from the people in front of it (a black window over each monitor that screen
 * capture leaves out, SetWindowDisplayAffinity WDA_EXCLUDEFROMCAPTURE, Windows 10 2004 and later)
 * and, when the session allows it, block local keyboard and mouse input (BlockInput; Windows
 * itself lifts it on Ctrl+Alt+Delete). Both live on a thread of their own; while input is blocked
 * the viewer's input is sent from that thread (SendNative). Requests carry the privacy epoch.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed class WindowsPrivacy : IDisposable
{
    private const uint ExcludeFromCapture = 0x11;
    private readonly string _epoch;
    private readonly bool _inputBlock;
    private readonly Func<bool> _sessionValid;
    private readonly Func<object, Task> _send;
    private readonly Action<string> _note;
    private readonly List<Form> _covers = [];
    private Control? _owner;
    private volatile bool _blocked;
    private bool _disposed;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool BlockInput(bool block);

    internal WindowsPrivacy(string epoch, bool inputBlock, Func<bool> sessionValid, Func<object, Task> send, Action<string> note)
    {
        _epoch = epoch;
        _inputBlock = inputBlock;
        _sessionValid = sessionValid;
        _send = send;
        _note = note;
    }

    internal void Post(JsonElement message)
    {
        if (_disposed || !message.TryGetProperty("privacyEpoch", out var epoch) || epoch.GetString() != _epoch) return;
        var hide = message.GetProperty("enabled").GetBoolean();
        var block = hide && message.TryGetProperty("inputBlock", out var b) && b.ValueKind == JsonValueKind.True;
        string status;
        try
        {
            if (block && !_inputBlock) status = "input_block_not_allowed";
            else if (hide && !_sessionValid()) status = "unavailable";
            else { OnThread(() => Apply(hide, block)); status = "ok"; }
        }
        catch (Exception) { OnThread(() => Apply(false, false)); status = "failed"; }
        _ = Reply(status);
    }

    /// Sends the viewer's input from the thread that blocks local input, or here when none is blocked.
    internal void SendNative(NativeInput.Input[] inputs)
    {
        if (_blocked) OnThread(() => NativeInput.Send(inputs));
        else NativeInput.Send(inputs);
    }

    private void Apply(bool hide, bool block)
    {
        if (_blocked && !block) { BlockInput(false); _blocked = false; }
        if (!hide)
        {
            foreach (var cover in _covers) cover.Dispose();
            _covers.Clear();
            _note("Your screens are visible again.");
            return;
        }
        if (_covers.Count == 0)
            foreach (var monitor in WindowsMonitors.Read())
            {
                var cover = new Form
                {
                    FormBorderStyle = FormBorderStyle.None, BackColor = Color.Black, TopMost = true, ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual, Bounds = monitor.Bounds,
                };
                _covers.Add(cover);
                if (!SetWindowDisplayAffinity(cover.Handle, ExcludeFromCapture)) throw new Win32Exception();
                cover.Show();
            }
        if (block && !_blocked)
        {
            if (!BlockInput(true)) throw new Win32Exception();
            _blocked = true;
        }
        _note(_blocked
            ? "Your screens are hidden and local input is blocked while the technician works. Press Ctrl+Alt+Delete to restore local access."
            : "Your screens are hidden while the technician works.");
    }

    private void OnThread(Action action)
    {
        if (_owner is null)
        {
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                _owner = new Control();
                _owner.CreateControl();
                _ = _owner.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true, Name = "Desktop privacy" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }
        _owner!.Invoke(action);
    }

    private async Task Reply(string status)
    {
        try { await _send(new { type = "privacy_result", privacyEpoch = _epoch, status, hidden = _covers.Count != 0, inputBlocked = _blocked }); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_owner is null) return;
        try
        {
            _owner.Invoke(new Action(() =>
            {
                Apply(false, false);
                Application.ExitThread();
            }));
        }
        catch (Exception) { }
    }
}
