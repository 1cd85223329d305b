/*
 * The desktop's monitors and the primary display's modes, written for Windows:
 * EnumDisplayMonitors/GetMonitorInfo for the monitors a session can switch between, and
 * EnumDisplayDevices/EnumDisplaySettingsEx/ChangeDisplaySettingsEx for WindowsDisplay, which
 * DisplayResolution uses to give a viewer its resolution on a computer without a monitor.
 */
using System.Runtime.InteropServices;

namespace RemoteSupport.Agent;

internal sealed record MonitorDisplay(string Id, Rectangle Bounds, bool Primary);

internal static class WindowsMonitors
{
    private const int MonitorInfoPrimary = 1;

    private delegate bool MonitorEnum(IntPtr monitor, IntPtr dc, ref Rect rect, IntPtr data);

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnum callback, IntPtr data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);

    internal static MonitorDisplay[] Read()
    {
        var monitors = new List<MonitorDisplay>();
        Exception? failure = null;
        MonitorEnum callback = (IntPtr monitor, IntPtr _, ref Rect _, IntPtr _) =>
        {
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            if (!GetMonitorInfo(monitor, ref info)) { failure = new System.ComponentModel.Win32Exception(); return false; }
            var r = info.Monitor;
            monitors.Add(new MonitorDisplay(info.Device, Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom), (info.Flags & MonitorInfoPrimary) != 0));
            return true;
        };
        if (!EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero) || failure is not null)
            throw failure ?? new System.ComponentModel.Win32Exception();
        GC.KeepAlive(callback);
        return monitors.ToArray();
    }

    /// The monitors are still the ones the session started with, in place and size.
    internal static bool MatchesCurrent(MonitorDisplay[] catalog) => Read().SequenceEqual(catalog);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size; public Rect Monitor, Work; public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }
}

internal sealed class WindowsDisplay : IDisplayModes
{
    private const int EnumCurrentSettings = -1;
    private const int AttachedToDesktop = 0x1, PrimaryDevice = 0x4, DeviceActive = 0x1;
    private const int FieldsMode = 0x00040000 | 0x00080000 | 0x00100000 | 0x00400000 | 0x00200000 | 0x00000080; // bits, width, height, frequency, flags, orientation
    private const int ChangeTest = 0x2, ChangeSuccessful = 0;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplayDevices(string? device, int index, ref DisplayDevice info, int flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettingsEx(string device, int mode, ref DevMode info, int flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ChangeDisplaySettingsEx(string device, ref DevMode mode, IntPtr window, int flags, IntPtr parameter);

    /// A monitor that identifies itself is attached (a computer without one shows Windows'
    /// generic "Default_Monitor").
    public bool HasConnectedMonitor()
    {
        foreach (var adapter in Devices(null).Where(d => (d.StateFlags & AttachedToDesktop) != 0))
            if (Devices(adapter.DeviceName).Any(m => (m.StateFlags & DeviceActive) != 0 &&
                m.DeviceID.IndexOf("Default_Monitor", StringComparison.OrdinalIgnoreCase) < 0)) return true;
        return false;
    }

    public DisplayMode? Current()
    {
        var device = Primary();
        return device is not null && Mode(device, EnumCurrentSettings) is { } mode ? mode : null;
    }

    public IReadOnlyList<DisplayMode>? Supported()
    {
        var device = Primary();
        if (device is null) return null;
        var modes = new List<DisplayMode>();
        for (var i = 0; Mode(device, i) is { } mode; i++) modes.Add(mode);
        return modes.Count == 0 ? null : modes;
    }

    public bool Test(DisplayMode mode) => Change(mode, ChangeTest);

    public bool Apply(DisplayMode mode) => Change(mode, 0);

    private static bool Change(DisplayMode mode, int flags)
    {
        var devMode = NewDevMode();
        devMode.PositionX = mode.Bounds.X; devMode.PositionY = mode.Bounds.Y;
        devMode.PelsWidth = mode.Bounds.Width; devMode.PelsHeight = mode.Bounds.Height;
        devMode.BitsPerPel = mode.Bits; devMode.DisplayFrequency = mode.Frequency;
        devMode.DisplayOrientation = mode.Orientation; devMode.DisplayFlags = mode.Flags;
        devMode.Fields = FieldsMode;
        return ChangeDisplaySettingsEx(mode.Device, ref devMode, IntPtr.Zero, flags, IntPtr.Zero) == ChangeSuccessful;
    }

    private static DisplayMode? Mode(string device, int index)
    {
        var devMode = NewDevMode();
        if (!EnumDisplaySettingsEx(device, index, ref devMode, 0)) return null;
        return new DisplayMode(device, new Rectangle(devMode.PositionX, devMode.PositionY, devMode.PelsWidth, devMode.PelsHeight),
            devMode.BitsPerPel, devMode.DisplayFrequency, devMode.DisplayOrientation, devMode.DisplayFlags);
    }

    private static string? Primary() => Devices(null).FirstOrDefault(d => (d.StateFlags & PrimaryDevice) != 0).DeviceName;

    private static IEnumerable<DisplayDevice> Devices(string? parent)
    {
        for (var i = 0; ; i++)
        {
            var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(parent, i, ref device, 0)) yield break;
            yield return device;
        }
    }

    private static DevMode NewDevMode() => new() { Size = (short)Marshal.SizeOf<DevMode>() };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// DEVMODEW with the display branch of its union.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields;
        public int PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }
}
