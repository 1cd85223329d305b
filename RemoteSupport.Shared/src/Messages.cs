using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteSupport.Shared;

// The messages a device and the support server exchange over the device WebSocket, and the one
// wire format they travel in (Wire). The stand-in server compiles this same file.

/// What kind of program is on the other end of a device link.
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DeviceRole { Client, Agent }

// ---- Device -> server ------------------------------------------------------------------------

/// The first message on every connection: who this is and what it can do.
public sealed class HelloMsg
{
    public string DeviceId { get; set; } = "";
    public DeviceRole Role { get; set; }
    public string TenantKey { get; set; } = "";
    /// The computer's name: how the server pairs a customer's tray app with the agent on the same computer.
    public string MachineName { get; set; } = "";
    public List<string> Can { get; set; } = new();
    public string BrandHash { get; set; } = "";
    public GivenPerson? InstalledFor { get; set; }
}

/// The branding this device now has, when it changed while connected.
public sealed class BrandHashMsg
{
    public string Hash { get; set; } = "";
}

/// Asking for a technician. Screenshot is a JPEG (base64 in the JSON), or null.
public sealed class CallRequestMsg
{
    public string Name { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Details { get; set; } = "";
    public string Email { get; set; } = "";
    public byte[]? Screenshot { get; set; }
}

public sealed class CancelCallMsg { }

public sealed class ChatSendMsg
{
    public string From { get; set; } = "";
    public string Text { get; set; } = "";
}

/// Unattended access on or off; Minutes is how long it stays on, 0 for no end.
public sealed class SetUnattendedMsg
{
    public bool On { get; set; }
    public int Minutes { get; set; }
}

/// The unattended password; "" removes it.
public sealed class SetUnattendedPasswordMsg
{
    public string Password { get; set; } = "";
}

/// A one-time code for somebody outside the company; For says who it is for.
public sealed class OutsiderCodeRequestMsg
{
    public string For { get; set; } = "";
}

public sealed class OutsiderCodeCancelMsg { }

/// The customer's answer to "may the technician hear you?".
public sealed class VoiceMicAnswerMsg
{
    public bool Allow { get; set; }
}

public sealed class ClientUninstallingMsg { }

/// This program is going away on purpose (Exit), not dropping.
public sealed class ClosingMsg { }

// ---- Server -> device ------------------------------------------------------------------------

/// The server took the hello: the device is connected.
public sealed class WelcomeMsg { }

/// The server will not serve this device; Reason is a sentence for the customer.
public sealed class RefusedMsg
{
    public string Reason { get; set; } = "";
}

public sealed class UnattendedStateMsg
{
    public bool On { get; set; }
    /// When it switches itself off; null for no end.
    public DateTimeOffset? UntilUtc { get; set; }
    public bool HasPassword { get; set; }
    /// Why the last password asked for was not taken, "" when it was (or none was asked for).
    public string PasswordProblem { get; set; } = "";
    public bool AgentOnline { get; set; }
    public bool AwaitingConfirm { get; set; }
}

/// Whether one-time codes are allowed here, and who the live code is for ("" for none).
public sealed class OutsiderStateMsg
{
    public bool Allowed { get; set; }
    public string LiveFor { get; set; } = "";
}

/// A one-time code (Code, nine digits), or why none was made (Error).
public sealed class OutsiderCodeMsg
{
    public string Error { get; set; } = "";
    public string Code { get; set; } = "";
    public string For { get; set; } = "";
    public DateTime? ExpiresUtc { get; set; }
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CallStatus { Ringing, Accepted, Cancelled, Ended }

public sealed class CallInfo
{
    public CallStatus Status { get; set; }
    public string AcceptedBy { get; set; } = "";
}

public sealed class CallUpdateMsg
{
    public CallInfo Call { get; set; } = new();
}

/// A chat line: a technician's, or the customer's own coming back (FromTech false).
public sealed class ChatMsg
{
    public bool FromTech { get; set; }
    public string From { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTimeOffset Ts { get; set; }
}

/// A technician is connecting: start the Host with this session and token.
public sealed class StartSessionMsg
{
    public string SessionId { get; set; } = "";
    public string HostToken { get; set; } = "";
    public string TechnicianName { get; set; } = "";
    public string VisitorCompany { get; set; } = "";
    public bool AskConsent { get; set; }
    public bool ShowNotice { get; set; }
}

public sealed class SessionStateMsg
{
    public string SessionId { get; set; } = "";
    public bool Active { get; set; }
    /// The technician's connection dropped and the session is waiting for it.
    public bool Held { get; set; }
    /// The technician is listening to this computer's sound.
    public bool Listening { get; set; }
    public string TechnicianName { get; set; } = "";
}

public sealed class AudioStatusMsg
{
    public bool Listening { get; set; }
    public string Error { get; set; } = "";
}

/// A file the technician sent to this computer or took from it.
public sealed class FileActivityMsg
{
    public bool ToComputer { get; set; }
    public string Name { get; set; } = "";
    /// Where it was saved, or where it came from.
    public string Folder { get; set; } = "";

