/*
 * Gathers an audio health snapshot: the state of the two Windows audio services, the render and
 * capture endpoints that Core Audio lists, and the app sessions on the default multimedia playback
 * device. Collect drives the sequence. It reads the services first through the service control
 * manager, then opens one device enumerator that DefaultId, AddEndpoints and AppsOf all borrow and
 * that only Collect passes to Rel. Default-endpoint ids are looked up before enumerating, so each
 * endpoint can be flagged by a plain string comparison. Failures are contained at each level: a
 * broken endpoint or session is logged and skipped while the rest of the message still fills in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RemoteSupport.Shared;

namespace RemoteSupport.Host;

/// <summary>
/// Reads that machine's audio endpoints and any app sessions on them through the
/// Windows Core Audio COM interfaces.
///
/// The included-state mask is 15 (active | disabled | not present | unplugged) so
/// "the endpoint is listed but disabled" and "the endpoint is gone entirely" both
/// come back, and the endpoint's own state string names which. On two machines with
/// the same problem the difference between "disabled" and "not present" is the whole
/// answer.
/// </summary>
public static class AudioDiagnostics
{
    /// <summary>Enumerates the render and capture devices plus the playback side's sessions.</summary>
    public static AudioDevicesMsg Collect()
    {
        // msg is returned even on failure, so whatever was filled in before an exception, such as
        // the services and some endpoints, still reaches the caller alongside Error.
        AudioDevicesMsg msg = new();

        try
        {
            // Services are read before any COM call, so their states are reported even when the
            // audio stack itself cannot be opened.
            msg.Services = ReadServices();

            AudioInterop.IMMDeviceEnumerator? enumerator = null;
            try
            {
                enumerator = AudioInterop.Enumerator();
                // Roles 0, 1 and 2 are the Core Audio console, multimedia and communications
                // roles. A role with no default comes back as "".
                string defaultConsole = DefaultId(enumerator, 0);
                string defaultMulti = DefaultId(enumerator, 1);
                string defaultComms = DefaultId(enumerator, 2);

                AddEndpoints(enumerator, AudioInterop.ERender, msg, defaultConsole, defaultMulti, defaultComms);
                // Capture endpoints are passed empty default ids, since DefaultId only looks up
                // render defaults.
                AddEndpoints(enumerator, AudioInterop.ECapture, msg, "", "", "");

                // The app mixer is read only from the default multimedia playback device. With no
                // such default, Apps is left as AudioDevicesMsg constructed it.
                if (defaultMulti.Length > 0)
                    msg.Apps = AppsOf(enumerator, defaultMulti);
            }
            finally
            {
                // The helpers above borrow the enumerator and never pass it to Rel themselves; it
                // is handed to Rel here once, even when a helper threw.
                AudioInterop.Rel(enumerator);
            }

            // Say so explicitly rather than handing the operator an empty page that
            // reads like the probe is broken.
            if (msg.Devices.Count == 0 && msg.Error.Length == 0)
                msg.Error = "Windows reports no audio endpoints at all on that machine, not even disabled ones. Check the audio services above first.";
        }
        catch (Exception ex)
        {
            // ToString keeps the exception type and stack trace, not just the message, so the
            // operator can see where the probe stopped.
            msg.Error = ex.ToString();
            HostTrace.Write("audio diagnostics failed — " + ex);
        }

        return msg;
    }

    /// <summary>
    /// Gives the id of the default render endpoint for a role. It returns "" when the call reports
    /// failure, yields no device, or throws, and callers treat "" as no default.
    /// </summary>
    private static string DefaultId(AudioInterop.IMMDeviceEnumerator en, int role)
    {
        AudioInterop.IMMDevice? device = null;
        try
        {
            if (en.GetDefaultAudioEndpoint(AudioInterop.ERender, role, out device) != 0 || device is null)
                return "";
            // A failed GetId or a null id also yields "", so that role is treated as having no
            // default.
            return device.GetId(out string? id) == 0 && id is not null ? id : "";
        }
        catch
        {
            // No default for that role is normal (no communications device), not a fault.
            return "";
        }
        finally
        {
            AudioInterop.Rel(device);
        }
    }

    /// <summary>
    /// Appends one AudioDeviceInfo per readable endpoint of the given flow to msg.Devices. Each
    /// endpoint's id is compared with the three default ids to set the default flags.
    /// </summary>
    private static void AddEndpoints(AudioInterop.IMMDeviceEnumerator en, int flow,
        AudioDevicesMsg msg, string defConsole, string defMulti, string defComms)
    {
        AudioInterop.IMMDeviceCollection? coll = null;
        try
        {
            // A failed enumeration returns quietly without adding anything, so Collect still goes
            // on to the other flow.
            if (en.EnumAudioEndpoints(flow, 15, out coll) != 0 || coll is null)
                return;
            coll.GetCount(out int count);

            for (int i = 0; i < count; i++)
            {
                AudioInterop.IMMDevice? device = null;
                try
                {
                    // A failing HRESULT for one index skips just that endpoint and the loop moves
                    // to the next.
                    if (coll.Item(i, out device) != 0 || device is null)
                        continue;

                    device.GetId(out string? id);
                    device.GetState(out int state);
                    AudioDeviceInfo info = new()
                    {
                        Id = id ?? "",
                        Name = AudioInterop.GetString(device, AudioInterop.PkeyFriendlyName),
                        Adaptor = AudioInterop.GetString(device, AudioInterop.PkeyInterfaceFriendlyName),
                        State = AudioInterop.StateName(state),
                        IsCapture = flow == AudioInterop.ECapture,
                        IsDefaultConsole = id is not null && id == defConsole,
                        IsDefaultMultimedia = id is not null && id == defMulti,
                        IsDefaultCommunications = id is not null && id == defComms,
                    };
                    // Volume and mute are read only for active playback endpoints. Others keep
                    // whatever AudioDeviceInfo initializes Muted, VolumePercent and Error to.
                    if (flow == AudioInterop.ERender && state == AudioInterop.DEVICE_STATE_ACTIVE)
                    {
                        AudioInterop.ReadVolume(device, out bool mute, out int percent, out string err);
                        info.Muted = mute;
                        info.VolumePercent = percent;
                        info.Error = err;
                    }
                    msg.Devices.Add(info);
                }
                catch (Exception ex)
                {
                    // An exception costs only this endpoint's row; it is logged with its index and
                    // the loop continues.
                    HostTrace.Write($"audio diagnostics: endpoint {i} failed — {ex.Message}");
                }
                finally
                {
                    // device is declared inside the loop, so Rel gets this iteration's device or
                    // null.
                    AudioInterop.Rel(device);
                }
            }
        }
        finally
        {
            // The collection is handed to Rel only after the loop, once every device taken from it
            // has been handed over.
            AudioInterop.Rel(coll);
        }
    }

    /// <summary>
    /// The playback side's per-app session list, with each session's mute and level.
    /// Activation hands back a raw interface pointer, which is wrapped in a managed
    /// object and then released.
    /// </summary>
    private static List<AudioAppSession> AppsOf(AudioInterop.IMMDeviceEnumerator en, string deviceId)
    {
        List<AudioAppSession> list = new();
        AudioInterop.IMMDevice? device = null;
        AudioInterop.IAudioSessionManager2? manager = null;
        AudioInterop.IAudioSessionEnumerator? sessions = null;

        try
        {
            if (en.GetDevice(deviceId, out device) != 0 || device is null)
                return list;

            // The interface id comes from the interop type's Guid attribute, so Activate is asked
            // for exactly the interface the cast below expects.
            Guid managerIid = typeof(AudioInterop.IAudioSessionManager2).GUID;
            // Context flag 1 is the in-process server context. A failing HRESULT or null pointer
            // ends with an empty list and a trace line.
            if (device.Activate(ref managerIid, 1, IntPtr.Zero, out IntPtr raw) != 0 || raw == IntPtr.Zero)
            {
                HostTrace.Write("audio diagnostics: the session manager would not open");
                return list;
            }
            // The managed wrapper holds its own reference, so the reference that came from
            // activation is released next. Releasing it before wrapping could free the object
            // first.
            manager = (AudioInterop.IAudioSessionManager2)Marshal.GetObjectForIUnknown(raw);
            Marshal.Release(raw);

            if (manager.GetSessionEnumerator(out sessions) != 0 || sessions is null)
                return list;

            sessions.GetCount(out int count);
            for (int i = 0; i < count; i++)
            {
                AudioInterop.IAudioSessionControl2? ctrl = null;
                try
                {
                    if (sessions.GetSession(i, out ctrl) != 0 || ctrl is null)
                        continue;

                    ctrl.GetState(out int state);
                    ctrl.GetProcessId(out int pid);
                    // IsSystemSoundsSession returns S_OK (0) for the system sounds session and
                    // S_FALSE (1) for others, hence the test against 0.
                    bool systemSounds = ctrl.IsSystemSoundsSession() == 0;
                    // Name starts as a label such as "pid 4120", so a session whose process cannot
                    // be looked up still shows something.
                    AudioAppSession s = new()
                    {
                        Pid = pid,
                        State = AudioInterop.SessionStateName(state),
                        IsSystemSounds = systemSounds,
                        Name = systemSounds ? "Windows system sounds" : "pid " + pid,
                    };
                    // Process 0 and the system sounds session skip the name lookup.
                    if (!systemSounds && pid > 0)
                    {
                        try
                        {
                            using Process p = Process.GetProcessById(pid);
                            s.Name = p.ProcessName;
                        }
                        catch
                        {
                            // The process is gone while the session has not been released yet.
                        }
                    }
                    // The type test queries the session object for ISimpleAudioVolume. If it is
                    // not offered, VolumePercent and Muted stay unset.
                    if (ctrl is AudioInterop.ISimpleAudioVolume vol)
                    {
                        if (vol.GetMasterVolume(out float level) == 0)
                            s.VolumePercent = (int)Math.Round(level * 100f);
                        if (vol.GetMute(out int mute) == 0)
                            s.Muted = mute != 0;
                    }
                    list.Add(s);
                }
                catch (Exception ex)
                {
                    HostTrace.Write($"audio diagnostics: app session {i} failed — {ex.Message}");
                }
                finally
                {
                    // ctrl is per iteration, so Rel gets this session's control or null.
                    AudioInterop.Rel(ctrl);
                }
            }
        }
        catch (Exception ex)
        {
            // The list built so far is still returned below, so sessions gathered before the
            // failure are kept.
            HostTrace.Write("audio diagnostics: mixer failed — " + ex.Message);
        }
        finally
        {
            // Handed over in reverse order of acquisition; any that was never obtained is still
            // null here.
            AudioInterop.Rel(sessions);
            AudioInterop.Rel(manager);
            AudioInterop.Rel(device);
        }

        return list;
    }

    // ------------------------------------------------------------------
    // The service manager straight, not through `sc`
    // ------------------------------------------------------------------
    //
    // The service set is {Audiosrv, AudioEndpointBuilder}. ServiceController would
    // throw for a service that is not installed at all, which is the finding here,
    // not an error.

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, int access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr scm, string serviceName, int access);

    /// <summary>
    /// Fills the status struct by reference and returns false on failure.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, ref ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Both rights only allow connecting and reading status, nothing that starts or reconfigures a
    /// service.
    /// </summary>
    private const int ScManagerConnect = 0x0001;
    private const int ServiceQueryStatus = 0x0004;

    /// <summary>
    /// Mirrors SERVICE_STATUS as seven sequential 32-bit fields in native order; only
    /// dwCurrentState is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public int dwServiceType;
        public int dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    }

    /// <summary>
    /// Returns one "name: state" line per service, for example "Audiosrv: running". If the service
    /// manager cannot be opened, the list holds only that single message.
    /// </summary>
    private static List<string> ReadServices()
    {
        List<string> list = new();
        IntPtr scm = IntPtr.Zero;
        try
        {
            // Null machine and database names open the local machine's default service database.
            scm = OpenSCManager(null, null, ScManagerConnect);
            if (scm == IntPtr.Zero)
            {
                list.Add("the service manager could not be opened");
                return list;
            }
            foreach (string name in new[] { "Audiosrv", "AudioEndpointBuilder" })
            {
                IntPtr svc = IntPtr.Zero;
                try
                {
                    svc = OpenService(scm, name, ServiceQueryStatus);
                    if (svc == IntPtr.Zero)
                    {
                        // A service that is not installed at all — say it as such
                        // instead of dressing it up as a query problem.
                        list.Add(name + ": NOT PRESENT");
                        continue;
                    }
                    ServiceStatus st = new();
                    // A service that opened but cannot be queried gets its own line, kept apart
                    // from the not-present case.
                    if (!QueryServiceStatus(svc, ref st))
                    {
                        list.Add(name + ": status unreadable");
                        continue;
                    }
                    list.Add(name + ": " + StateWord(st.dwCurrentState));
                }
                finally
                {
                    // Each service handle is closed before the next name is tried, including on
                    // the continue paths.
                    if (svc != IntPtr.Zero) CloseServiceHandle(svc);
                }
            }
        }
        catch (Exception ex)
        {
            // Lines already added before the exception stay in the list ahead of this message.
            list.Add("services could not be read: " + ex.Message);
        }
        finally
        {
            // The manager handle is closed last, after all service handles opened from it.
            if (scm != IntPtr.Zero) CloseServiceHandle(scm);
        }
        return list;
    }

    /// <summary>
    /// Maps the SERVICE_STATUS current-state codes 1 to 7. Stopped and paused appear in capitals
    /// and transitional states in lower case, while an unknown code such as 9 reads "state 9".
    /// </summary>
    private static string StateWord(int s) => s switch
    {
        1 => "STOPPED",
        2 => "starting",
        3 => "stopping",
        4 => "running",
        5 => "continue pending",
        6 => "pausing",
        7 => "PAUSED",
        _ => "state " + s,
    };
}
