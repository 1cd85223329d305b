namespace RemoteSupport.Host;

/// <summary>The Host's log: one timestamped line per event, in host.log under the temp folder's
/// RemoteSupport folder (the user's, or Windows' own when the Host runs as SYSTEM), and on stderr.</summary>
public static class HostTrace
{
    private static readonly object Gate = new();

    public static string FilePath { get; set; } = Path.Combine(Path.GetTempPath(), "RemoteSupport", "host.log");

    public static void Write(string line)
    {
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {line}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, text + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            try { Console.Error.WriteLine(text); } catch (IOException) { }
        }
    }
}
