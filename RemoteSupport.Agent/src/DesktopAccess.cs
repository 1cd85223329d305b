/*
 * Handles a remote support agent's sign-in handover, frame streaming, support window and clipboard
 * checks. SignInTrace buffers capped JSON-lines diagnostics for one sign-in attempt. It writes
 * them to a size-rotated log once Complete and Save are called. SignInTransition polls session
 * snapshots until the target session unlocks, times out, loses permission or is cancelled, and
 * records a Reason for each outcome. Captured frames are copied with FramePixels, skipped by
 * FrameChanges when unchanged, and timed by StreamCapture. UacDesktop reads session logon data and
 * attaches the calling thread to a desktop, with UacPolicy judging the bytes and desktop names.
 */
namespace RemoteSupport.Agent;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Each sign-in attempt gets its own instance; records accumulate in memory and nothing touches
/// disk until Complete builds the text and Save appends it.
/// </summary>
internal sealed class SignInTrace
{

    internal const int MaximumRecords=64;
    /// <summary>
    /// Save rotates the log before an append that would push it past this size (128 KiB).
    /// </summary>
    internal const long MaximumFileBytes=131_072L;
    /// <summary>
    /// Static, so Save calls from every instance in the process are serialised on the same log
    /// files.
    /// </summary>
    static readonly object FileGate=new();
    int _target;
    readonly Func<long> _clock;readonly long _started;
    readonly StringBuilder _lines;
    SessionSnapshot?_lastSnapshot;
    SessionQueryDetails?_lastDetails;
    bool _sampled;
    string?_lastDestinations;
    int _count;

    public SignInTrace(int target,Func<long>?clock=null)
    {
        // Elapsed times are _clock() minus _started, so a supplied clock must be the same
        // monotonic source for every call; the default is Environment.TickCount64.
        _target=target;_clock=clock??(()=>Environment.TickCount64);_started=(clock??(()=>Environment.TickCount64))();
        _lines=new StringBuilder();
    }

    void Add(object record)
    {
        // _count keeps rising past the cap so Complete can set recordsTruncated; for example 70
        // calls store 64 lines and leave _count at 70.
        if(_count++<MaximumRecords)_lines.AppendLine(JsonSerializer.Serialize(record));
    }

    internal void Note(SignInTraceEvent kind,string?stage=null,int? code=null,
        string?helperReason=null,string?check=null)
    {
        // Stage and check pass through SignInFailure's normalisers and helperReason through
        // SafeHelperReason, so the record holds only those processed values.
        Add(new{elapsedMilliseconds=_clock()-_started,
            event_=kind.ToString(),
            stage=stage is null?null:SignInFailure.Normalise(stage),
            code,
            helperReason=helperReason is null?null:SafeHelperReason(helperReason),
            check=SignInFailure.NormaliseCheck(check)});
    }

    internal void State(SessionSnapshot?current,SessionQueryDetails details)
    {
        // Records only when the snapshot or details differ from the last recorded pair by ==; the
        // first call always records because _sampled starts false.
        if(_sampled&&current==_lastSnapshot&&details==_lastDetails)return;
        _sampled=true;_lastSnapshot=current;_lastDetails=details;
        Add(new{elapsedMilliseconds=_clock()-_started,event_="WindowsState",
            current,details});
    }

    internal void Destinations(bool baseline,
        System.Collections.Generic.IReadOnlyList<SessionSnapshot>? sessions,
        int companion,DestinationReason reason)
    {
        // At most 16 sessions are listed while totalSessions keeps the full count; the serialised
        // payload doubles as a key so identical consecutive reports are dropped.
        var payload=new{baseline,sessions=sessions?.Take(16).ToArray(),
            totalSessions=sessions?.Count,companionAccounts=companion,
            reason=reason.ToString()};
        var key=JsonSerializer.Serialize(payload);
        if(key==_lastDestinations)return;
        _lastDestinations=key;
        Add(new{elapsedMilliseconds=_clock()-_started,
            event_="DesktopDestination",payload});
    }

