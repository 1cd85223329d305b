// A stand-in for the real support server, for running and testing the programs here.
// The server's part of setting a computer up and taking it off: the free plan's device limit and how
// an added computer is reached (/api/free/...), a device leaving the list (/api/device/uninstalling)
// and whether it has (/api/device/removed), with the free company's list under /control/free.
using System.Text.Json;
using RemoteSupport.Shared;

namespace SupportServer;

public static class SetupRoutes
{
    private sealed class Body
    {
        public string Slug { get; set; } = "";
        public string TenantKey { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string Password { get; set; } = "";
    }

    private sealed record Gone(string Company, string MachineName);

    private static readonly object Gate = new();
    // Devices that left their company's list, by id.
    private static readonly Dictionary<string, Gone> Removed = new();
    // How each added free computer is reached: "password" or "attended only".
    private static readonly Dictionary<string, string> Reached = new();
    // Computers that were on the list before under another id, until the console confirms them.
    private static readonly HashSet<string> AwaitingConfirm = new();

    /// <param name="companyDir">The company's data folder for a slug, null when there is none.</param>
    /// <param name="companyOfTenant">The slug of the company a tenant key is, null when none.</param>
    /// <param name="freeDevices">How many computers a free company may add (--free-devices, default 3).</param>
    public static void Map(WebApplication app, DeviceHub hub, Func<string, string?> companyDir,
        Func<string, string?> companyOfTenant, int freeDevices)
    {
        bool IsFree(string dir) =>
            JsonSerializer.Deserialize<Branding>(File.ReadAllText(Path.Combine(dir, "brand.json")), Json.Options)?.Free == true;

        // The company's computers: its agents that have connected and not left the list.
        List<Device> Listed(string company)
        {
            lock (Gate)
                return hub.All().Where(d => d.Role == DeviceRole.Agent && d.Company == company && !Removed.ContainsKey(d.Id)).ToList();
        }

        IResult No(int status, string reason) => Results.Json(new { reason }, statusCode: status);

        // The company of a free plan's request and its agent, or why not.
        (Device? agent, IResult? refusal) FreeAgent(Body b)
        {
            if (companyOfTenant(b.TenantKey) is not { } company) return (null, No(403, "The support server does not know this company."));
            if (!IsFree(companyDir(company)!)) return (null, No(403, "This company is not on the free plan."));
            if (hub.Find(b.DeviceId) is not { Role: DeviceRole.Agent } d || d.TenantKey != b.TenantKey || Removed.ContainsKey(d.Id))
                return (null, No(404, "The support server has not heard from this computer's service yet."));
            return (d, null);
        }

        app.MapPost("/api/free/may-add", (Body b) =>
        {
            if (companyDir(b.Slug) is not { } dir) return No(404, "\"" + b.Slug + "\" is not a company this server supports.");
            if (!IsFree(dir)) return No(403, "This company is not on the free plan.");
            var others = Listed(b.Slug).Count(d => d.Id != b.DeviceId);
            var name = JsonSerializer.Deserialize<Branding>(File.ReadAllText(Path.Combine(dir, "brand.json")), Json.Options)!.CompanyName;
            return others >= freeDevices
                ? No(403, $"{name}'s free plan has room for {freeDevices} computers, and all of them are taken. Remove one from the console first.")
                : Results.Json(new { ok = true });
        });

        app.MapPost("/api/free/password", (Body b) =>
        {
            var (d, refusal) = FreeAgent(b);
            if (d is null) return refusal!;
            if (b.Password.Length < 8) return No(400, "The unattended password must be at least 8 characters long.");
            bool confirm;
            lock (Gate)
            {
                d.Password = b.Password;
                d.UnattendedOn = true;
                d.UnattendedUntil = null;
                Reached[d.Id] = "password";
                // On the list before under another identity (it was removed, then installed again).
                if (Removed.Any(r => r.Key != d.Id && r.Value.Company == d.Company
                                     && r.Value.MachineName.Equals(d.MachineName, StringComparison.OrdinalIgnoreCase)))
                    AwaitingConfirm.Add(d.Id);
                confirm = AwaitingConfirm.Contains(d.Id);
            }
            return Results.Json(new { awaitingConfirm = confirm });
        });

        app.MapPost("/api/free/attended-only", (Body b) =>
        {
            var (d, refusal) = FreeAgent(b);
            if (d is null) return refusal!;
            lock (Gate)
            {
                d.Password = "";
                d.UnattendedOn = false;
                Reached[d.Id] = "attended only";
            }
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/device/removed", (Body b) =>
        {
            if (companyOfTenant(b.TenantKey) is not { } company) return No(403, "The support server does not know this company.");
            lock (Gate) return Results.Json(new { removed = Removed.TryGetValue(b.DeviceId, out var gone) && gone.Company == company });
        });

        // The computer is being uninstalled: it leaves its company's list.
        app.MapPost("/api/device/uninstalling", (Body b) =>
        {
            if (companyOfTenant(b.TenantKey) is not { } company) return No(403, "The support server does not know this company.");
            if (hub.Find(b.DeviceId) is not { } d || d.TenantKey != b.TenantKey) return No(404, "No such computer.");
            lock (Gate)
            {
                Removed[d.Id] = new Gone(company, d.MachineName);
                Reached.Remove(d.Id);
                d.Password = "";
                d.UnattendedOn = false;
            }
            app.Logger.LogInformation("Device {Id} ({Company}) is being uninstalled", d.Id, company);
            return Results.Json(new { ok = true });
        });

        // The console's list of a free company's computers.
        app.MapGet("/control/free/{slug}", (string slug) =>
        {
            lock (Gate)
                return Results.Json(Listed(slug).Select(d => new
                {
                    id = d.Id, machineName = d.MachineName, online = d.Socket is not null,
                    reached = Reached.GetValueOrDefault(d.Id, ""), awaitingConfirm = AwaitingConfirm.Contains(d.Id),
                }).Concat(Removed.Where(r => r.Value.Company == slug).Select(r => new
                {
                    id = r.Key, machineName = r.Value.MachineName, online = false, reached = "removed", awaitingConfirm = false,
                })));
        });
    }
}
