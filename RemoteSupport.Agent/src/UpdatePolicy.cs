/*
 * Validates signed update manifests and downloaded release files, allowing updates only in x64
 * processes. Verify checks an RSA-3072 SHA-256 PKCS#1 signature before parsing, then requires an
 * exact field set and version, size and hash limits. CheckUpgrade places the running version
 * within the manifest's range, and CheckFile matches a downloaded file's size, hash and executable
 * headers to it. Version is the shared parser for every version string.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RemoteSupport.Agent;

internal sealed record UpdateManifest(string Version, string MinVersion, long Size, string Sha256);

internal static class UpdatePolicy
{
    internal const long MaxSize = 200L * 1024 * 1024;
    internal static bool SupportsUpdates => RuntimeInformation.ProcessArchitecture == Architecture.X64;

    internal static void RequireUpdateArchitecture(Architecture architecture)
    {
        if (architecture != Architecture.X64)
            throw new InvalidDataException("Automatic updates are only available for the x64 agent. Install experimental x86 builds manually.");
    }
    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline is rejected, as it would not be
    /// with $.
    /// </summary>
    internal static bool JobId(string? value) => value is not null && Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{43}\\z");
    internal static Version Version(string? value)
    {
        // Each of the three parts is 0 or one to four digits with no leading zero, so "1.02.3" and
        // "10000.0.0" fail. Parsed values compare consistently with the three-part new Version(0,
        // 3, 22).
        if (value is null || !Regex.IsMatch(value, @"\A(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\z"))
            throw new InvalidDataException("Invalid agent version.");
        return System.Version.Parse(value);
    }
    internal static string Fingerprint(string pem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        if (rsa.KeySize != 3072) throw new InvalidDataException("Expected RSA-3072 update key.");
        // The result is lowercase hex of the SHA-256 of the public key's SubjectPublicKeyInfo
        // encoding.
        return Convert.ToHexStringLower(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()));
    }
    internal static UpdateManifest Verify(byte[] manifest, byte[] signature, string pem)
    {
        RequireUpdateArchitecture(RuntimeInformation.ProcessArchitecture);
        // 384 bytes is the signature length for a 3072-bit key (3072 / 8).
        if (manifest.Length > 4096 || signature.Length != 384) throw new InvalidDataException();
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        if (rsa.KeySize != 3072 || !rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Untrusted release signature.");
        using var doc = JsonDocument.Parse(manifest);
        var root = doc.RootElement;
        string[] fields = ["schema", "product", "platform", "version", "minVersion", "size", "sha256"];
        string[] names = root.EnumerateObject().Select(p => p.Name).ToArray();
        // Equal count, no duplicate names and no name outside the list together mean exactly these
        // seven keys, each once; duplicate keys are possible because JsonDocument accepts them.
        if (names.Length != fields.Length || names.Distinct().Count() != fields.Length || names.Except(fields).Any() ||
            root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("product").GetString() != "AlviLor.Agent" ||
            root.GetProperty("platform").GetString() != "windows-x64") throw new InvalidDataException();
        string version = root.GetProperty("version").GetString()!, minVersion = root.GetProperty("minVersion").GetString()!;
        long size = root.GetProperty("size").GetInt64(); string sha256 = root.GetProperty("sha256").GetString()!;
        // minVersion must be at least 0.3.22, and version must be strictly newer than minVersion.
        // Size must be from 1 KiB to 200 MiB, and the hash must be 64 lowercase hex characters,
        // the form Hash produces.
        if (Version(minVersion) < new Version(0, 3, 22) || Version(version) <= Version(minVersion) || size < 1024 || size > MaxSize ||
            !Regex.IsMatch(sha256, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException();
        return new UpdateManifest(version, minVersion, size, sha256);
    }
    internal static void CheckUpgrade(UpdateManifest manifest, string current)
    {
        var v = Version(current);
        // The allowed range is minVersion <= current < version. With min 0.3.22 and version 0.4.0,
        // current 0.3.22 passes but 0.4.0 is rejected.
        if (v < Version(manifest.MinVersion) || v >= Version(manifest.Version))
            throw new InvalidDataException("Unsupported version or downgrade.");
    }
    internal static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
    internal static void CheckFile(UpdateManifest m, string path)
    {
        // The cheap length check runs before the whole file is hashed.
        if (new FileInfo(path).Length != m.Size || Hash(path) != m.Sha256)
            throw new InvalidDataException("Release checksum mismatch.");
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        if (reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException();
        stream.Position = 0x3C;
        int offset = reader.ReadInt32();
        // The header offset must lie past the 64-byte DOS header and leave 6 bytes for the
        // four-byte PE signature and the two-byte machine field.
        if (offset < 64 || offset > stream.Length - 6) throw new InvalidDataException();
        stream.Position = offset;
        if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664)
            throw new InvalidDataException("Expected a Windows x64 executable.");
    }
}
