using System.Text.Json;
using RemoteSupport.Client;
using RemoteSupport.Shared;
using RemoteSupport.UI;
using Xunit;

namespace RemoteSupport.Tests;

/// The downloaded copy: whose it is, the branding fetched for it, and one running copy.
[Collection("Windows")]
public class ClientTests : IDisposable
{
    private readonly StandInServer _server;
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-client-" + Guid.NewGuid().ToString("N"))).FullName;

    public ClientTests(StandInServer server)
    {
        _server = server;
        Launcher.CacheRoot = Path.Combine(_dir, "cache");
    }
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    private string Exe(string name, string? zone = null)
    {
        var exe = Path.Combine(_dir, name);
        File.WriteAllText(exe, "");
        if (zone is not null) File.WriteAllText(exe + ":Zone.Identifier", zone);
        return exe;
    }

    [Fact]
    public void IdentifyTakesTheDownloadAddressThenTheFileNameThenTheLastCompany()
    {
        string? Asked() => throw new InvalidOperationException("asked although the copy could tell");
        var zone = "[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://help.example.com/companies\r\nHostUrl=https://help.example.com:8443/download/northwind-help/RemoteSupport_northwind-help.exe\r\n";

        var byZone = Launcher.Identify(Exe("RemoteSupport_contoso-free.exe", zone), Asked)!;
        Assert.Equal(("https://help.example.com:8443", "northwind-help", "the address it was downloaded from"), (byZone.Server, byZone.Slug, byZone.How));

        // Without a zone identifier and with no company used before, the file name alone names no server.
        Assert.Null(Launcher.Identify(Exe("RemoteSupport_contoso-free (2).exe"), () => null));

        Directory.CreateDirectory(Launcher.CacheRoot!);
        File.WriteAllText(Path.Combine(Launcher.CacheRoot!, "last.json"),
            JsonSerializer.Serialize(new Launcher.Identity("ws://127.0.0.1:5080/ws", "northwind-help", "")));
        var byName = Launcher.Identify(Exe("RemoteSupport_contoso-free (2).exe"), Asked)!;
        Assert.Equal(("http://127.0.0.1:5080", "contoso-free", "its file name"), (byName.Server, byName.Slug, byName.How));

        var byLast = Launcher.Identify(Exe("RemoteSupport.Client.exe"), Asked)!;
        Assert.Equal(("northwind-help", "the last company used on this PC"), (byLast.Slug, byLast.How));
    }

    [Fact]
    public void AddressesAndCodesAreReadStrictly()
    {
        Assert.True(DownloadIdentity.IsSlug("northwind-help"));
        Assert.False(DownloadIdentity.IsSlug("-northwind"));
        Assert.False(DownloadIdentity.IsSlug("North Wind"));
        Assert.Equal("https://help.example.com", DownloadIdentity.HttpOrigin("wss://help.example.com/ws/device"));
        Assert.Equal("http://127.0.0.1:5080", DownloadIdentity.HttpOrigin("http://127.0.0.1:5080/download/x/brand.json"));
        Assert.Equal("https://help.example.com", DownloadIdentity.HttpOrigin("help.example.com"));
        Assert.Equal((null, null), DownloadIdentity.FromZoneIdentifier("[ZoneTransfer]\nZoneId=3\nHostUrl=https://example.com/files/setup.exe\n"));
        Assert.Null(DownloadIdentity.SlugFromFileName(@"C:\Downloads\RemoteSupport.Client.exe"));
    }

    [Fact]
    public void OnlyASecureOrLocalServerIsUsed()
    {
        Assert.Null(SecureTransport.Refusal("https://help.example.com"));
        Assert.Null(SecureTransport.Refusal("http://127.0.0.1:5080"));
        Assert.Contains("secure", SecureTransport.Refusal("http://help.example.com"));
        Assert.NotNull(SecureTransport.Refusal("nonsense"));
    }

    [Fact]
    public void ThePersonGivenMustBeComplete()
    {
        Assert.Equal("", GivenPerson.Problem("Ada", "Lovelace", "ada@example.com"));
        Assert.Contains("first name", GivenPerson.Problem(" ", "Lovelace", "ada@example.com"));
        Assert.Contains("surname", GivenPerson.Problem("Ada", "", "ada@example.com"));
        Assert.Contains("email", GivenPerson.Problem("Ada", "Lovelace", "ada@example"));
        var before = GivenPerson.Make("Ada", "Lovelace", "mailto:<ada@example.com>", null);
        Assert.Equal(("Ada Lovelace", "ada@example.com"), (before.Name, before.Email));
        Assert.Same(before, GivenPerson.Make(" ada", "LOVELACE ", "ada@example.com", before));
    }

