namespace RemoteSupport.Shared;

/// The rules for a one-time code given to somebody outside the company.
public static class OutsiderAccess
{
    /// What is wrong with the note of who a code is for, "" when it will do. The server keeps the same rule.
    public static string ForProblem(string forWhom)
    {
        var f = (forWhom ?? "").Trim();
        if (f.Length == 0) return "Type who the code is for, so you can tell it is them when they connect.";
        if (f.Length < 2) return "That is too short to know them by. Type their name or their company's.";
        if (f.Length > 80) return "That is too long. Keep it to 80 characters.";
        if (!f.Any(char.IsLetter)) return "Type their name or their company's, in words.";
        return "";
    }

    /// A code as it is read out: "123456789" -> "123 456 789".
    public static string Format(string code)
    {
        var c = (code ?? "").Replace(" ", "");
        return string.Join(" ", Enumerable.Range(0, (c.Length + 2) / 3).Select(i => c.Substring(i * 3, Math.Min(3, c.Length - i * 3))));
    }
}
