/*
 * The software SAS policy in the registry, for SasPolicy: SoftwareSASGeneration under
 * HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System (the 64-bit view). SasPolicy
 * reads it through a read-only store first and, where it is not set, through a writable store
 * that sets it to 1 (services may send SAS) for one Ctrl+Alt+Del and removes it again.
 */
using Microsoft.Win32;

namespace RemoteSupport.Agent;

internal static class WindowsSasPolicy
{
    internal const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    internal static void Send(Func<bool> authorised, Action send) =>
        SasPolicy.Send(writable => RegistrySasPolicyStore.Open(RegistryHive.LocalMachine, PolicyKey, writable), authorised, send);
}

internal sealed class RegistrySasPolicyStore : ISasPolicyStore
{
    private const string ValueName = "SoftwareSASGeneration";
    private readonly RegistryKey _key;

    private RegistrySasPolicyStore(RegistryKey key) => _key = key;

    /// The policy key, read-only or writable; null where it cannot be opened that way.
    internal static RegistrySasPolicyStore? Open(RegistryHive hive, string path, bool writable)
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        try { return root.OpenSubKey(path, writable) is { } key ? new RegistrySasPolicyStore(key) : null; }
        catch (System.Security.SecurityException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// The value as stored: an int for a DWORD, whatever else otherwise, null when absent.
    public object? Read() => _key.GetValue(ValueName);

    public void EnableServices() => _key.SetValue(ValueName, 1, RegistryValueKind.DWord);

    public void RemoveTemporaryValue() => _key.DeleteValue(ValueName, false);

    public void Dispose() => _key.Dispose();
}