    static string SafeHelperReason(string value)
    {
        // Any reason outside this fixed list is logged as "unknown".
        return value is "desktop_unlocked" or "desktop_transition" or
            "desktop_unavailable" or "connection_failed" or "user_stopped" or
            "lease_expired" or "display_changed" or "capture_failed" or
            "agent_error"?value:"unknown";
    }

    /// <summary>
    /// Output is a header line, the buffered records, then a Completed line carrying the last
    /// sampled snapshot and details; it ends with a newline so successive attempts stay
    /// line-separated in the appended log.
    /// </summary>
    internal string Complete(bool unlocked,bool prevented,
        bool cancelled,bool allowed,bool confirmedBeforeExit,
        SignInTransitionReason? reason,SignInFailure failure,
        int? destinationSession=null)
    {
        var version=typeof(SignInTrace).Assembly.GetName().Version;
        var header=JsonSerializer.Serialize(new{event_="SignInAttempt",
            recordedAt=DateTimeOffset.UtcNow,appVersion=version?.ToString(),
            windowsVersion=Environment.OSVersion.Version.ToString(),
            targetSession=_target});
        var result=JsonSerializer.Serialize(new{event_="Completed",
            elapsedMilliseconds=_clock()-_started,
            unlocked,prevented,cancelled,allowed,
            confirmedBeforeExit,reason=reason?.ToString(),failure,
            destinationSession,initial=_lastSnapshot,details=_lastDetails,
            recordsTruncated=_count>MaximumRecords});
        return header+"\n"+_lines?.ToString()+result+"\n";
    }

    /// <summary>
    /// Does nothing when the directory is absent, and every exception is swallowed so a logging
    /// failure never propagates to the sign-in flow.
    /// </summary>
    internal static void Save(string directory,string contents)
    {
        try
        {
            if(!Directory.Exists(directory))return;
            lock(FileGate)
            {
                var path=Path.Combine(directory,"sign-in-transition.log");
                // Rotation replaces any older previous log; for example 130,000 existing bytes
                // plus 2,000 new exceeds 131,072, so the file is moved and the new text starts a
                // fresh log.
                if(File.Exists(path)&&
                    new FileInfo(path).Length+Encoding.UTF8.GetByteCount(contents)>
                    MaximumFileBytes)
                    File.Move(path,Path.Combine(directory,
                        "sign-in-transition.previous.log"),true);
                File.AppendAllText(path,contents,Encoding.UTF8);
            }
        }
        catch{}
    }
}

/// <summary>
/// Decides, from repeated session snapshots, whether the target session has unlocked within its
/// deadline; Reason always reflects the latest decision.
/// </summary>
sealed class SignInTransition
{
    int _session;long _started;long _timeout;

    /// <summary>
    /// Observe rejects any deadline above this, so 30 seconds is the ceiling for every instance.
    /// </summary>
    internal const long TimeoutMilliseconds=30000;
    internal const long LegacyTimeoutMilliseconds=5000;
    /// <summary>Session of the new logon, which can differ from the prevention target after a reconnect.</summary>
    int? _destinationSession;

    public SignInTransition(int session,long started,long timeout=TimeoutMilliseconds)
    {_session=session;_started=started;_timeout=timeout;}

    internal SignInTransitionReason Reason{get;private set;}
    /// <summary>
    /// Stays the target session unless ConfirmAsync accepted an unlocked session reported by the
    /// destination probe.
    /// </summary>
    internal int DestinationSession=>_destinationSession??_session;

    SignInTransitionResult Decide(SignInTransitionResult result,
        SignInTransitionReason reason)
    {Reason=reason;return result;}

