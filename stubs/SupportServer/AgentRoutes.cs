// A stand-in for the real support server, for running and testing the programs here.
// The server's side of the agent service's jobs, under the control API: Ctrl+Alt+Del with its
// result, the health check on or off with its status, removing the computer, and offering an update
// served from a folder (--updates DIR, default the data folder's "updates"). A session start (with
// showNotice) and a branding push use the routes every device has (Program.cs).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RemoteSupport.Shared;

namespace SupportServer;

public static class AgentRoutes
{
    // Packages made for offers, by file name.
    private static readonly ConcurrentDictionary<string, byte[]> Packages = new();

    public static void Map(WebApplication app, RouteGroupBuilder control, DeviceHub hub, string dataDir)
    {
        var updates = Path.GetFullPath(app.Configuration["updates"] ?? Path.Combine(dataDir, "updates"));

        // Sends Ctrl+Alt+Del and answers with the agent's result.
        control.MapPost("/{id}/ctrl-alt-del", (string id) =>
            AskAsync(hub, id, new SysActionMsg { Action = "ctrl_alt_del" }, "sysActionResult", TimeSpan.FromSeconds(10)));

        // {"on":true,"baseUrl":"https://…"}: answers with the agent's health-check status.
        control.MapPost("/{id}/health-check", async (string id, HttpRequest req) =>
            await Body<HealthCheckWantMsg>(req) is { } want
                ? await AskAsync(hub, id, want, "healthCheckStatus", TimeSpan.FromSeconds(90))
                : Results.Text("Not a health-check body", statusCode: 400));

        // {"reason":"…"}: the computer is no longer one of the company's.
        control.MapPost("/{id}/remove", async (string id, HttpRequest req) =>
        {
            var m = await Body<RemovedMsg>(req) ?? new RemovedMsg();
            if (m.Reason.Trim().Length == 0) m.Reason = "removed from the company's list";
            return await AskAsync(hub, id, m, null, TimeSpan.Zero);
        });

        // Offers the revision in the updates folder, zipped, at the version stamped in its agent.
        control.MapPost("/{id}/update", async (string id) =>
        {
            var exe = Path.Combine(updates, "RemoteSupport.Agent.exe");
            if (!File.Exists(exe)) return Results.Text("No RemoteSupport.Agent.exe in " + updates, statusCode: 409);
            var version = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (var f in Directory.GetFiles(updates, "*", SearchOption.AllDirectories))
                    archive.CreateEntryFromFile(f, Path.GetRelativePath(updates, f).Replace('\\', '/'));
            var name = $"agent-{version}.zip";
            Packages[name] = zip.ToArray();
            var offer = new UpdateOfferMsg { Version = version, Url = "/updates/" + name, Sha256 = Convert.ToHexStringLower(SHA256.HashData(Packages[name])) };
            return await AskAsync(hub, id, offer, null, TimeSpan.Zero);
        });

        app.MapGet("/updates/{name}", (string name) =>
            Packages.TryGetValue(name, out var zip) ? Results.Bytes(zip, "application/zip") : Results.Text("No package " + name, statusCode: 404));
    }

    private static async Task<T?> Body<T>(HttpRequest req) where T : class, new()
    {
        var text = await new StreamReader(req.Body).ReadToEndAsync();
        try { return text.Trim().Length == 0 ? new T() : JsonSerializer.Deserialize<T>(text, Json.Options); }
        catch (JsonException) { return null; }
    }

    // Sends the message; with an answer type, waits for the device's next frame of that type and
    // answers with it (504 when none came), otherwise with the frame that went.
    private static async Task<IResult> AskAsync(DeviceHub hub, string id, object msg, string? answer, TimeSpan wait)
    {
        if (hub.Find(id) is not { } d) return Results.Text("No device " + id, statusCode: 404);
        var before = hub.SentBy(d).Length;
        if (!await hub.SendAsync(d, msg)) return Results.Text($"Device {id} is not connected.", statusCode: 409);
        if (answer is null) return Results.Text(Wire.Encode(msg), "application/json");
        for (var until = DateTime.UtcNow + wait; DateTime.UtcNow < until; await Task.Delay(100))
        {
            if (hub.SentBy(d).Skip(before).LastOrDefault(n => n is JsonObject o && (string?)o["type"] == answer) is { } got)
                return Results.Text(got.ToJsonString(), "application/json");
        }
        return Results.Text($"Device {id} sent no {answer} within {wait.TotalSeconds:0} s.", statusCode: 504);
    }
}
