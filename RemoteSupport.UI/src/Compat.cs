/*
 * net48 compatibility for the UI library. Control.DeviceDpi (.NET Framework 4.7+) is not in
 * Mono's Windows Forms: the controls that read it get it here, by reflection, and 96 where the
 * runtime has none; likewise the scroll bar arrow width for a DPI.
 */
using System.Reflection;

namespace RemoteSupport.UI;

internal static class Dpi
{
    private static readonly PropertyInfo? DeviceDpiProperty = typeof(Control).GetProperty("DeviceDpi");
    private static readonly MethodInfo? ArrowWidthForDpi = typeof(System.Windows.Forms.SystemInformation).GetMethod("GetHorizontalScrollBarArrowWidthForDpi");

    public static int Of(Control c) => DeviceDpiProperty?.GetValue(c) is int dpi ? dpi : 96;

    public static int ArrowWidth(int dpi) => ArrowWidthForDpi?.Invoke(null, new object[] { dpi }) is int w
        ? w : System.Windows.Forms.SystemInformation.HorizontalScrollBarArrowWidth * dpi / 96;
}

public partial class DateBox { private new int DeviceDpi => Dpi.Of(this); }
public sealed partial class CalendarView { private new int DeviceDpi => Dpi.Of(this); }
public partial class ThemedCombo
{
    private new int DeviceDpi => Dpi.Of(this);
    private static class SystemInformation
    {
        public static int GetHorizontalScrollBarArrowWidthForDpi(int dpi) => Dpi.ArrowWidth(dpi);
    }
}