    /// <summary>
    /// Snapshots in states 1, 2 and 9 count as connecting, so Observe does not treat them as a
    /// disconnect.
    /// </summary>
    static bool Connecting(SessionSnapshot current)=>current.State is 1 or 2 or 9;
    /// <summary>
    /// True only for an active session whose error is a Win32Exception with a stage and code that
    /// IsNotice accepts; a non-Win32 error yields a null code and then fails the final type check.
    /// </summary>
    internal static bool IsCandidate(bool active,string stage,Exception error)
    {
        var notice=active&&IsNotice(stage,(error as Win32Exception)?.NativeErrorCode);
        return notice&&error is Win32Exception;
    }
    internal static bool IsNotice(string stage,int? code)
    {
        // Example: ("screen_capture",5) and ("desktop_check",null) are notices, while
        // ("desktop_check",5) and ("screen_capture",1) are not.
        var expected=code is 0 or 5;
        return (expected&&stage is "keyboard_input" or "pointer_input" or "input_release" or
            "screen_capture")||(stage=="desktop_check"&&code is null);
    }

    /// <summary>
    /// Checks run in a fixed order, so a session change or disconnect wins over a timeout; a null
    /// snapshot skips the identity and connection checks. Example: started 1000, timeout 30000, now
    /// 31000 gives TimedOut.
    /// </summary>
    internal SignInTransitionResult Observe(long now,bool allowed,SessionSnapshot? current)
    {
        if(!allowed)return Decide(SignInTransitionResult.Stopped,
            SignInTransitionReason.PermissionLost);
        if(_session<=0)return Decide(SignInTransitionResult.Stopped,
            SignInTransitionReason.InvalidTarget);
        if(now<_started)return Decide(SignInTransitionResult.Stopped,
            SignInTransitionReason.InvalidClock);
        // The deadline must lie in 1..30000 ms; zero, negative or larger values stop at once.
        if(_timeout<=0||_timeout>TimeoutMilliseconds)return Decide(
            SignInTransitionResult.Stopped,SignInTransitionReason.InvalidDeadline);
        if(current is not null&&current.Id!=_session)return Decide(
            SignInTransitionResult.Stopped,SignInTransitionReason.SessionChanged);
        if(current is not null&&!current.Connected&&!Connecting(current))
            return Decide(SignInTransitionResult.Stopped,
            SignInTransitionReason.Disconnected);
        if(now-_started>=_timeout)return Decide(SignInTransitionResult.TimedOut,
            SignInTransitionReason.TimedOut);
        return DesktopHandover.Unlocked(_session,current)
            ?Decide(SignInTransitionResult.Unlocked,SignInTransitionReason.Confirmed)
            :Decide(SignInTransitionResult.Waiting,SignInTransitionReason.Pending);
    }

    /// <summary>
    /// Synchronous poller: pump runs before each read, and each pass sleeps 50 ms by default until
    /// Observe leaves Waiting.
    /// </summary>
    internal SignInTransitionResult Wait(Func<bool> allowed,Func<SessionSnapshot?> read,
        Action pump,Func<long>? ticks=null,Action? delay=null)
    {
        ticks??=()=>Environment.TickCount64;
        delay??=()=>Thread.Sleep(50);
        while(true)
        {
            pump();var current=read();
            var status=Observe(ticks(),allowed(),current);
            // allowed is asked again so a permission withdrawn after Observe still turns an unlock
            // into PermissionLost.
            if(status==SignInTransitionResult.Unlocked&&!allowed())return
                    Decide(SignInTransitionResult.Stopped,
                        SignInTransitionReason.PermissionLost);
            if(status!=SignInTransitionResult.Waiting)return status;
            delay();
        }
    }

