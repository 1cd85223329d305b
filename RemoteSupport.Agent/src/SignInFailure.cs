/*
 * Holds a sign-in failure as a stage name, an optional status code and an optional desktop check,
 * and turns it into relay-compatible and readable forms. Normalise maps any unknown stage to
 * "session_protocol", NormaliseCheck maps any unknown check to null, and ClassifyDesktop turns an
 * input desktop name into one of those check values.
 */
using System;

namespace RemoteSupport.Agent;

// A bounded sign-in stage plus the platform status from the same attempt.
internal sealed record SignInFailure(string Stage, int? Code = null)
{
    // Older relays receive the nearest stage they understand.
    internal string StageForRelay(int version)
    {
        // For example, "unlock_confirmation" sent to a version 3 relay becomes "desktop_check",
        // and from version 4 it passes unchanged.
        if (Stage == "unlock_confirmation" && version < 4) return "desktop_check";
        if (Stage == "sas_policy_restore" && version < 3) return "secure_attention";
        // The or-pattern is grouped inside the is test, so below version 2 only the three input
        // stages fold into session_protocol.
        return version < 2 && Stage is "pointer_input" or "keyboard_input" or "input_release"
        ? "session_protocol" : Stage;
    }

    public string? Check { get; init; }

    internal static string? NormaliseCheck(string? check) => check is
        "session_not_sign_in" or "input_desktop_other" or "desktop_name_unavailable" or
        "input_desktop_default" or "window_station_mismatch" or "desktop_input_unavailable" or
        "winlogon_not_input" or "desktop_changed" ? check : null;

    internal static string? ClassifyDesktop(string? name) => name is null ? "desktop_name_unavailable" :
        name.Equals("Winlogon", StringComparison.OrdinalIgnoreCase) ? null :
        name.Equals("Default", StringComparison.OrdinalIgnoreCase) ? "input_desktop_default" : "input_desktop_other";

    internal static string Normalise(string stage) => stage is "helper_launch" or "desktop_check" or "relay_connect"
        or "pointer_input" or "input_release" or "helper_pipe" or "helper_exit" or "stop_hotkey" or "desktop_attach"
        or "screen_capture" or "keyboard_input" or "session_protocol" or "secure_attention" or "sas_policy_restore" or "unlock_confirmation" ? stage : "session_protocol";

    internal string Description
    {
        get
        {
            var where = Stage.Replace('_', ' ');
            // For example, stage helper_exit with Code -1 gives "at helper exit (exit code
            // 0xFFFFFFFF).", while any other stage prints the signed code as a Windows error.
            return "Windows sign-in helper failed at " + where + (Code is { } c
                ? (Stage == "helper_exit" ? $" (exit code 0x{(uint)c:X8})." : $" (Windows error {c}).") : ".");
        }
    }
}

// An exact installed desktop check, carried separately from the failure stage.
internal sealed class SignInDesktopCheckException(string check) : UnauthorizedAccessException
{
    /// <summary>
    /// The value goes through NormaliseCheck, so a check outside the known set is stored as null.
    /// </summary>
    internal string Check { get; } = SignInFailure.NormaliseCheck(check)!;
}
