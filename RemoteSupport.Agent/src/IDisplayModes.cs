/*
 * Declares monitor detection, current and supported display modes, and testing or applying a mode.
 */
using Microsoft.Win32;
namespace RemoteSupport.Agent;
interface IDisplayModes
{
    bool HasConnectedMonitor(); DisplayMode? Current(); IReadOnlyList<DisplayMode>? Supported(); bool Test(DisplayMode mode);
    bool Apply(DisplayMode mode);
}