    /// <summary>
    /// Returns true only for an unlocked outcome; cancellation and permission are checked before
    /// each read and again once a final status is reached.
    /// </summary>
    internal async Task<bool> ConfirmAsync(Func<bool> allowed,Func<SessionSnapshot?> read,
        CancellationToken stop,Func<long>? ticks=null,
        Func<CancellationToken,Task>? delay=null,bool confirmedBeforeExit=false,
        Func<SessionSnapshot,DestinationObservation>? destination=null)
    {
        ticks??=()=>Environment.TickCount64;
        delay??=token=>Task.Delay(50,token);
        bool firstRead=true;
        try
        {
        while(true)
        {
            if(stop.IsCancellationRequested)
            {Reason=SignInTransitionReason.Cancelled;return false;}
            if(!allowed())
            {Reason=SignInTransitionReason.PermissionLost;return false;}
            var current=read();
            // When unlock was confirmed before exit, the target showing locked or without a user
            // ends with Relocked before Observe runs.
            if(confirmedBeforeExit&&current is not null&&current.Id==_session)
            {
                if(current.Locked==true||!current.HasUser)
                {Reason=SignInTransitionReason.Relocked;return false;}
            }
            var status=Observe(ticks(),true,current);
            // The destination probe runs only while unlock is unconfirmed, and only when the
            // target is still waiting or has disconnected.
            if(!confirmedBeforeExit&&destination is not null)
            {
                if(status==SignInTransitionResult.Waiting||
                    Reason==SignInTransitionReason.Disconnected)
                {
                    var observed=destination(current);
                    var destinationAttempt=observed.MayWait;
                    if(destinationAttempt)
                    {
                        // Re-observing with a null snapshot repeats only the permission, clock,
                        // deadline and timeout checks, so a disconnected target can become Waiting
                        // and the destination's unlocked session can then be taken.
                        status=Observe(ticks(),true,null);
                        if(status==SignInTransitionResult.Waiting&&
                            observed.Target is{}destinationTarget&&DesktopHandover.Unlocked(
                            destinationTarget.Id,destinationTarget))
                        {
                            // Recorded so DestinationSession reports the reassigned session
                            // instead of the prevention target.
                            _destinationSession=destinationTarget.Id;
                            status=Decide(SignInTransitionResult.Unlocked,
                                SignInTransitionReason.SessionReassigned);
                        }
                    }
                }
            }
            // On the first pass only, a deadline that has already passed does not override a
            // snapshot showing the target unlocked when unlock was confirmed before exit.
            if(firstRead&&confirmedBeforeExit&&status==SignInTransitionResult.TimedOut&&
                DesktopHandover.Unlocked(_session,current))
                status=Decide(SignInTransitionResult.Unlocked,
                    SignInTransitionReason.Confirmed);
            if(status!=SignInTransitionResult.Waiting)
            {
                // Re-read cancellation and permission after the final snapshot.
                if(stop.IsCancellationRequested)
                {Reason=SignInTransitionReason.Cancelled;return false;}
                if(!allowed())
                {Reason=SignInTransitionReason.PermissionLost;return false;}
                return status==SignInTransitionResult.Unlocked;
            }
            firstRead=false;
            // A cancellation raised inside delay is caught below and reported as Cancelled; an
            // OperationCanceledException while stop is not requested propagates.
            await delay(stop);
        }
        }
        catch(OperationCanceledException) when (stop.IsCancellationRequested)
        {Reason=SignInTransitionReason.Cancelled;return false;}
    }
}

/// <summary>
/// Copies a captured frame into a tightly packed buffer, dropping row padding; the checked product
/// makes an overflowing size throw OverflowException.
/// </summary>
static class FramePixels
{
    internal static void Copy(IntPtr source,int stride,int rowBytes,
        int height,byte[] destination)
    {
        if(source==IntPtr.Zero||rowBytes<=0||height<=0||Math.Abs((long)stride)<rowBytes||
            destination.Length!=checked(rowBytes*height))
            throw new InvalidDataException("Invalid captured pixel layout.");
        // Contiguous rows copy in one call; otherwise each row is copied, e.g. rowBytes 4000,
        // stride 4096: row 2 reads at source+8192 into offset 8000, and a negative stride walks
        // backwards from source.
        if(stride==rowBytes)
        {
            Marshal.Copy(source,destination,0,destination.Length);return;
        }
        for(var row=0;row<height;row++)
            checked{Marshal.Copy(IntPtr.Add(source,row*stride),
                destination,row*rowBytes,rowBytes);}
    }
}

