/*
 * The chat window of a desktop session: the conversation with the technician and a box to write
 * in. Messages are held to SessionChat's rules and carry the session's chat epoch; messages of
 * another epoch are ignored. Closing the window only hides it; the session's end disposes it.
 */
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed class SessionChatForm : Form
{
    private readonly string _epoch;
    private readonly string _technician;
    private readonly Func<bool> _ready;
    private readonly Func<object, Task> _send;
    private readonly TextBox _conversation = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White };
    private readonly TextBox _message = new() { Multiline = true, Dock = DockStyle.Fill };
    private readonly Label _error = DesktopUi.Label("", 9);

    internal SessionChatForm(string epoch, string technician, Func<bool> ready, Func<object, Task> send)
    {
        _epoch = epoch;
        _technician = technician;
        _ready = ready;
        _send = send;
        DesktopUi.Window(this, "Chat with " + technician, 420, 460);
        var sendButton = DesktopUi.Button("Send", ButtonKind.Primary);
        sendButton.Dock = DockStyle.Right;
        sendButton.Click += async (_, _) => await SendAsync();
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(0, 8, 0, 0) };
        bottom.Controls.Add(_message);
        bottom.Controls.Add(sendButton);
        _error.Dock = DockStyle.Bottom;
        _error.ForeColor = Color.Firebrick;
        Padding = new Padding(12);
        Controls.Add(_conversation);
        Controls.Add(_error);
        Controls.Add(bottom);
        AcceptButton = sendButton;
        FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        };
    }

    internal void OpenChat()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        _message.Focus();
    }

    /// Shows a chat message or chat error of this session; true when the user has not seen it yet.
    internal bool Receive(JsonElement message)
    {
        if (IsDisposed || !message.TryGetProperty("chatEpoch", out var epoch) || epoch.GetString() != _epoch) return false;
        if (message.GetProperty("type").GetString() == "chat_error")
        {
            _error.Text = message.TryGetProperty("error", out var error) ? error.GetString() : "The message was not delivered.";
            return false;
        }
        var text = message.GetProperty("text").GetString() ?? "";
        if (SessionChat.Error(text) is not null) return false;
        Append(_technician, text);
        return !(Visible && ContainsFocus);
    }

    private async Task SendAsync()
    {
        var text = _message.Text.Trim();
        _error.Text = SessionChat.Error(text) ?? (_ready() ? "" : "Chat is not available right now.");
        if (_error.Text.Length != 0) return;
        try
        {
            await _send(new { type = "chat", chatEpoch = _epoch, text });
            Append("You", text);
            _message.Clear();
        }
        catch (Exception) { _error.Text = "The message could not be sent."; }
    }

    private void Append(string from, string text) =>
        _conversation.AppendText(DateTime.Now.ToString("HH:mm") + "  " + from + "\r\n" + text.Replace("\n", "\r\n").Replace("\r\r", "\r") + "\r\n\r\n");
}
