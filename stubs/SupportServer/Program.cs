// A stand-in for the real support server, for running and testing the programs here.
// Serves each company's brand.json and logo from the data folder (--data DIR, default: the data
// folder copied beside this program), the device WebSocket (/ws/device, DeviceHub.cs), and a small
// control API under /control that plays the technician's side.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using RemoteSupport.Shared;
using SupportServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var dataDir = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
var app = builder.Build();
var hub = new DeviceHub(CompanyOfTenant, app.Services.GetRequiredService<ILogger<DeviceHub>>());

// The company's folder for a slug, or null when there is no such company.
string? CompanyDir(string slug)
{
    if (slug.Length == 0 || slug.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-'))) return null;
    var dir = Path.Combine(dataDir, slug);
    return File.Exists(Path.Combine(dir, "brand.json")) ? dir : null;
}

JsonNode ReadBrand(string dir) => JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "brand.json")))!;

// The slug of the company whose tenant key this is, or null.
string? CompanyOfTenant(string tenantKey) =>
    tenantKey.Length == 0 || !Directory.Exists(dataDir) ? null
    : Directory.GetDirectories(dataDir).Select(Path.GetFileName)
        .FirstOrDefault(slug => CompanyDir(slug!) is { } dir && (string?)ReadBrand(dir)["tenantKey"] == tenantKey);

string? LogoFile(string dir)
{
    var logo = (string?)ReadBrand(dir)["logo"] ?? "";
    var file = Path.Combine(dir, Path.GetFileName(logo));
    return logo.Length > 0 && File.Exists(file) ? file : null;
}

string Origin(HttpRequest req) => $"{req.Scheme}://{req.Host}";

app.MapGet("/download/{slug}/brand.json", (string slug, HttpRequest req) =>
{
    if (CompanyDir(slug) is not { } dir) return Results.Text("No such company: " + slug, statusCode: 404);
    var brand = ReadBrand(dir);
    // Copies connect back to this server, wherever it runs.
    brand["serverUrl"] = Origin(req);
    return Results.Text(brand.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), "application/json");
});

app.MapGet("/logo/{slug}", (string slug) =>
{
    if (CompanyDir(slug) is not { } dir || LogoFile(dir) is not { } file) return Results.Text("No logo for " + slug, statusCode: 404);
    var type = Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif",
        ".ico" => "image/x-icon", ".svg" => "image/svg+xml", _ => "application/octet-stream",
    };
    return Results.File(file, type);
});

app.UseWebSockets();
app.Map("/ws/device", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    // Ended by the device going or by this server stopping, which would otherwise wait for it.
    using var ends = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
    await hub.RunAsync(ws, ends.Token);
});

// ---- Control API: the technician's side ------------------------------------------------------

var control = app.MapGroup("/control/devices");
var hosts = HostRoutes.Map(app, hub);

control.MapGet("", () => hub.All().Select(d => new
{
    id = d.Id, role = d.Role.ToString(), company = d.Company, machineName = d.MachineName,
    online = d.Socket is not null, can = d.Can, brandHash = d.BrandHash,
    installedFor = d.InstalledFor is { } p ? new { p.First, p.Surname, p.Email } : null,
    call = d.Call is { } c ? new
    {
        status = d.AcceptedBy.Length > 0 ? "accepted" : "ringing", acceptedBy = d.AcceptedBy,
        c.Name, c.Subject, c.Details, c.Email, screenshotBytes = c.Screenshot?.Length ?? 0,
    } : null,
    session = d.SessionId.Length > 0 ? new { sessionId = d.SessionId, technician = d.Technician } : null,
    unattended = hub.UnattendedState(d),
    outsiderCode = d.Code.Length > 0 ? new { code = d.Code, @for = d.CodeFor, expiresUtc = d.CodeExpiresUtc } : null,
}));

control.MapGet("/{id}/sent", (string id) =>
    hub.Find(id) is { } d ? Results.Text(new JsonArray(hub.SentBy(d)).ToJsonString(), "application/json") : NoDevice(id));

control.MapPost("/{id}/accept", (string id, HttpRequest req) => With(id, req, async (Device d, TechBody b) =>
{
    if (d.Call is null || d.AcceptedBy.Length > 0) return Results.Text("No support request is ringing on " + id, statusCode: 409);
    d.AcceptedBy = Or(b.Technician, "Sam Taylor");
    d.Technician = d.AcceptedBy;
    return await Deliver(d, new CallUpdateMsg { Call = new CallInfo { Status = CallStatus.Accepted, AcceptedBy = d.AcceptedBy } });
}));

control.MapPost("/{id}/chat", (string id, HttpRequest req) => With(id, req, (Device d, ChatMsg m) =>
{
    m.FromTech = true;
    m.From = Or(m.From, Or(d.Technician, "Sam Taylor"));
    m.Ts = DateTimeOffset.UtcNow;
    return Deliver(d, m);
}));

control.MapPost("/{id}/session/start", (string id, HttpRequest req) => With(id, req, (Device d, StartSessionMsg m) =>
{
    m.SessionId = Guid.NewGuid().ToString("N");
    m.HostToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    m.TechnicianName = Or(m.TechnicianName, Or(d.Technician, "Sam Taylor"));
    d.SessionId = m.SessionId;
    d.Technician = m.TechnicianName;
    d.Call = null;
    hosts.Expect(d, m);
    return Deliver(d, m);
}));