/// <summary>
/// Changed returns false only for pixels identical to the last sent frame within 2000 ms; the first
/// call always returns true because _sent starts at long.MinValue, and an unchanged frame is sent
/// again after 2000 ms.
/// </summary>
sealed class FrameChanges
{
    byte[] _previous=Array.Empty<byte>();
    long _sent=long.MinValue;
    internal bool Changed(ReadOnlySpan<byte> pixels,long now)
    {
        if(_previous.Length==pixels.Length&&pixels.SequenceEqual(_previous)&&
            _sent!=long.MinValue&&now-_sent<2000)return false;
        // The stored copy is reallocated only when the frame size changes.
        if(_previous.Length!=pixels.Length)_previous=new byte[pixels.Length];
        pixels.CopyTo(_previous);_sent=now;return true;
    }
}

/// <summary>
/// Report returns null until 2000 ms have passed since the last report, then resets Skipped and the
/// CPU baseline; the timing fields are set by the caller.
/// </summary>
sealed class StreamCapture
{
    internal readonly FrameChanges Changes=new();
    internal byte[] Pixels=Array.Empty<byte>();
    internal double CaptureMs,EncodeMs,SendMs;internal int Skipped;
    long _reported=Environment.TickCount64;
    TimeSpan _cpu=CpuTime();
    static TimeSpan CpuTime(){using var current=Process.GetCurrentProcess();
        return current.TotalProcessorTime;}
    internal object? Report(double rtt)
    {
        var now=Environment.TickCount64;if(now-_reported<2000)return null;
        using var current=Process.GetCurrentProcess();var total=current.TotalProcessorTime;
        // Every field is clamped; cpuPercent is CPU time over wall time per core, e.g. 400 ms CPU
        // over 2000 ms on 4 cores gives 5.
        var payload=new{type="stream_stats",
            captureMs=Math.Clamp(CaptureMs,0,60000),
            encodeMs=Math.Clamp(EncodeMs,0,60000),
            sendMs=Math.Clamp(SendMs,0,60000),rttMs=Math.Clamp(rtt,0,60000),
            skippedFrames=Math.Min(Skipped,60000),
            cpuPercent=Math.Clamp((total-_cpu).TotalMilliseconds/(now-_reported)/
                Environment.ProcessorCount*100,0,100)};
        _cpu=total;_reported=now;Skipped=0;return payload;
    }
}

/// <summary>
/// Builds the support page: a header, a 68/32 two-column table with the main stack and a device
/// card, and a resize rule that collapses the side column.
/// </summary>
sealed class SupportLayout
{
    internal readonly Panel Scroll;internal readonly UiStack Main;
    internal readonly Label State=DesktopUi.Label("Not sharing",12,true);
    internal readonly Label StateDescription=DesktopUi.Label(
        "Your screen is private until you approve your technician.",9.5f);
    internal SupportLayout(Control parent,bool unattended=false)
    {
        // Scrolling is enabled only in unattended mode, and high-contrast mode uses the system
        // window colour instead of the brand colour.
        Scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=unattended,Padding=new Padding(20),
            BackColor=SystemInformation.HighContrast?SystemColors.Window:Brand.Ivory};
        parent.Controls.Add(Scroll);
        var page=new UiStack();Scroll.Controls.Add(page);
        page.Add(DesktopUi.Header(unattended?"UNATTENDED ACCESS":"CUSTOMER SUPPORT"),18);
        var columns=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Top,ColumnCount=2,
            Margin=Padding.Empty,BackColor=Color.Transparent};
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,68));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,32));
        Main=new UiStack{Margin=new Padding(0,0,26,0)};var side=new UiStack{Margin=Padding.Empty};
        columns.Controls.Add(Main,0,0);columns.Controls.Add(side,1,0);
        page.Add(columns);
        var device=new UiCard();
        device.Add(DesktopUi.Label("YOUR DEVICE",9,true),16);
        device.Add(DesktopUi.Label(Environment.MachineName,13,true),6);
        var user=DesktopUi.Label(Environment.UserName,10);user.ForeColor=DesktopUi.Muted;device.Add(user,6);
        device.Add(DesktopUi.Label("Windows · "+RuntimeInformation.OSArchitecture,9),22);
        device.Add(DesktopUi.Label("CONNECTION STATUS",9,true),10);
        State.ForeColor=DesktopUi.Green;
        device.Add(State,7);
        StateDescription.ForeColor=DesktopUi.Muted;device.Add(StateDescription);
        side.Add(device);
        Scroll.SizeChanged+=(_,_)=>{
            // Integer arithmetic scales the 900-pixel breakpoint by DPI, e.g. 1350 at 144 DPI;
            // below it the side card is hidden and the main column takes full width.
            var narrow=Scroll.ClientSize.Width<900*parent.DeviceDpi/96;
            columns.SuspendLayout();side.Visible=!narrow;
            columns.ColumnStyles[0].Width=narrow?100:68;
            columns.ColumnStyles[1].Width=narrow?0:32;
            Main.Margin=narrow?Padding.Empty:new Padding(0,0,22,0);columns.ResumeLayout(true);
        };
    }

    internal static void Window(Form form,bool unattended=false)
    {
        DesktopUi.Window(form,unattended?"AlviLor Agent":"AlviLor Support",980,700);
        form.MinimumSize=new Size(780,720);
        form.MaximizeBox=true;
    }
    internal static Control Steps()
    {
        var label=DesktopUi.Label("01  Share code    →    02  Approve access    →    03  Get help",
            9,true);label.ForeColor=DesktopUi.Green;return label;
    }
    /// <summary>
    /// Returns a button whose click opens a details dialog with the given text plus a fixed summary
    /// line.
    /// </summary>
    internal static Control Privacy(string text)
    {
        var details=DesktopUi.Button("Privacy & permissions",ButtonKind.Quiet);
        details.Click+=(_,_)=>DesktopUi.Details(details.FindForm(),"Your privacy comes first",
            text+"\r\n\r\nEncrypted connection · Temporary access · Your approval");
        return details;
    }
}

