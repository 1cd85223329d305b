using System.Reflection;

namespace RemoteSupport.Shared;

/// The program's build version (its file version, as FileVersionOnDisk reads it off an exe), and
/// comparing two of them.
public static class AppVersion
{
    /// The file version of the running program.
    public static string Current { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly)
        .GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "";

    /// A version a build stamped, not the 0.0.0.0 or 1.0.0.0 a build without one gets.
    public static bool IsStamped(string version)
    {
        int[]? v = Parse(version);
        return v is not null && !v.SequenceEqual([0, 0, 0, 0]) && !v.SequenceEqual([1, 0, 0, 0]);
    }

    /// Below zero when a is older than b, zero when the same, above zero when newer; missing parts
    /// count as 0 and what is no version at all as older than any.
    public static int Compare(string a, string b)
    {
        int[] x = Parse(a) ?? [-1], y = Parse(b) ?? [-1];
        for (int i = 0; i < 4; i++)
        {
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }

        return 0;
    }

    /// "1.2.3" → [1, 2, 3, 0]; a suffix such as "+abc" or "-beta" is left out; null when it is no version.
    private static int[]? Parse(string version)
    {
        string[] parts = (version ?? "").Trim().Split('+', '-', ' ')[0].Split('.');
        if (parts.Length > 4) return null;
        int[] v = new int[4];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out v[i]) || v[i] < 0) return null;
        }

        return v;
    }
}
