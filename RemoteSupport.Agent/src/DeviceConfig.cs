/*
 * Holds the device's server address, identity, credential, pairing code and state flags, and
 * persists them as one machine-wide file protected with Windows DPAPI. Load reads and decrypts the
 * file and deserializes the record, returning null when no file exists yet. Save serializes,
 * encrypts and replaces the file. The plaintext JSON buffer is wiped in both directions once it is
 * no longer needed.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed record DeviceConfig(
    string Server, string DeviceId, string Credential, string Code,
    bool Paused = false, bool LockScreenAccess = false, RestartIntent? Restart = null,
    bool InstallerPending = false)
{
    internal const string ServiceName = "RemoteSupportDevice";
    internal const string PipeName = "RemoteSupport.Device.v2";
    internal static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteSupport");
    internal static readonly string FilePath = Path.Combine(DirectoryPath, "device.dat");
    internal static readonly string InstalledExe = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RemoteSupport",
        "RemoteSupport.Agent.exe");

    internal static Uri ValidateServer(string value)
    {
        if (!Uri.TryCreate(value.Trim().TrimEnd('/'), UriKind.Absolute, out var uri)
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0
            || uri.AbsolutePath != "/" || (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)))
            throw new InvalidDataException("Use an HTTPS server address without a path. HTTP is allowed only on localhost.");
        return uri;
    }

    internal static DeviceConfig? Load()
    {
        if (!File.Exists(FilePath)) return null;
        // LocalMachine scope means any process on this machine can decrypt, but the file cannot be
        // decrypted on another computer.
        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.LocalMachine);
        // A JSON literal null deserializes to null and is treated as corrupt data; the finally
        // clause wipes the decrypted bytes whether or not parsing succeeds.
        try { return JsonSerializer.Deserialize<DeviceConfig>(bytes) ?? throw new InvalidDataException(); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    internal void Save()
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(this);
        try
        {
            var protectedBytes = ProtectedData.Protect(json, null, DataProtectionScope.LocalMachine);
            // Writing to a temporary file and then moving it over the target keeps a crash
            // mid-write from leaving a truncated config.
            File.WriteAllBytes(FilePath + ".tmp", protectedBytes);
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }
}