static class TextClipboard
{
    internal const int MaxBytes=65536;
    /// <summary>
    /// Exactly 43 characters from A-Z, a-z, 0-9, underscore and hyphen; \A and \z keep a trailing
    /// newline from matching.
    /// </summary>
    internal static bool ValidEpoch(string? value)=>value!=null&&System.Text.RegularExpressions.Regex.IsMatch(value,@"\A[A-Za-z0-9_-]{43}\z");
    internal static string? Error(string text)
    {
        // Null, empty or NUL-containing text is invalid; more than 65,536 UTF-8 bytes is too
        // large, and text the strict encoder cannot encode is invalid_text.
        if(string.IsNullOrEmpty(text)||text.Contains('\0'))return "invalid_text";
        try{return Utf8.GetByteCount(text)>MaxBytes?"too_large":null;}
        catch(EncoderFallbackException){return "invalid_text";}
    }
    /// <summary>
    /// Needs a valid matching epoch, receipt under 4000 ms ago on the tick clock, an expiry
    /// strictly after utc and at most 6 seconds ahead, a positive requestId and action get or set.
    /// Example: utc 100 accepts expires 105 but rejects 107.
    /// </summary>
    internal static bool Permitted(JsonElement message,string? epoch,long received,long now,double utc)
    {
        return ValidEpoch(epoch)&&message.GetProperty("clipboardEpoch").GetString()==epoch&&
            now>=received&&now-received<4000&&message.TryGetProperty("expires",out var expires)&&
            expires.TryGetDouble(out var deadline)&&double.IsFinite(deadline)&&deadline>utc&&deadline<=utc+6&&
            message.TryGetProperty("requestId",out var identity)&&identity.TryGetInt32(out var requestId)&&requestId>0&&
            message.GetProperty("action").GetString() is "get"or"set";
    }
    /// <summary>
    /// No byte-order mark, and the second argument makes invalid text throw instead of being
    /// replaced.
    /// </summary>
    static readonly System.Text.UTF8Encoding Utf8=new(false,true);
}

/// <summary>
/// Wraps WTS and desktop calls; a session counts as unlocked when UacPolicy derives a positive
/// logon value from its queried session data.
/// </summary>
static class UacDesktop
{
    const uint DesktopReadObjects=0x0001;
    const uint DesktopAllAccess=0x01FF;

