using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using RemoteSupport.Shared;

namespace RemoteSupport.Client;

/// Who a copy of the Client is for.
/// A copy says where it came from in two places, and they can disagree: what a downloaded file carries
/// (its zone identifier) and what its file name carries.
public static class Launcher
{
    public static string? CacheRoot { get; set; }

    public sealed record Identity(string Server, string Slug, string How);

    public static bool InstallIsHere()
    {
        // Installed = the agent service's registered executable has the client beside it.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\RemoteSupportAgent");
            return ClientBesideAgent(key?.GetValue("ImagePath") as string);
        }
        catch { return false; }
    }

    // The service's registered command, quotes out, checked for a client next to it.
    public static bool ClientBesideAgent(string? imagePath)
    {
        var exe = (imagePath ?? "").Trim().Trim('"');
        if (exe.Length == 0) return false;
        try { return File.Exists(Path.Combine(Path.GetDirectoryName(exe) ?? "", "RemoteSupport.Client.exe")); }
        catch { return false; }
    }

    public static bool OnlyOpenTheRunningCopy(bool running, bool installed) => running && !installed;

    // A copy with no branding beside it is one that was downloaded, not installed.
    public static bool IsDownloadedCopy => !File.Exists(Path.Combine(AppContext.BaseDirectory, "branding", "brand.json"));

    private static string LastPath => Path.Combine(CacheRoot!, "last.json");

    /// null when the caller has nothing to go on.
    public static Identity? Identify(string exePath, Func<string?> ask)
    {
        var (server, slug) = DownloadIdentity.FromZoneIdentifier(DownloadIdentity.ReadZoneIdentifier(exePath));

        var byFile = DownloadIdentity.SlugFromFileName(exePath);
        var last = ReadLast();
        var fallbackServer = last?.Server is { Length: > 0 } s ? s : ClientPayload.DefaultServer();

        if (slug is not null && server is not null)
            return new Identity(server, slug, "the address it was downloaded from");
        if (byFile is not null && fallbackServer.Length > 0)
            return new Identity(DownloadIdentity.HttpOrigin(server ?? fallbackServer), byFile, "its file name");
        if (last is not null)
            return last with { How = "the last company used on this PC" };

        var code = (ask() ?? "").Trim().ToLowerInvariant();
        if (!DownloadIdentity.IsSlug(code) || fallbackServer.Length == 0) return null;
        return new Identity(DownloadIdentity.HttpOrigin(fallbackServer), code, "the code typed in");
    }

    private static Identity? ReadLast()
    {
        try
        {
            if (!File.Exists(LastPath)) return null;
            var last = JsonSerializer.Deserialize<Identity>(File.ReadAllText(LastPath));
            return last is not null && DownloadIdentity.IsSlug(last.Slug) && last.Server.Length > 0 ? last : null;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------------------
    // What is shown, fetched from the right place.
    // ---------------------------------------------------------------------------

    public static string BrandDir(string slug) => Path.Combine(CacheRoot!, slug);

    public static async Task<(Branding? Brand, string? Error)> FetchBrandingAsync(Identity id, HttpClient? http = null)
    {
        var dir = BrandDir(id.Slug);
        var bdir = Path.Combine(dir, "branding");
        var own = http is null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            var origin = DownloadIdentity.HttpOrigin(id.Server);
            // What this client is about to run support under. Said to the person, not truncated.
            var refusal = SecureTransport.Refusal(origin);
            if (refusal is not null) return (null, refusal);
            var got = await http.GetAsync(origin + "/download/" + id.Slug + "/brand.json");
            if (got.StatusCode == HttpStatusCode.NotFound)
                return (null, "\"" + id.Slug + "\" is not a company this server supports, or its support has been switched off.");
            got.EnsureSuccessStatusCode();

            var raw = await got.Content.ReadAsStringAsync();
            var brand = JsonSerializer.Deserialize<Branding>(raw, Json.Options);
            if (brand is null || string.IsNullOrEmpty(brand.TenantKey))
                return (null, "The server's answer did not make sense.");

            Directory.CreateDirectory(bdir);
            await File.WriteAllTextAsync(Path.Combine(bdir, "brand.json"), raw);
            try
            {
                var pic = await http.GetAsync(origin + "/logo/" + id.Slug);
                if (pic.IsSuccessStatusCode && !string.IsNullOrEmpty(brand.Logo))
                    await File.WriteAllBytesAsync(Path.Combine(bdir, Path.GetFileName(brand.Logo)), await pic.Content.ReadAsByteArrayAsync());
            }
            catch { /* the letter stands in */ }

            Directory.CreateDirectory(CacheRoot!);
            await File.WriteAllTextAsync(LastPath, JsonSerializer.Serialize(id with { How = "" }));
            return (Branding.LoadFrom(dir), "");
        }
        catch (Exception e)
        {
            // No internet is a possible situation (a laptop at an airport): the branding cached for
            // this company still fills in.
            var kept = Branding.LoadFrom(dir);
            if (kept is not null) return (kept, "");
            return (null, $"Could not reach {DownloadIdentity.HttpOrigin(id.Server)}. Check the internet connection and try again. ({e.Message})");
        }
        finally { if (own) http.Dispose(); }
    }

    // ---------------------------------------------------------------------------
    // Running it right now: the screen is there to help someone, and sitting behind an installation dialog
    // for somebody waiting on a call serves nobody.
    // ---------------------------------------------------------------------------

    public static void PrepareRunNow(string slug)
    {
        if (!ClientPayload.Present) return; // running straight out of a build folder
        var bin = Path.Combine(BrandDir(slug), "bin");
        // The Host with its config and the libraries it loads.
        ClientPayload.ExtractWhere(bin, rel => rel.StartsWith("RemoteSupport.Host.exe", StringComparison.OrdinalIgnoreCase)
            || rel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
        HostSpawner.Directory = bin;       // call home from the screen that has this company on it
    }

    // ---------------------------------------------------------------------------
    // The install, then hand over.
    // ---------------------------------------------------------------------------

    public static string InstalledExe(Branding b) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), SafeName(b.CompanyName), "Remote Support", "RemoteSupport.Client.exe");

    public static string SafeName(string text)
    {
        var s = string.IsNullOrWhiteSpace(text) ? "Remote Support" : text;
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, ' ');
        s = Regex.Replace(s, @"\s+", " ").Trim();
        return s.Length == 0 ? "Remote Support" : s;
    }

    public static string PrepareSetup(string slug, GivenPerson? person = null, string? into = null)
    {
        var dir = into ?? Path.Combine(CacheRoot!, "setup");
        if (into is null && Directory.Exists(dir)) Directory.Delete(dir, true);
        var bdir = Path.Combine(dir, "branding");
        Directory.CreateDirectory(bdir);
        foreach (var f in Directory.EnumerateFiles(Path.Combine(BrandDir(slug), "branding")))
            File.Copy(f, Path.Combine(bdir, Path.GetFileName(f)), overwrite: true);
        person?.Save(dir);
        return dir;
    }

    public static async Task<int> RunInstallerAsync(string setupDir, bool unattended, string log, bool free = false)
    {
        var exe = Environment.ProcessPath!;
        // An installer reached over the network is gone the instant the connection drops in the middle of it,
        // so it is copied next to the setup files first and run from there.
        if (exe.StartsWith(@"\\") || new DriveInfo(Path.GetPathRoot(exe)!).DriveType == DriveType.Network)
        {
            var here = Path.Combine(setupDir, "RemoteSupport.Client.exe");
            await Task.Run(() =>
            {                   // a share can take seconds to answer: the window is already open
                using var from = File.OpenRead(exe);
                using var to = File.Create(here);
                from.CopyTo(to);
            });
            exe = here;
        }
        try { File.Delete(log); } catch { }
        return await Elevated.RunAsync(exe, InstallArguments(setupDir, unattended, free, log));
    }

    // --wait lets the copy give up if this one is killed before it can say so.
    public static string InstallArguments(string setupDir, bool unattended, bool free, string log) =>
        $"--install \"{setupDir}\"" + (unattended ? " --unattended" : "") + (free ? " --free" : "") + $" --wait {Environment.ProcessId} --log \"{log}\"";

    // Started through Explorer when this process is elevated, so the client does not inherit the elevation.
    public static void StartInstalled(Branding b)
    {
        var exe = InstalledExe(b);
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var elevated = new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            if (elevated)
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + exe + "\"")
                    { UseShellExecute = false })?.Dispose();
            else
                Process.Start(new ProcessStartInfo(exe, "--startup") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! })?.Dispose();
        }
        catch { }
    }
}