    public string Describe(string tech)
    {
        var who = string.IsNullOrWhiteSpace(tech) ? "The technician" : tech;
        var where = Folder.Length == 0 ? "" : (ToComputer ? " It was saved in " : " It came from ") + Folder + ".";
        return (ToComputer ? $"{who} sent the file {Name} to this computer." : $"{who} copied the file {Name} from this computer.") + where;
    }
}

public sealed class RecordingStateMsg
{
    public bool On { get; set; }
    public string By { get; set; } = "";
}

/// Somebody with a one-time code connected (or left).
public sealed class OutsiderJoinedMsg
{
    /// Who the code was for.
    public string Name { get; set; } = "";
    public bool Left { get; set; }

    public string Describe()
    {
        var who = string.IsNullOrWhiteSpace(Name) ? "The person you gave a code to" : Name;
        return Left
            ? $"{who} has disconnected. The code cannot be used again."
            : $"{who} has connected to this computer with the code you gave them.";
    }
}

/// A technician talking through the speakers; Mic is asking, on, declined or unavailable.
public sealed class VoiceStateMsg
{
    public bool Call { get; set; }
    public string Technicians { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Mic { get; set; } = "";
}

public sealed class SessionEndedMsg
{
    public string SessionId { get; set; } = "";
}

/// The company's branding as it now is; Hash names this version of it. LogoData is the logo
/// file's bytes (saved under Look.Logo), or null when there is none.
public sealed class BrandingMsg
{
    public string Hash { get; set; } = "";
    public Branding Look { get; set; } = new();
    public byte[]? LogoData { get; set; }
}

// ---- Agent service: server <-> agent --------------------------------------------------------

/// Server -> agent: a system action for this computer; the agent does "ctrl_alt_del" only.
public sealed class SysActionMsg
{
    public string Action { get; set; } = "";
}

/// Agent -> server: how a system action went.
public sealed class SysActionResultMsg
{
    public string Action { get; init; } = "";
    public bool Ok { get; set; }
    public string Detail { get; set; } = "";
}

/// Server -> agent: the monthly health check on or off; BaseUrl is where an installed one reports.
public sealed class HealthCheckWantMsg
{
    public bool On { get; set; }
    public string BaseUrl { get; set; } = "";
}

/// Agent -> server: whether the health check is installed here, and what happened.
public sealed class HealthCheckStatusMsg
{
    public bool Installed { get; set; }
    public string Note { get; set; } = "";
}

/// Server -> agent: this computer was removed from the company's list.
public sealed class RemovedMsg
{
    public string Reason { get; set; } = "";
}

/// Server -> agent: a newer agent. Url (on the server) is a zip of the new revision's files, and
/// Sha256 the hex SHA-256 of that zip.
public sealed class UpdateOfferMsg
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// Agent -> server: where an update has got to (downloading, refused, unpacked, applying, failed,
/// and the apply step's result: installed is the only success).
public sealed class UpdateReportMsg
{
    public string Version { get; init; } = "";
    public string Step { get; init; } = "";
    public string Detail { get; init; } = "";
}

/// The wire format: every WebSocket text frame is one JSON object, {"type":"<name>", ...fields}.
public static class Wire
{
    private static readonly (string Name, Type Type)[] Table =
    {
        ("hello", typeof(HelloMsg)),
        ("brandHash", typeof(BrandHashMsg)),
        ("callRequest", typeof(CallRequestMsg)),
        ("cancelCall", typeof(CancelCallMsg)),
        ("chatSend", typeof(ChatSendMsg)),
        ("setUnattended", typeof(SetUnattendedMsg)),
        ("setUnattendedPassword", typeof(SetUnattendedPasswordMsg)),
        ("outsiderCodeRequest", typeof(OutsiderCodeRequestMsg)),
        ("outsiderCodeCancel", typeof(OutsiderCodeCancelMsg)),
        ("voiceMicAnswer", typeof(VoiceMicAnswerMsg)),
        ("clientUninstalling", typeof(ClientUninstallingMsg)),
        ("closing", typeof(ClosingMsg)),
        // Agent service
        ("sysAction", typeof(SysActionMsg)),
        ("sysActionResult", typeof(SysActionResultMsg)),
        ("healthCheckWant", typeof(HealthCheckWantMsg)),
        ("healthCheckStatus", typeof(HealthCheckStatusMsg)),
        ("removed", typeof(RemovedMsg)),
        ("updateOffer", typeof(UpdateOfferMsg)),
        ("updateReport", typeof(UpdateReportMsg)),
        ("welcome", typeof(WelcomeMsg)),
        ("refused", typeof(RefusedMsg)),
        ("unattendedState", typeof(UnattendedStateMsg)),
        ("outsiderState", typeof(OutsiderStateMsg)),
        ("outsiderCode", typeof(OutsiderCodeMsg)),
        ("callUpdate", typeof(CallUpdateMsg)),
        ("chat", typeof(ChatMsg)),
        ("startSession", typeof(StartSessionMsg)),
        ("sessionState", typeof(SessionStateMsg)),
        ("audioStatus", typeof(AudioStatusMsg)),
        ("fileActivity", typeof(FileActivityMsg)),
        ("recordingState", typeof(RecordingStateMsg)),
        ("outsiderJoined", typeof(OutsiderJoinedMsg)),
        ("voiceState", typeof(VoiceStateMsg)),
        ("sessionEnded", typeof(SessionEndedMsg)),
        ("branding", typeof(BrandingMsg)),
        ("hostHello", typeof(HostHelloMsg)),
        ("hostWelcome", typeof(HostWelcomeMsg)),
        ("consentAnswer", typeof(ConsentAnswerMsg)),
        ("consentWithdrawn", typeof(ConsentWithdrawnMsg)),
        ("monitors", typeof(MonitorsMsg)),
        ("captureError", typeof(CaptureErrorMsg)),
        ("frameAck", typeof(FrameAckMsg)),
        ("fileOffer", typeof(FileOfferMsg)),
        ("fileDone", typeof(FileDoneMsg)),
        ("fileFetch", typeof(FileFetchMsg)),
        ("fileListRequest", typeof(FileListRequestMsg)),
        ("fileList", typeof(FileListMsg)),
        ("audioDiagnosticsRequest", typeof(AudioDiagnosticsRequestMsg)),
        ("audioDevices", typeof(AudioDevicesMsg)),
        ("selectionRequest", typeof(SelectionRequestMsg)),
        ("selection", typeof(SelectionMsg)),
    };

