namespace RemoteSupport.Shared;

/// The message a customer sends the person they made a one-time code for, and the links that
/// open it in WhatsApp or the mail program.
public static class OutsideHelpMessage
{
    /// The support server's page where a code is typed in.
    public static string WebBase(string serverUrl) => DownloadIdentity.HttpOrigin(serverUrl) + "/join";

    public static string Text(string webBase, string code, string forWhom, string asker, string extra)
    {
        var lines = new List<string>
        {
            string.IsNullOrWhiteSpace(forWhom) ? "Hello," : $"Hello {forWhom.Trim()},",
            "",
            $"Here is a one-time code to connect to my computer: {OutsiderAccess.Format(code)}",
            $"Open {webBase} and type the code. It works once, within ten minutes, and I will be asked to let you in.",
        };
        if (!string.IsNullOrWhiteSpace(extra)) { lines.Add(""); lines.Add(extra.Trim()); }
        if (!string.IsNullOrWhiteSpace(asker)) { lines.Add(""); lines.Add(asker.Trim()); }
        return string.Join("\n", lines);
    }

    public static string WhatsAppUrl(string msg) => "https://wa.me/?text=" + Uri.EscapeDataString(msg);

    public static string MailUrl(string msg) =>
        "mailto:?subject=" + Uri.EscapeDataString("A code to connect to my computer") + "&body=" + Uri.EscapeDataString(msg);
}