control.MapPost("/{id}/session/state", (string id, HttpRequest req) => With(id, req, (Device d, SessionStateMsg m) =>
{
    m.SessionId = Or(m.SessionId, d.SessionId);
    m.TechnicianName = Or(m.TechnicianName, d.Technician);
    return Deliver(d, m);
}));

control.MapPost("/{id}/audio", (string id, HttpRequest req) => With(id, req, (Device d, AudioStatusMsg m) => Deliver(d, m)));
control.MapPost("/{id}/files", (string id, HttpRequest req) => With(id, req, (Device d, FileActivityMsg m) => Deliver(d, m)));
control.MapPost("/{id}/recording", (string id, HttpRequest req) => With(id, req, (Device d, RecordingStateMsg m) =>
{
    m.By = Or(m.By, d.Technician);
    return Deliver(d, m);
}));

// Somebody with the live one-time code connects (which uses it up), or later leaves.
control.MapPost("/{id}/outsider-joined", (string id, HttpRequest req) => With(id, req, async (Device d, OutsiderJoinedMsg m) =>
{
    if (!m.Left)
    {
        if (d.Code.Length == 0) return Results.Text("No one-time code is live on " + id, statusCode: 409);
        d.JoinedName = d.CodeFor;
        d.Code = d.CodeFor = "";
    }
    m.Name = Or(m.Name, d.JoinedName);
    var r = await Deliver(d, m);
    if (!m.Left) await hub.SendAsync(d, hub.OutsiderState(d));
    return r;
}));

control.MapPost("/{id}/voice", (string id, HttpRequest req) => With(id, req, (Device d, VoiceStateMsg m) =>
{
    m.Technicians = Or(m.Technicians, d.Technician);
    d.VoiceCall = m.Call;
    d.VoiceTechnicians = m.Technicians;
    return Deliver(d, m);
}));

control.MapPost("/{id}/session/end", (string id, HttpRequest req) => With(id, req, async (Device d, SessionEndedMsg m) =>
{
    m.SessionId = Or(m.SessionId, d.SessionId);
    d.SessionId = "";
    d.VoiceCall = false;
    await hosts.EndAsync(m.SessionId);
    return await Deliver(d, m);
}));

// The company's branding as it is now in the data folder (another company's with {"slug": ...}).
control.MapPost("/{id}/branding", (string id, HttpRequest req) => With(id, req, (Device d, SlugBody b) =>
{
    if (CompanyDir(Or(b.Slug, d.Company)) is not { } dir) return Task.FromResult(Results.Text("No such company", statusCode: 404));
    var json = File.ReadAllBytes(Path.Combine(dir, "brand.json"));
    var logo = LogoFile(dir) is { } f ? File.ReadAllBytes(f) : null;
    var look = JsonSerializer.Deserialize<Branding>(json, Json.Options)!;
    look.ServerUrl = Origin(req);
    var hash = Convert.ToHexStringLower(SHA256.HashData([.. json, .. logo ?? []]))[..16];
    return Deliver(d, new BrandingMsg { Hash = hash, Look = look, LogoData = logo });
}));

// Any wire message, as it goes on the wire: {"type": "...", ...}.
control.MapPost("/{id}/send", async (string id, HttpRequest req) =>
{
    if (hub.Find(id) is not { } d) return NoDevice(id);
    var frame = await new StreamReader(req.Body).ReadToEndAsync();
    object? msg;
    try { msg = Wire.Decode(frame); } catch (JsonException e) { return Results.Text(e.Message, statusCode: 400); }
    return msg is null ? Results.Text("Not a wire message (no known \"type\")", statusCode: 400) : await Deliver(d, msg);
});

// The agent service's jobs (AgentRoutes.cs).
AgentRoutes.Map(app, control, hub, dataDir);
// Setting a computer up and taking it off (SetupRoutes.cs).
SetupRoutes.Map(app, hub, CompanyDir, CompanyOfTenant, int.TryParse(builder.Configuration["free-devices"], out var free) ? free : 3);

_ = Task.Run(async () =>
{
    using var tick = new PeriodicTimer(TimeSpan.FromSeconds(5));
    while (await tick.WaitForNextTickAsync(app.Lifetime.ApplicationStopping)) await hub.SweepAsync();
});

app.Logger.LogInformation("Company data from {Dir}", dataDir);
app.Run();

static string Or(string? s, string fallback) => string.IsNullOrWhiteSpace(s) ? fallback : s;

static IResult NoDevice(string id) => Results.Text("No device " + id, statusCode: 404);

// The device and the request's JSON body (any content type; empty = defaults), then the handler.
async Task<IResult> With<T>(string id, HttpRequest req, Func<Device, T, Task<IResult>> handle) where T : new()
{
    if (hub.Find(id) is not { } d) return NoDevice(id);
    var text = await new StreamReader(req.Body).ReadToEndAsync();
    T body;
    try { body = text.Trim().Length == 0 ? new T() : JsonSerializer.Deserialize<T>(text, Json.Options) ?? new T(); }
    catch (JsonException e) { return Results.Text(e.Message, statusCode: 400); }
    return await handle(d, body);
}

// Sends and answers with the frame that went, or 409 when the device is not connected.
async Task<IResult> Deliver(Device d, object msg) =>
    await hub.SendAsync(d, msg)
        ? Results.Text(Wire.Encode(msg), "application/json")
        : Results.Text($"Device {d.Id} is not connected.", statusCode: 409);

sealed class TechBody { public string? Technician { get; set; } }
sealed class SlugBody { public string? Slug { get; set; } }
