/*
 * Switches the display mode to a viewer-requested resolution and later puts the original mode
 * back. Apply stores the original and applied modes only after a switch, and TryRestore uses them,
 * clearing both once done. While a restore is pending, Apply refuses to switch again.
 */
using System.Drawing;

namespace RemoteSupport.Agent;

internal sealed record DisplayMode(string Device, Rectangle Bounds, int Bits, int Frequency, int Orientation, int Flags);

internal sealed class DisplayResolution
{
    IDisplayModes _display; Func<bool> _active;
    DisplayMode? _original, _applied;
    public DisplayResolution(IDisplayModes display, Func<bool> desktopAvailable) { _display = display; _active = desktopAvailable; }
    internal bool PendingRestore => _original is not null;

    /// <summary>
    /// Returns a status string. The desktop, permission and current-mode checks are repeated just
    /// before switching, so a change during the mode search or test is caught.
    /// </summary>
    internal string Apply(string resolution, bool control, Func<bool> allowed, bool preserveLocalResolution = false)
    {
        var requested = ViewerSettings.ResolutionSize(resolution);
        // ResolutionSize has already run, so an invalid string throws even when the resolution is
        // left alone.
        if (preserveLocalResolution || _display.HasConnectedMonitor()) return "unchanged";
        if (!control) return requested is null ? "unchanged" : "view_only";
        if (requested is null)
            return "unchanged";
        if (PendingRestore || !_active() || !allowed()) return "unavailable";
        var original = _display.Current();
        if (original is null) return "unavailable";
        if (original.Bounds.Size == requested.Value) return "unchanged";
        // The mode must match the original's device, bits, orientation and flags; ties go to the
        // nearest refresh rate. With an original of 60 Hz and candidates 59 and 75, 59 wins.
        var target = _display.Supported()?.Where(m => m.Device == original.Device && m.Bounds.Size == requested.Value &&
            m.Bits == original.Bits && m.Orientation == original.Orientation && m.Flags == original.Flags)
            .OrderBy(m => Math.Abs(m.Frequency - original.Frequency)).FirstOrDefault();
        if (target is null) return "unsupported";
        if (!_display.Test(target)) return "unsupported";
        if (!_active() || !allowed() || _display.Current() != original) return "unavailable";
        if (_display.HasConnectedMonitor()) return "unchanged";
        if (!_display.Apply(target)) return "failed";
        _original = original; _applied = target;
        // If the mode read back differs from the target, _applied records it, so TryRestore still
        // treats it as the mode to undo.
        if (_display.Current() is var actual && actual != target) { _applied = actual; TryRestore(); return "failed"; }
        if (!_active() || !allowed()) { TryRestore(); return "unavailable"; }
        return "applied";
    }

    internal bool TryRestore()
    {
        if (_original is null) return true;
        if (!_active()) return false;
        var current = _display.Current();
        if (current is null) return false;
        // If the display is no longer in the applied mode, something else changed it. The saved
        // state is dropped and the restore counts as done instead of overwriting that change.
        if (current != _applied) { _original = _applied = null; return true; }
        // Returning false keeps the saved modes, so a later call can retry.
        if (!_display.Test(_original) || !_active() || _display.Current() != _applied || !_display.Apply(_original)) return false;
        if (_display.Current() != _original) return false;
        _original = _applied = null;
        return true;
    }
}