    public static string NameOf(Type t) =>
        Table.FirstOrDefault(e => e.Type == t).Name ?? throw new ArgumentException("Not a wire message: " + t.Name);

    public static Type? TypeOf(string name) =>
        Table.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Type;

    public static string Encode(object msg)
    {
        var body = JsonSerializer.Serialize(msg, msg.GetType(), Json.Options);
        var head = "{\"type\":" + JsonSerializer.Serialize(NameOf(msg.GetType()));
        return body == "{}" ? head + "}" : head + "," + body.Substring(1);
    }

    /// The message in a frame, or null when it is not one this side knows.
    public static object? Decode(string frame)
    {
        using var doc = JsonDocument.Parse(frame);
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String
            || TypeOf(type.GetString()!) is not { } t)
            return null;
        return doc.RootElement.Deserialize(t, Json.Options);
    }
}

// ---- Host <-> server: one support session's link ---------------------------------------------
// The Host (RemoteSupport.Host.exe) opens {wsBase}/ws/host, says which session it is for and the
// token it was handed (HostHelloMsg), and is welcomed or refused. Text frames carry these messages
// in the same wire format; binary frames carry pictures and file pieces (Bin).

/// The base of the messages the Host sends and takes.
public abstract class Msg { }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConsentAnswer { Allowed, Declined, TimedOut, Withdrawn }

/// The Host's first message: the session it serves and the token the server gave for it.
public sealed class HostHelloMsg : Msg
{
    public string SessionId { get; set; } = "";
    public string Token { get; set; } = "";
}

/// The server took the Host; ConsentSeconds is how long the consent question stands (0: its default).
public sealed class HostWelcomeMsg : Msg
{
    public int ConsentSeconds { get; set; }
}

/// What the person at the computer answered; FilesAllowed is the visitor's file box.
public sealed class ConsentAnswerMsg : Msg
{
    public ConsentAnswer Answer { get; set; }
    public bool FilesAllowed { get; set; }
}

/// The technician stopped asking: the consent question is taken away.
public sealed class ConsentWithdrawnMsg : Msg { }

public sealed class MonitorInfo
{
    public int Index { get; set; }
    public bool Primary { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// The screens of the computer; Capture names the capture in use.
public sealed class MonitorsMsg : Msg
{
    public List<MonitorInfo> Monitors { get; set; } = new();
    public string Capture { get; set; } = "";
}

/// The screen could not be captured, and why.
public sealed class CaptureErrorMsg : Msg
{
    public string Error { get; set; } = "";
}

/// The viewer has taken in Frames picture frames, counting from the start of the session.
public sealed class FrameAckMsg : Msg
{
    public long Frames { get; set; }
}

/// A file on its way, in either direction; its pieces follow as Bin.FileChunk frames.
public sealed class FileOfferMsg : Msg
{
    public string FileId { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    /// The folder to save it in on the computer; empty for the user's Downloads.
    public string? TargetDir { get; set; }
}

public sealed class FileDoneMsg : Msg
{
    public string FileId { get; set; } = "";
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? SavedPath { get; set; }
}

/// The technician wants a file from the computer; it comes back under FileId.
public sealed class FileFetchMsg : Msg
{
    public string FileId { get; set; } = "";
    public string Path { get; set; } = "";
}

/// A folder to list; empty, "\" or "/" for the drives.
public sealed class FileListRequestMsg : Msg
{
    public string Path { get; set; } = "";
}

public sealed class FileEntry
{
    public string Name { get; set; } = "";
    public bool IsDir { get; set; }
    public long Size { get; set; }
    public DateTime Modified { get; set; }
}

public sealed class FileListMsg : Msg
{
    public string Path { get; set; } = "";
    public List<FileEntry> Entries { get; set; } = new();
    public string? Error { get; set; }
}

public sealed class AudioDiagnosticsRequestMsg : Msg { }

public sealed class AudioDeviceInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Adaptor { get; set; } = "";
    public string State { get; set; } = "";
    public string Error { get; set; } = "";
    public bool IsCapture { get; set; }
    public bool IsDefaultConsole { get; set; }
    public bool IsDefaultMultimedia { get; set; }
    public bool IsDefaultCommunications { get; set; }
    public bool Muted { get; set; }
    public int VolumePercent { get; set; }
}

public sealed class AudioAppSession
{
    public int Pid { get; set; }
    public string State { get; set; } = "";
    public bool IsSystemSounds { get; set; }
    public string Name { get; set; } = "";
    public int VolumePercent { get; set; }
    public bool Muted { get; set; }
}

/// The computer's sound: its audio services, endpoints and the apps playing.
public sealed class AudioDevicesMsg : Msg
{
    public List<string> Services { get; set; } = new();
    public List<AudioDeviceInfo> Devices { get; set; } = new();
    public List<AudioAppSession> Apps { get; set; } = new();
    public string Error { get; set; } = "";
}

public sealed class SelectionRequestMsg : Msg { }

/// The files selected in the front Explorer window or on the desktop, or Why there are none.
public sealed class SelectionMsg : Msg
{
    public string Where { get; set; } = "";
    public string Folder { get; set; } = "";
    public List<string> Paths { get; set; } = new();
    public string Why { get; set; } = "";
}

/// The Host's binary frames: one kind byte, then little-endian fields.
/// 1 file piece: id (length-prefixed UTF-8), offset (8 bytes), data.
/// 2 JPEG tiles: monitor, count, then per tile x, y, w, h, length, JPEG (4 bytes each but the JPEG).
/// 3 H.264 video: monitor, key frame (1 byte), data.
public static class Bin
{
    public const byte KindFileChunk = 1, KindTiles = 2, KindVideo = 3;

    public static byte[] FileChunk(string fileId, long offset, ReadOnlySpan<byte> data)
    {
        var id = System.Text.Encoding.UTF8.GetBytes(fileId);
        var frame = new byte[2 + id.Length + 8 + data.Length];
        frame[0] = KindFileChunk;
        frame[1] = (byte)id.Length;
        id.CopyTo(frame, 2);
        BitConverter.GetBytes(offset).CopyTo(frame, 2 + id.Length);
        data.CopyTo(frame.AsSpan(10 + id.Length));
        return frame;
    }

    /// A FileChunk frame's parts, or null when the frame is not one.
    public static (string FileId, long Offset, ReadOnlyMemory<byte> Data)? ReadFileChunk(byte[] frame)
    {
        if (frame.Length < 10 || frame[0] != KindFileChunk || frame.Length < 10 + frame[1]) return null;
        var id = System.Text.Encoding.UTF8.GetString(frame, 2, frame[1]);
        return (id, BitConverter.ToInt64(frame, 2 + frame[1]), frame.AsMemory(10 + frame[1]));
    }

    public static byte[] Tiles(int monitor, List<(int x, int y, int w, int h, byte[] jpeg)> tiles)
    {
        using var s = new MemoryStream();
        using var w = new BinaryWriter(s);
        w.Write(KindTiles); w.Write(monitor); w.Write(tiles.Count);
        foreach (var t in tiles) { w.Write(t.x); w.Write(t.y); w.Write(t.w); w.Write(t.h); w.Write(t.jpeg.Length); w.Write(t.jpeg); }
        w.Flush();
        return s.ToArray();
    }

    public static byte[] Video(int monitor, bool keyFrame, byte[] data)
    {
        var frame = new byte[6 + data.Length];
        frame[0] = KindVideo;
        BitConverter.GetBytes(monitor).CopyTo(frame, 1);
        frame[5] = (byte)(keyFrame ? 1 : 0);
        data.CopyTo(frame, 6);
        return frame;
    }
}
