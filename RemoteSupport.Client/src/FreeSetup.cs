using System.Net;
using System.Text;
using System.Text.Json;
using RemoteSupport.Shared;

namespace RemoteSupport.Client;

/// <summary>
/// The free plan's requests to the server around adding this computer: may it be added, and once the
/// agent service is installed and has its identity, how it is reached: with an unattended password,
/// or by asking whoever is at it. Each answers 2xx when done, otherwise <c>{"reason": "…"}</c>.
/// </summary>
internal static class FreeSetup
{
    /// <summary>
    /// Asks the company's server whether its plan lets this computer be added. Null means go ahead,
    /// anything else is the sentence to show. This computer's agent identity, when it already has one,
    /// goes along, so that a computer already on the list is not counted twice.
    /// </summary>
    public static async Task<string?> MayAddAsync(string origin, string slug)
    {
        (HttpStatusCode? status, _, string problem) = await PostAsync(
            DownloadIdentity.HttpOrigin(origin) + "/api/free/may-add",
            new { slug, deviceId = ReadAgentIdentity()?.DeviceId ?? "" }, TimeSpan.FromSeconds(20));
        return status is { } s && (int)s / 100 == 2 ? null : problem;
    }

    /// <summary>The identity the freshly installed agent service writes, once it is there; null when it
    /// has not turned up in time. Its caller may block the window thread on it (UninstallFromWindows), so
    /// it does not go back there.</summary>
    public static async Task<DeviceIdentity?> WaitForIdentityAsync(TimeSpan timeout)
    {
        DateTime until = DateTime.UtcNow + timeout;
        while (true)
        {
            DeviceIdentity? id = ReadAgentIdentity();
            if (id is not null || DateTime.UtcNow >= until)
            {
                return id;
            }

            await Task.Delay(500).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sets this computer's unattended password. "" when it is set, otherwise why not. The server may not
    /// know the agent yet (it has only just started), so it is asked again until <paramref name="timeout"/>.
    /// <paramref name="onUntrustedEndpoint"/> hears whether the computer must first be confirmed in the
    /// console as the same machine (it was on the list before).
    /// </summary>
    public static async Task<string?> SetPasswordAsync(string serverUrl, string tenantKey, DeviceIdentity who,
        string password, TimeSpan timeout, ClientSetup.Log? log, Action<bool> onUntrustedEndpoint)
    {
        (bool done, JsonElement answer, string problem) = await UntilKnownAsync(
            DownloadIdentity.HttpOrigin(serverUrl) + "/api/free/password",
            new { tenantKey, deviceId = who.DeviceId, password }, timeout, log);
        if (!done)
        {
            return problem;
        }

        onUntrustedEndpoint(answer.ValueKind == JsonValueKind.Object
                            && answer.TryGetProperty("awaitingConfirm", out JsonElement confirm)
                            && confirm.ValueKind == JsonValueKind.True);
        log?.Say("The unattended password is set.");
        return "";
    }

    /// <summary>
    /// Says this computer has no unattended password: whoever is at it is asked to allow each connection.
    /// "" when the server took it, otherwise why not.
    /// </summary>
    public static async Task<string?> SetAttendedOnlyAsync(string serverUrl, string tenantKey, DeviceIdentity who,
        TimeSpan timeout, ClientSetup.Log? log)
    {
        (bool done, _, string problem) = await UntilKnownAsync(
            DownloadIdentity.HttpOrigin(serverUrl) + "/api/free/attended-only",
            new { tenantKey, deviceId = who.DeviceId }, timeout, log);
        if (!done)
        {
            return problem;
        }

        log?.Say("This computer asks whoever is at it before each connection.");
        return "";
    }

    private static DeviceIdentity? ReadAgentIdentity()
    {
        try
        {
            return File.Exists(DeviceIdentity.MachineFile)
                   && JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(DeviceIdentity.MachineFile), Json.Options)
                       is { DeviceId.Length: > 0 } id
                ? id
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Still being written.
            return null;
        }
    }

    /// <summary>Posts until the server knows the device (404 means it does not yet) or time is up.</summary>
    private static async Task<(bool done, JsonElement answer, string problem)> UntilKnownAsync(
        string url, object body, TimeSpan timeout, ClientSetup.Log? log)
    {
        DateTime until = DateTime.UtcNow + timeout;
        while (true)
        {
            TimeSpan left = until - DateTime.UtcNow;
            (HttpStatusCode? status, JsonElement answer, string problem) =
                await PostAsync(url, body, left > TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
            if (status is { } s && (int)s / 100 == 2)
            {
                return (true, answer, "");
            }

            log?.Say(problem);
            if (status is not (null or HttpStatusCode.NotFound) || DateTime.UtcNow + TimeSpan.FromSeconds(2) >= until)
            {
                return (false, answer, problem);
            }

            await Task.Delay(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>
    /// One JSON request: the status (null when the server could not be reached), the answer's JSON, and the
    /// sentence saying what went wrong when it is not 2xx.
    /// </summary>
    private static async Task<(HttpStatusCode? status, JsonElement answer, string problem)> PostAsync(
        string url, object body, TimeSpan timeout)
    {
        using HttpClient http = new() { Timeout = timeout };
        try
        {
            using HttpResponseMessage response = await http.PostAsync(url,
                new StringContent(JsonSerializer.Serialize(body, Json.Options), Encoding.UTF8, "application/json"));
            string text = await response.Content.ReadAsStringAsync();
            JsonElement answer = default;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(text);
                answer = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
            }

            string reason = answer.ValueKind == JsonValueKind.Object
                            && answer.TryGetProperty("reason", out JsonElement r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() ?? ""
                : "";
            return (response.StatusCode, answer,
                reason.Length > 0 ? reason : "The support server answered " + (int)response.StatusCode + " " + response.ReasonPhrase + ".");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (null, default, "The support server could not be reached. Check the internet connection and try again. (" + e.Message + ")");
        }
    }
}
