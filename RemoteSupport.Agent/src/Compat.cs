/*
 * net48 compatibility for the agent: what .NET 5+ gives and neither .NET
 * Framework 4.8 nor Polyfill does, so the calls elsewhere are written as for .NET 5+.
 */
using System.Diagnostics;
using System.Formats.Asn1;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace RemoteSupport.Agent;

internal static class Compat
{
    private const string RsaEncryption = "1.2.840.113549.1.1.1";

    extension(Environment)
    {
        /// Milliseconds of a monotonic clock (on Windows the performance counter, which starts at boot).
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Volatile)
    {
        public static long Read(in long location) => Volatile.Read(ref Unsafe.AsRef(in location));

        public static T Read<T>(in T location) where T : class? => Volatile.Read(ref Unsafe.AsRef(in location));
    }

    extension(RSA rsa)
    {
        /// Imports an RSA public key from PEM: "PUBLIC KEY" (SubjectPublicKeyInfo) or "RSA PUBLIC KEY" (PKCS#1).
        public void ImportFromPem(ReadOnlySpan<char> input)
        {
            var text = input.ToString();
            foreach (var label in new[] { "PUBLIC KEY", "RSA PUBLIC KEY" })
            {
                var begin = text.IndexOf("-----BEGIN " + label + "-----", StringComparison.Ordinal);
                if (begin < 0) continue;
                var start = begin + label.Length + 16;
                var end = text.IndexOf("-----END " + label + "-----", start, StringComparison.Ordinal);
                if (end < 0) break;
                var der = Convert.FromBase64String(text.Substring(start, end - start));
                rsa.ImportParameters(label == "PUBLIC KEY" ? SubjectPublicKey(der) : RsaPublicKey(der));
                return;
            }
            throw new ArgumentException("No supported key formats were found.", nameof(input));
        }

        public byte[] ExportSubjectPublicKeyInfo()
        {
            var key = rsa.ExportParameters(false);
            var inner = new AsnWriter(AsnEncodingRules.DER);
            using (inner.PushSequence())
            {
                inner.WriteIntegerUnsigned(key.Modulus);
                inner.WriteIntegerUnsigned(key.Exponent);
            }
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(RsaEncryption);
                    writer.WriteNull();
                }
                writer.WriteBitString(inner.Encode());
            }
            return writer.Encode();
        }
    }

    private static RSAParameters SubjectPublicKey(byte[] der)
    {
        var info = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        var algorithm = info.ReadSequence();
        if (algorithm.ReadObjectIdentifier() != RsaEncryption) throw new CryptographicException("Not an RSA public key.");
        return RsaPublicKey(info.ReadBitString(out _));
    }

    private static RSAParameters RsaPublicKey(byte[] der)
    {
        var key = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        return new RSAParameters
        {
            Modulus = key.ReadIntegerBytes().ToArray().SkipWhile((b, i) => b == 0 && i == 0).ToArray(),
            Exponent = key.ReadIntegerBytes().ToArray().SkipWhile((b, i) => b == 0 && i == 0).ToArray(),
        };
    }
}

internal sealed partial class AgentForm
{
    /// Runs the callback on the window's thread; the task ends with it (or cancelled before it ran).
    private Task InvokeAsync(Action callback, CancellationToken cancellationToken = default)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = cancellationToken.Register(() => done.TrySetCanceled(cancellationToken));
        done.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        BeginInvoke(new Action(() =>
        {
            if (done.Task.IsCompleted) return;
            try { callback(); done.TrySetResult(true); }
            catch (Exception error) { done.TrySetException(error); }
        }));
        return done.Task;
    }
}
