/*
 * Checks restart requests from a controlling session and produces boot identifiers. Authorise
 * checks the grant, the Windows session and whether a restart is already pending, then reads the
 * JSON into a RestartIntent whose Created is the local now, returning null on any mismatch or
 * missing field. BootStamp hashes a timestamp in DMTF form into the 64-character lowercase hex
 * form that Boot accepts, and Returned compares such stamps to detect a reboot.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RemoteSupport.Agent;

internal sealed record RestartIntent(string SessionId, string RestartId, string SourceBoot, double Expires, double Created)
{
    /// <summary>
    /// Expires must lie after both now and Created and at most 301 beyond each, and Created may run
    /// at most 1 ahead of now; with Created = now = 1000, Expires 1301 passes and 1302 fails.
    /// </summary>
    internal bool Valid(double now) => RestartPolicy.Token(SessionId) && RestartPolicy.Token(RestartId) && RestartPolicy.Boot(SourceBoot) && double.IsFinite(Expires) && Expires > now && Expires <= now + 301 && double.IsFinite(Created) && Created <= now + 1 && Expires > Created && Expires <= Created + 301;
    /// <summary>
    /// A different well-formed boot stamp shows the machine has restarted since the intent was
    /// made, but the intent must still be unexpired.
    /// </summary>
    internal bool Returned(string boot, double now) => Valid(now) && RestartPolicy.Boot(boot) && SourceBoot != boot;
}

internal sealed record RestartGrant(string SessionId, string Mode, int WindowsSession, double Expires);

internal static class RestartPolicy
{
    /// <summary>
    /// The length test also rejects null before the regex runs; Boot below does the same for the
    /// hex stamp.
    /// </summary>
    internal static bool Token(string? value) => value?.Length == 43 && Regex.IsMatch(value, "^[A-Za-z0-9_-]{43}$");
    internal static bool Boot(string? value) => value?.Length == 64 && Regex.IsMatch(value, "^[a-f0-9]{64}$");

    internal static RestartIntent? Authorise(JsonElement data, RestartGrant? grant, string boot, double now, bool allowed, int currentSession, RestartIntent? pending)
    {
        // Only one pending intent is allowed, and the grant must be in control mode, unexpired and
        // tied to the current session.
        if (!allowed || grant is null || grant.Mode != "control" || grant.Expires <= now || !Boot(boot) || currentSession <= 0 || currentSession != grant.WindowsSession || pending is not null) return null;
        try
        {
            if (data.GetProperty("mode").GetString() != "control" || data.GetProperty("windowsSession").GetInt32() != currentSession) return null;
            // A JSON null string passes here but then fails Token or Boot in Valid.
            var intent = new RestartIntent(data.GetProperty("sessionId").GetString()!, data.GetProperty("restartId").GetString()!, data.GetProperty("sourceBoot").GetString()!, data.GetProperty("expires").GetDouble(), now);
            // Expires is capped by the grant, so an intent never outlives its grant.
            return intent.Valid(now) && intent.SessionId == grant.SessionId && intent.SourceBoot == boot && intent.Expires <= grant.Expires ? intent : null;
        }
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException) { return null; }
    }

    internal static string? BootStamp(string? dmtf)
    {
        if (dmtf?.Length != 25 || !Regex.IsMatch(dmtf, @"^\d{14}\.\d{6}[+-]\d{3}$")) return null;
        try
        {
            var seconds = DateTime.ParseExact(dmtf[..21], "yyyyMMddHHmmss.ffffff", System.Globalization.CultureInfo.InvariantCulture);
            // The trailing three digits are an offset in minutes, so "-300" gives -300.
            var minutes = int.Parse(dmtf[22..], System.Globalization.CultureInfo.InvariantCulture) * (dmtf[21] == '-' ? -1 : 1);
            var instant = new DateTimeOffset(seconds, TimeSpan.FromMinutes(minutes));
            // Hashing UTC ticks gives the same stamp for one instant written with different
            // offsets.
            return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(instant.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture)))).ToLowerInvariant();
        }
        catch (ArgumentException) { return null; }
        catch (FormatException) { return null; }
    }
}
