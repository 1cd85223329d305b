using System.Diagnostics;

namespace RemoteSupport.Shared;

/// What an update on disk says about itself.
public static class UpdateTrust
{
    /// The file version stamped in an exe ("" when it has none); throws when the file cannot be read.
    public static string FileVersionOnDisk(string exe)
        => FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
}
