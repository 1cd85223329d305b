using System.Globalization;

namespace RemoteSupport.Shared;

/// How long unattended access stays on, in words.
public static class UnattendedPeriods
{
    /// A lower-case phrase for when it ends, in local time: "until 17:00 today", "until tomorrow 09:00",
    /// "until Fri 12 Jan 17:00".
    public static string Describe(DateTimeOffset untilUtc, DateTime now)
    {
        var at = untilUtc.ToLocalTime().DateTime;
        var inv = CultureInfo.InvariantCulture;
        return (at.Date - now.Date).Days switch
        {
            0 => "until " + at.ToString("HH:mm", inv) + " today",
            1 => "until tomorrow " + at.ToString("HH:mm", inv),
            _ => "until " + at.ToString(at.Year == now.Year ? "ddd d MMM HH:mm" : "ddd d MMM yyyy HH:mm", inv),
        };
    }
}
