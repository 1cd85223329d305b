/*
 * Routes each message to the current desktop session or the window handler. Connection loss stops
 * the session, lease and acknowledgement messages are handled inline, and input is queued.
 * Everything else, including all messages when no session is active, goes to the window.
 */
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed class DesktopSessionInbox(
    Func<DesktopSession?> session,
    Func<JsonElement, Task> windowMessage,
    Func<Exception, Task> failed)
{
    internal Task ReceiveAsync(JsonElement message)
    {
        var active = session();
        try
        {
            if (active is not null &&
                message.GetProperty("type").GetString() is "reconnecting" or "ended")
            {
                active.Stop("connection_failed");
                return windowMessage(message);
            }
            if (active is not null && DesktopSession.IsActiveMessage(message))
            {
                var type = message.GetProperty("type").GetString();
                if (type is "lease" or "frame_ack")
                    active.Handle(message);
                else active.PostInput(message, error => session() == active ? failed(error) : Task.CompletedTask);
                return Task.CompletedTask;
            }
        }
        catch (Exception error)
        {
            // Any error stops the session with its reason code or agent_error, then is reported.
            active?.Stop(error is DesktopSessionException typed ? typed.ReasonCode : "agent_error");
            return failed(error);
        }
        // Monitor selection and UAC preparation drop queued input first.
        if (active is not null && message.GetProperty("type").GetString() is "monitor_select" or "uac_prepare")
            active.DiscardQueuedInput();
        return windowMessage(message);
    }
}
