using System.Diagnostics;

namespace RemoteSupport.Client;

/// <summary>Launches the capture host as a separate process per session and keeps track of it.</summary>
internal static class HostSpawner
{
    private static readonly Dictionary<string, Process> _bySession = new();
    private static readonly object _lock = new();

    public static string Directory { get; set; } = AppContext.BaseDirectory;

    /// <summary>Starts a host for one session. <paramref name="visitorCompany"/> is passed on only when
    /// it is not empty.</summary>
    public static void Start(string wsBase, string sessionId, string hostToken, bool askConsent,
        string technicianName, string visitorCompany = "")
    {
        var exe = Path.Combine(Directory, "RemoteSupport.Host.exe");
        if (!File.Exists(exe)) exe = Path.Combine(Directory, "RemoteSupport.Host");

        var consent = askConsent ? "ask" : "auto";
        // Quotes are removed from the names before they are passed on.
        var tech = (technicianName ?? "").Replace("\"", "");
        var visitor = (visitorCompany ?? "").Replace("\"", "");
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true
        };
        foreach (var arg in new[] { "--server", wsBase ?? "", "--session", sessionId ?? "", "--token", hostToken ?? "",
                     "--consent", consent, "--tech", tech })
            psi.ArgumentList.Add(arg);
        if (visitor.Length > 0) { psi.ArgumentList.Add("--visitor"); psi.ArgumentList.Add(visitor); }
        var p = Process.Start(psi);
        if (p != null) lock (_lock) _bySession[sessionId] = p;
    }

    /// <summary>Ends one session's host: kills it and its child processes, and forgets it, so AnyRunning
    /// stops counting it.</summary>
    public static void Stop(string sessionId)
    {
        Process? p;
        lock (_lock) { _bySession.TryGetValue(sessionId, out p); _bySession.Remove(sessionId); }
        try { if (p != null && !p.HasExited) p.Kill(true); } catch { }
        p?.Dispose();
    }

    /// <summary>Whether any session still has a running host.</summary>
    public static bool AnyRunning()
    {
        lock (_lock) return _bySession.Values.Any(p => !p.HasExited);
    }
}
