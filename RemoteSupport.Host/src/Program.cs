using System.Text;
using RemoteSupport.Shared;

namespace RemoteSupport.Host;

/// <summary>
/// RemoteSupport.Host.exe: one technician's session on this computer, started by the tray app
/// (HostSpawner) or the agent service (AgentService.StartSession), or, with --get-selection FILE,
/// the helper that reads the Explorer selection as the signed-in user.
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--get-selection");
        if (at >= 0) return at + 1 < args.Length ? ExplorerSelection.RunHelper(args[at + 1]) : 2;

        var a = HostArgs.Parse(args);
        if (a is null)
        {
            HostTrace.Write("not started: the arguments are --server WS --session ID --token T --consent ask|auto --tech NAME [--visitor COMPANY] [--notice]; given: "
                + string.Join(" ", args));
            return 2;
        }
        // Exit, not return: under Mono a return can wait up to a minute on an idle pool thread.
        Environment.Exit(new Session(a, Branding.Load()).Run());
        return 0;
    }
}

/// <summary>The session a Host was started for, as its caller gave it.</summary>
public sealed class HostArgs
{
    public string Server { get; private set; } = "";
    public string Session { get; private set; } = "";
    public string Token { get; private set; } = "";
    public bool AskConsent { get; private set; }
    public string Tech { get; private set; } = "";
    public string Visitor { get; private set; } = "";
    public bool Notice { get; private set; }

    /// <summary>
    /// The arguments, one to an element (the tray app), or all in one string (the agent's command
    /// line, when it arrives whole); null when the server, session, token or consent mode is missing.
    /// </summary>
    public static HostArgs? Parse(string[] args)
    {
        if (args.Length == 1) args = Split(args[0]);
        var a = new HostArgs();
        string consent = "";
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : "";
            switch (args[i])
            {
                case "--server": a.Server = Next(); break;
                case "--session": a.Session = Next(); break;
                case "--token": a.Token = Next(); break;
                case "--consent": consent = Next(); break;
                case "--tech": a.Tech = Next(); break;
                case "--visitor": a.Visitor = Next(); break;
                case "--notice": a.Notice = true; break;
            }
        }
        a.AskConsent = consent == "ask";
        return a.Server.Length == 0 || a.Session.Length == 0 || a.Token.Length == 0 || consent is not ("ask" or "auto") ? null : a;
    }

    /// <summary>A command line split as Windows splits one: spaces part arguments outside quotes;
    /// 2n backslashes before a quote are n and the quote opens or closes, 2n+1 are n and a quote.</summary>
    public static string[] Split(string line)
    {
        var list = new List<string>();
        var arg = new StringBuilder();
        bool quoted = false, any = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '\\')
            {
                int n = 0;
                while (i < line.Length && line[i] == '\\') { n++; i++; }
                if (i < line.Length && line[i] == '"')
                {
                    arg.Append('\\', n / 2);
                    if (n % 2 == 1) arg.Append('"'); else { quoted = !quoted; }
                }
                else { arg.Append('\\', n); i--; }
                any = true;
            }
            else if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) list.Add(arg.ToString());
                arg.Clear();
                any = false;
            }
            else { arg.Append(c); any = true; }
        }
        if (any) list.Add(arg.ToString());
        return list.ToArray();
    }
}
