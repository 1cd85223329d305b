namespace RemoteSupport.Client;

/// <summary>
/// The rest of <see cref="ClientSetup"/>: file steps that wait out whoever still holds the file.
/// </summary>
internal static partial class ClientSetup
{
    /// <summary>
    /// Runs a file step, again and again for up to ten seconds while the file is in use or access is
    /// refused: an antivirus scanning what was just written, or a program that is just exiting. The
    /// last failure is thrown.
    /// </summary>
    private static void Patiently(Action step)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                step();
                return;
            }
            catch (Exception e) when ((e is UnauthorizedAccessException
                                       || e is IOException and not FileNotFoundException and not DirectoryNotFoundException)
                                      && DateTime.UtcNow < until)
            {
                Thread.Sleep(250);
            }
        }
    }
}
