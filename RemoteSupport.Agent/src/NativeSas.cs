using System.Runtime.InteropServices;

namespace RemoteSupport.Agent;

/// <summary>
/// Ctrl+Alt+Del on the console session, through sas.dll. Windows only; it has to come from a service
/// (or the user, with <c>asUser</c>), and SoftwareSASGeneration (set by the client's setup) must allow it.
/// </summary>
internal static class NativeSas
{
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("sas.dll", EntryPoint = "SendSAS", ExactSpelling = true)]
    private static extern void Send([MarshalAs(UnmanagedType.Bool)] bool asUser);

    public static void SendSAS(bool asUser) => Send(asUser);
}
