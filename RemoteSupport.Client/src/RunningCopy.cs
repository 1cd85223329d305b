using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RemoteSupport.Client;

/// One running tray copy per user. The copy that runs holds a loopback port of that user's own, and
/// a later start asks it, over that port, to open its window or to uninstall. A port is held by one
/// process at a time on Windows and under Mono alike.
public static class RunningCopy
{
    private static TcpListener? _held;

    /// The user's port, the same for every copy that user starts; below the ports that Windows and Linux
    /// hand out to outgoing connections, so that none of those holds it by chance.
    internal static int Port
    {
        get
        {
            uint h = 2166136261;
            foreach (char c in "RemoteSupport.Client/" + Environment.UserDomainName + "/" + Environment.UserName)
                h = (h ^ c) * 16777619;
            return 20000 + (int)(h % 12000);
        }
    }

    public static bool IsRunning()
    {
        try
        {
            var probe = new TcpListener(IPAddress.Loopback, Port) { ExclusiveAddressUse = true };
            probe.Start();
            probe.Stop();
            return false;
        }
        catch (SocketException) { return true; }
    }

    /// The right to be the running copy, or null when another copy holds it.
    public static IDisposable? TryTake()
    {
        var l = new TcpListener(IPAddress.Loopback, Port) { ExclusiveAddressUse = true };
        try { l.Start(); }
        catch (SocketException) { return null; }
        _held = l;
        return new Held(l);
    }

    /// False when no running copy answered.
    public static bool AskToOpen() => Ask("open");
    public static bool AskToUninstall() => Ask("uninstall");

    private static bool Ask(string what)
    {
        try
        {
            using var c = new TcpClient();
            if (!c.ConnectAsync(IPAddress.Loopback, Port).Wait(2000)) return false;
            var s = c.GetStream();
            s.ReadTimeout = 5000;
            var ask = Encoding.ASCII.GetBytes(what + "\n");
            s.Write(ask, 0, ask.Length);
            var answer = new byte[3];
            return s.Read(answer, 0, 3) >= 2 && Encoding.ASCII.GetString(answer).StartsWith("ok");
        }
        catch { return false; }
    }

    /// Answers the later starts; what they ask is done on the owner window's thread.
    public static Listener Listen() => new(_held);

    public sealed class Listener(TcpListener? held)
    {
        public void Start(Form owner, Action open, Action uninstall)
        {
            if (held is null) return;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = held.AcceptTcpClient(); }
                    catch { return; }     // stopped: the program is ending
                    try
                    {
                        using (c)
                        {
                            var s = c.GetStream();
                            s.ReadTimeout = 5000;
                            var line = new StreamReader(s, Encoding.ASCII).ReadLine();
                            Action? act = line == "open" ? open : line == "uninstall" ? uninstall : null;
                            if (act is null || owner.IsDisposed) continue;
                            owner.BeginInvoke(act);
                            s.Write(Encoding.ASCII.GetBytes("ok\n"), 0, 3);
                            // The asker closes first, so the port is not left waiting out a closed connection.
                            s.Read(new byte[1], 0, 1);
                        }
                    }
                    catch { }
                }
            }) { IsBackground = true, Name = "RunningCopy" }.Start();
        }
    }

    private sealed class Held(TcpListener l) : IDisposable
    {
        public void Dispose()
        {
            if (ReferenceEquals(_held, l)) _held = null;
            l.Stop();
        }
    }
}