    private static T? Find<T>(Control root, Func<T, bool> which) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && which(t) ? t : Find(c, which)).FirstOrDefault(c => c is not null);

    [Fact]
    public void WriteIconSwitchWritesTheBrandedIcon()
    {
        var ico = Path.Combine(_dir, "out", "brand.ico");
        Assert.Equal(0, StandInServer.RunClient(Path.Combine(_dir, "app"), "RemoteSupport.Client.exe", "--write-icon", ico));
        using var icon = new Icon(ico, 32, 32);
        Assert.Equal(32, icon.Width);
        Assert.Equal(2, StandInServer.RunClient(Path.Combine(_dir, "app"), "RemoteSupport.Client.exe", "--write-icon"));
    }

    [Fact]
    public void IdentifySwitchTellsWhoseCopyItIsAndFetchesItsBranding()
    {
        var app = _server.NorthwindDownload(_dir);
        var json = Path.Combine(_dir, "id.json");

        Assert.Equal(0, StandInServer.RunClient(app, "RemoteSupport_northwind-help.exe", "--identify", json));

        var id = JsonDocument.Parse(File.ReadAllText(json)).RootElement;
        Assert.Equal("northwind-help", id.GetProperty("slug").GetString());
        Assert.Equal("Northwind Help", id.GetProperty("company").GetString());
        Assert.Equal(_server.Origin, id.GetProperty("url").GetString());
        Assert.True(id.GetProperty("hasKey").GetBoolean());
        Assert.True(File.Exists(Path.Combine(id.GetProperty("cache").GetString()!, "northwind-help", "branding", "logo.png")));
    }

    [Fact]
    public void FetchNamesAnUnknownCompanyAndFallsBackToTheCachedBranding()
    {
        var (none, why) = Launcher.FetchBrandingAsync(new Launcher.Identity(_server.Origin, "nobody-here", "")).Result;
        Assert.Null(none);
        Assert.Equal("\"nobody-here\" is not a company this server supports, or its support has been switched off.", why);

        var (fetched, _) = Launcher.FetchBrandingAsync(new Launcher.Identity(_server.Origin, "northwind-help", "")).Result;
        Assert.True(fetched!.HasLogo);
        var (kept, offline) = Launcher.FetchBrandingAsync(new Launcher.Identity("http://127.0.0.1:9", "northwind-help", "")).Result;
        Assert.Equal(("Northwind Help", ""), (kept!.CompanyName, offline));
        var (lost, unreachable) = Launcher.FetchBrandingAsync(new Launcher.Identity("http://127.0.0.1:9", "contoso-free", "")).Result;
        Assert.Null(lost);
        Assert.StartsWith("Could not reach http://127.0.0.1:9.", unreachable);
        Assert.Contains("secure", Launcher.FetchBrandingAsync(new Launcher.Identity("http://help.example.com", "northwind-help", "")).Result.Error);
    }

    [Fact]
    public void TheLauncherOffersHelpNowOrTheRunningCopy()
    {
        var (brand, _) = Launcher.FetchBrandingAsync(new Launcher.Identity(_server.Origin, "northwind-help", "")).Result;
        using (var form = new LauncherForm(brand!, "northwind-help", canInstall: false, installed: false))
        {
            form.Show();
            Find<RoundButton>(form, b => b.Text == "Get help now")!.PerformClick();
            Assert.Equal(LauncherForm.Outcome.RunNow, form.Result);
        }
        using (var form = new LauncherForm(brand!, "northwind-help", canInstall: false, installed: false, alreadyRunning: true))
        {
            form.Show();
            Find<RoundButton>(form, b => b.Text == "Open it")!.PerformClick();
            Assert.Equal(LauncherForm.Outcome.OpenRunning, form.Result);
        }

        Launcher.PrepareRunNow("northwind-help");   // a build folder carries no payload: nothing to extract
        Assert.False(Directory.Exists(Path.Combine(Launcher.BrandDir("northwind-help"), "bin")));
    }

    [Fact]
    public void ASecondStartHandsOverToTheRunningCopy()
    {
        using var form = new Form();
        _ = form.Handle;
        using var first = RunningCopy.TryTake();
        Assert.NotNull(first);
        Assert.True(RunningCopy.IsRunning());
        Assert.Null(RunningCopy.TryTake());

        var asked = new List<string>();
        RunningCopy.Listen().Start(form, () => asked.Add("open"), () => asked.Add("uninstall"));
        bool opened = false, uninstalled = false;
        var ask = Task.Run(() => { opened = RunningCopy.AskToOpen(); uninstalled = RunningCopy.AskToUninstall(); });
        while (!ask.IsCompleted) Application.DoEvents();
        Application.DoEvents();

        Assert.True(opened && uninstalled);
        Assert.Equal(new[] { "open", "uninstall" }, asked);
        first!.Dispose();
        Assert.False(RunningCopy.IsRunning());
        Assert.False(RunningCopy.AskToOpen());
    }
}