    [DllImport("wtsapi32.dll",CharSet=CharSet.Unicode)]
    static extern bool WTSQuerySessionInformation(IntPtr server,int session,
        int kind,out IntPtr data,out int bytes);
    [DllImport("wtsapi32.dll")]static extern void WTSFreeMemory(IntPtr data);
    [DllImport("user32.dll",SetLastError=true)]
    static extern IntPtr OpenInputDesktop(uint flags,bool inherit,uint access);
    [DllImport("user32.dll",SetLastError=true)]
    static extern bool SetThreadDesktop(IntPtr desktop);
    [DllImport("user32.dll")]internal static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)]
    static extern bool GetUserObjectInformation(IntPtr desktop,int index,
        StringBuilder text,uint size,out uint needed);
    [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    static extern IntPtr OpenDesktopW(string name,uint flags,bool inherit,uint access);

    internal static bool Unlocked(int session)=>Logon(session)>0;

    internal static long Logon(int session,bool identityOnly=false)
    {
        // A non-positive session or a failed query yields 0, which Unlocked reads as locked.
        if(session<=0||!WTSQuerySessionInformation(IntPtr.Zero,session,25,
            out var address,out var size))return 0;
        try
        {
            // Buffers shorter than 176 bytes yield 0; only the first 176 bytes are parsed, and the
            // finally block frees the WTS buffer on every path.
            if(address==IntPtr.Zero||size<176)return 0;
            var data=new byte[176];
            Marshal.Copy(address,data,0,data.Length);
            return UacPolicy.Logon(data,session,identityOnly);
        }finally{WTSFreeMemory(address);}
    }

    /// <summary>
    /// Gives an empty string unless this process runs in the session, the session is unlocked and
    /// UacPolicy accepts the input desktop's name.
    /// </summary>
    internal static string Current(int session)
    {
        using var helper=Process.GetCurrentProcess();
        if(helper.SessionId!=session||!Unlocked(session))return "";
        var desktop=OpenInputDesktop(0,false,DesktopReadObjects);
        try{return Name(desktop);}
        finally{if(desktop!=IntPtr.Zero)CloseDesktop(desktop);}
    }

    static string Name(IntPtr desktop)
    {
        // 256 characters are passed to the call as 512 bytes; a null handle, a failed query or a
        // rejected name all yield an empty string.
        var name=new StringBuilder(256);
        return desktop==IntPtr.Zero||!GetUserObjectInformation(
            desktop,2,name,512,out _)||!UacPolicy.Desktop(name.ToString())?"":name.ToString();
    }

    /// <summary>
    /// Throws unless the session's current logon value still equals the one supplied; on success
    /// the calling thread is on the Default desktop and the caller owns the returned handle.
    /// </summary>
    internal static IntPtr AttachForDisplayRestore(int session,long logon)
    {
        if(logon<=0||Logon(session)!=logon)throw new UnauthorizedAccessException();
        var desktop=OpenDesktopW("Default",0,false,DesktopAllAccess);
        if(desktop==IntPtr.Zero||!SetThreadDesktop(desktop))
        {
            if(desktop!=IntPtr.Zero)CloseDesktop(desktop);
            throw new Win32Exception();
        }
        return desktop;
    }

    /// <summary>
    /// Like the display-restore path, but the thread joins the input desktop only when its name
    /// equals the expected name UacPolicy accepts; a mismatch closes the handle and throws.
    /// </summary>
    internal static IntPtr Attach(int session,string expected)
    {
        if(!Unlocked(session)||!UacPolicy.Desktop(expected))
            throw new UnauthorizedAccessException();
        var desktop=OpenInputDesktop(0,false,DesktopAllAccess);
        if(Name(desktop)!=expected||!SetThreadDesktop(desktop))
        {
            if(desktop!=IntPtr.Zero)CloseDesktop(desktop);
            throw new Win32Exception();
        }
        return desktop;
    }
}
