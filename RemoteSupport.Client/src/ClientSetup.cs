using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using RemoteSupport.Shared;
using RemoteSupport.UI;

namespace RemoteSupport.Client;

/// <summary>
/// Puts the client on a computer, and takes it off one. The installer copies this program to where
/// it is going to live and runs it with <c>--install</c>; an installed copy is taken off with
/// <c>--remove</c>. Every step says what it is doing, and logs it.
/// </summary>
internal static partial class ClientSetup
{
    public const string InstallSwitch = "--install";
    public const string RemoveSwitch = "--remove";

    internal const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    internal const string OurKey = @"SOFTWARE\TheRemoteSupportProgram";
    internal const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    internal const string AppsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TheRemoteSupportProgram";

    // The shortcut an installed copy of the older identity put.
    private const string LegacyShortcut = "IxroRio Support.lnk";

    // MOVEFILE_DELAY_UNTIL_REBOOT
    private const int DelayUntilReboot = 4;

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileExW(string from, string? to, int flags);

    private static readonly string[] NotInstalled =
    [
        "Install-Client.ps1", "INSTALL - read me.txt",
        "Install-Client.bat", "Install-Client-Unattended.bat", "Uninstall-Client.bat",
    ];

    private static readonly string[] Programs =
        ["RemoteSupport.Client", "RemoteSupport.Host", "RemoteSupport.Agent"];

    // The current value first; the older one so the sign-in entry an installed copy of the old
    // identity had is taken off too.
    private static readonly string[] RunValues = ["TheRemoteSupportProgram", "IxroRioRemoteSupport"];

    /// <summary>
    /// Handles <c>--install</c> and <c>--remove</c>. Null when neither is on the command line, otherwise
    /// the exit code.
    /// </summary>
    public static int? Run(string[] args)
    {
        string Value(string name)
        {
            int at = Array.IndexOf(args, name);
            if (at < 0 || at + 1 >= args.Length)
            {
                return "";
            }

            return args[at + 1];
        }

        bool install = args.Contains(InstallSwitch);
        bool remove = args.Contains(RemoveSwitch);
        if (!install && !remove)
        {
            return null;
        }

        using Log log = new(Value("--log"));
        try
        {
            int.TryParse(Value("--wait"), out int wait);
            if (install)
            {
                Install(Value(InstallSwitch), args.Contains("--unattended"), args.Contains("--free"),
                    wait, new Places(), log);
            }
            else
            {
                Remove(AppContext.BaseDirectory, wait, new Places(), log);
            }

            return 0;
        }
        catch (Exception e)
        {
            log.Say(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Puts it on, and starts it.
    /// </summary>
    /// <param name="setupDir">The folder the installer is running from: it holds the files and their branding.</param>
    /// <param name="free">The free version: no tray app, no shortcuts, no start-up entry.</param>
    public static void Install(
        string setupDir, bool unattended, bool free, int askedBy, Places p, Log log)
    {
        (string company, string product) = Names(setupDir);
        Branding branding = Branding.LoadFrom(setupDir)
            ?? throw new InvalidOperationException("The company's branding is not in the set-up folder.");

        string dir = p.InstallDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Launcher.SafeName(company),
            "Remote Support");
        string exe = Path.Combine(dir, "RemoteSupport.Client.exe");

        // Keeps the program's own folder from being this process's current directory.
        Directory.SetCurrentDirectory(Environment.SystemDirectory);

        log.Say("Installing to " + dir);

        // Stops what is running from there; the agent has to be stopped before its file is
        // unpacked over.
        p.StopService(p.ServiceName);
        p.StopPrograms([Environment.ProcessId, askedBy]);

        LayDown(setupDir, dir, p, log);

        // The entry an installed copy of the old identity had is taken off whether this runs the
        // tray app or not.
        using (RegistryKey run = p.Machine.CreateSubKey(RunKey)!)
        {
            run.DeleteValue("IxroRioRemoteSupport", false);
            if (free)
            {
                run.DeleteValue("TheRemoteSupportProgram", false);

                log.Say("The free version: no tray app, no shortcuts, nothing at logon.");
            }
            else
            {
                run.SetValue("TheRemoteSupportProgram", "\"" + exe + "\" --startup");

                log.Say("The tray app will start at logon.");
            }
        }

        if (!free)
        {
            Shortcuts(dir, exe, company, product, p, log);
        }

        FreshIdentityIfRemoved(DownloadIdentity.HttpOrigin(branding.ServerUrl), branding.TenantKey, p, log);

        p.EnsureService(p.ServiceName, Path.Combine(dir, p.AgentExe), product + " Agent",
            "Allows " + company + " technicians to provide unattended remote support.");

        string startProblem = p.StartService(p.ServiceName);
        if (startProblem.Length == 0)
        {
            log.Say("The agent service is installed and running.");
        }
        else if (free)
        {
            throw new InvalidOperationException(
                "The agent service is not running (" + startProblem + "), so this computer cannot be reached. Restart the computer and run the installer again.");
        }
        else
        {
            log.Say("The agent service was installed but is not running: " + startProblem
                    + ". Unattended access will not work until it starts.");
        }

        using (RegistryKey our = p.Machine.CreateSubKey(OurKey)!)
        {
            if (unattended && !free)
            {
                our.SetValue("UnattendedRequested", 1, RegistryValueKind.DWord);
            }
            else
            {
                our.DeleteValue("UnattendedRequested", false);
            }
        }

        // Lets the agent send Ctrl+Alt+Del, unless that is already allowed.
        try
        {
            using RegistryKey policy = p.Machine.CreateSubKey(PolicyKey)!;
            if (policy.GetValue("SoftwareSASGeneration") is not int n || n == 0)
            {
                policy.SetValue("SoftwareSASGeneration", 1, RegistryValueKind.DWord);
            }
        }
        catch (Exception e)
        {
            log.Say("Ctrl+Alt+Del could not be allowed for the agent: " + e.Message + ". Everything else works.");
        }

        log.Say("Installed.");
    }

    /// <summary>
    /// Puts the program's files where it is going to live.
    /// </summary>
    public static void LayDown(string setupDir, string dir, Places p, Log log)
    {
        Directory.CreateDirectory(dir);

        // The health check files an older install put there.
        string old = Path.Combine(dir, "healthcheck");
        if (Directory.Exists(old))
        {
            try { Directory.Delete(old, true); } catch (Exception e) { log.Say("The old health check files could not all be removed: " + e.Message); }
        }

        string live = Path.Combine(dir, "branding", "live");
        if (Directory.Exists(live))
        {
            try { Directory.Delete(live, true); } catch { }
        }

        // A copy already running from the install folder does not put its own file there again.
        string exe = Path.Combine(dir, "RemoteSupport.Client.exe");
        bool alreadyThere = string.Equals(p.ThisExe, exe, StringComparison.OrdinalIgnoreCase);
        foreach (string program in Programs)
        {
            if (!alreadyThere || program != "RemoteSupport.Client")
            {
                MakeWay(Path.Combine(dir, program + ".exe"));
            }
        }

        Patiently(() => p.Unpack(dir, rel =>
            !NotInstalled.Contains(rel, StringComparer.OrdinalIgnoreCase)
            && !rel.Equals("RemoteSupport.Client.exe", StringComparison.OrdinalIgnoreCase)));

        if (!alreadyThere)
        {
            Patiently(() =>
            {
                using FileStream from = File.OpenRead(p.ThisExe);
                using FileStream to = File.Create(exe);
                from.CopyTo(to);
            });
        }

        Directory.CreateDirectory(Path.Combine(dir, "branding"));
        foreach (string f in Directory.EnumerateFiles(Path.Combine(setupDir, "branding")))
        {
            File.Copy(f, Path.Combine(dir, "branding", Path.GetFileName(f)), true);
        }

        string person = Path.Combine(setupDir, "person.json");
        if (File.Exists(person))
        {
            File.Copy(person, Path.Combine(dir, "person.json"), true);
        }

        foreach (string name in Programs)
        {
            if (!File.Exists(Path.Combine(dir, name + ".exe")))
            {
                throw new InvalidOperationException(name + ".exe is not in " + dir + ". An antivirus may have taken it away.");
            }
        }

        log.Say("The program's files are in place.");
    }

    /// <summary>
    /// Deletes a file about to be replaced; one still in use is renamed aside and deleted at the next restart.
    /// </summary>
    private static void MakeWay(string path)
    {
        for (int attempt = 0; attempt < 12 && File.Exists(path); attempt++)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
                Thread.Sleep(250);
            }
        }

        if (!File.Exists(path))
        {
            return;
        }

        string aside = path + "." + Guid.NewGuid().ToString("N")[..6] + ".old";
        File.Move(path, aside);
        MoveFileExW(aside, null, DelayUntilReboot);
    }

    private static void Shortcuts(string dir, string exe, string company, string product, Places p, Log log)
    {
        string? icon = Path.Combine(dir, "branding", "app-shortcut.ico");
        try
        {
            Branding? branding = Branding.LoadFrom(dir);
            if (branding is null || !BrandIcon.WriteIcoFile(branding, icon))
            {
                icon = null;
            }
        }
        catch (Exception e)
        {
            icon = null;
            log.Say("The shortcut's icon could not be drawn: " + e.Message);
        }

        string link = Launcher.SafeName(product) + ".lnk";
        foreach (string s in p.ShortcutDirs)
        {
            try
            {
                Directory.CreateDirectory(s);
                ShellLink.Write(Path.Combine(s, link), exe, dir, "Request remote support from " + company, icon);
                if (link != LegacyShortcut)
                {
                    File.Delete(Path.Combine(s, LegacyShortcut));
                }
            }
            catch (Exception e)
            {
                log.Say("No shortcut in " + s + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// Asks the server about each device identity this computer has; one the account has removed is
    /// deleted, so that the computer is added again as a new one.
    /// </summary>
    private static void FreshIdentityIfRemoved(string origin, string tenantKey, Places p, Log log)
    {
        Dictionary<string, bool> asked = new();
        using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(8) };

        IEnumerable<string> files = p.Profiles
            .Select(profile => Path.Combine(profile, "AppData", "Local", "RemoteSupport", "device.json"))
            .Prepend(Path.Combine(p.ProgramData, "RemoteSupport", "device.json"));
        foreach (string file in files)
        {
            try
            {
                if (!File.Exists(file))
                {
                    continue;
                }

                string? deviceId = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(file), Json.Options)?.DeviceId;
                if (string.IsNullOrEmpty(deviceId))
                {
                    continue;
                }

                if (!asked.TryGetValue(deviceId, out bool removed))
                {
                    using HttpResponseMessage response = client.PostAsJsonAsync(
                        origin + "/api/device/removed", new { tenantKey, deviceId }).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    using JsonDocument doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    removed = doc.RootElement.TryGetProperty("removed", out JsonElement value)
                        && value.ValueKind == JsonValueKind.True;
                    asked[deviceId] = removed;
                }

                if (!removed)
                {
                    continue;
                }

                File.Delete(file);
                log.Say("This computer had been removed from the account; it is added again as a new one (" + file + ").");
            }
            catch (Exception e)
            {
                log.Say("Whether this computer had been removed could not be asked; its identity is kept (" + file + "): " + e.Message);
            }
        }
    }

    /// <summary>Puts it off exactly as it went on. Every step is attempted, so that one that is already done does not stop the rest.</summary>
    public static void Remove(string installDir, int waitFor, Places p, Log log)
    {
        void Attempt(string what, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                log.Say(what + ": " + e.Message);
            }
        }

        string dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir));
        if (!p.IsAnInstall(dir))
        {
            throw new InvalidOperationException(dir + " is not an installed copy; nothing was removed.");
        }

        // Not over the folder being taken away.
        Directory.SetCurrentDirectory(Environment.SystemDirectory);

        string product = Names(dir).product;

        if (waitFor > 0)
        {
            try { using Process asker = Process.GetProcessById(waitFor); asker.WaitForExit(15000); } catch { }
        }

        Attempt("The monthly health check", () => RemoveHealthCheck(dir, p, log));
        Attempt("Stopping the agent", () => p.StopService(p.ServiceName));
        Attempt("Removing the agent service", () =>
        {
            if (!p.DeleteService(p.ServiceName))
            {
                log.Say("The agent service could not be removed.");
            }
        });
        Attempt("Installed apps", () => p.Machine.DeleteSubKeyTree(AppsKey, false));
        Attempt("Stopping the programs", () => p.StopPrograms([Environment.ProcessId]));
        Attempt("The logon entry", () =>
        {
            using RegistryKey? run = p.Machine.OpenSubKey(RunKey, true);
            foreach (string v in RunValues)
            {
                run?.DeleteValue(v, false);
            }
        });
        foreach (string s in p.ShortcutDirs)
        {
            foreach (string link in new[] { Launcher.SafeName(product) + ".lnk", LegacyShortcut })
            {
                Attempt("A shortcut", () =>
                {
                    if (Directory.Exists(s))
                    {
                        File.Delete(Path.Combine(s, link));
                    }
                });
            }
        }

        // This process may be running from the folder it removes: its file is moved a step above and
        // deleted at the next restart.
        string above = Path.GetDirectoryName(dir)!;
        if (p.ThisExe.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(p.ThisExe))
        {
            Attempt("This program's own file", () =>
            {
                string aside = Path.Combine(above, "removed-" + Guid.NewGuid().ToString("N")[..8] + ".tmp");
                File.Move(p.ThisExe, aside);
                p.DeleteAtRestart(aside);
                p.DeleteAtRestart(above);
            });
        }

        Attempt("The program's folder", () => Patiently(() =>
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }));

        // The logs are kept beside the program's data, with the time of the removal in their names.
        string data = Path.Combine(p.ProgramData, "RemoteSupport");
        Attempt("Keeping the logs", () =>
        {
            if (!Directory.Exists(data))
            {
                return;
            }

            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            foreach (string logFile in Directory.EnumerateFiles(data, "*.log"))
            {
                string kept = Path.Combine(p.ProgramData, "RemoteSupport-logs");
                Directory.CreateDirectory(kept);
                File.Copy(logFile, Path.Combine(kept,
                    Path.GetFileNameWithoutExtension(logFile) + "-" + stamp + Path.GetExtension(logFile)), true);
            }
        });
        Attempt("The program's data", () =>
        {
            if (Directory.Exists(data))
            {
                Directory.Delete(data, true);
            }
        });

        log.Say(Directory.Exists(dir) ? "Removed, except that " + dir + " could not be emptied." : "Removed.");
    }

    /// <summary>
    /// Takes the monthly health check's schedule off, when the health check is installed and configured.
    /// </summary>
    private static void RemoveHealthCheck(string installDir, Places p, Log log)
    {
        string remove = Path.Combine(installDir, "healthcheck", "Uninstall-HealthCheck.ps1");
        string config = Path.Combine(p.ProgramData, "HealthCheck", "config.json");
        if (!File.Exists(remove) || !File.Exists(config))
        {
            return;
        }

        using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(config)))
        {
            if (!Find(doc.RootElement, "Platform", out JsonElement platform)
                || !Find(platform, "BaseUrl", out JsonElement url)
                || url.ValueKind != JsonValueKind.String || url.GetString()?.Length == 0)
            {
                return;
            }
        }

        using Process? process = Process.Start(new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + remove + "\" -TaskName \"Monthly Maintenance and Health Check\"")
        { UseShellExecute = false, CreateNoWindow = true });
        if (process != null && !process.WaitForExit(60000))
        {
            log.Say("The monthly health check took too long to remove.");
        }
        else if (process != null && process.ExitCode == 1)
        {
            log.Say("The monthly health check's schedule could not be removed.");
        }
    }

    /// <summary>
    /// The company and product names from the folder's branding, with defaults for what is missing.
    /// </summary>
    public static (string company, string product) Names(string dir)
    {
        string company = "";
        string product = "";
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "branding", "brand.json")));
            if (Find(doc.RootElement, "companyName", out JsonElement companyName))
            {
                company = companyName.GetString() ?? "";
            }

            if (Find(doc.RootElement, "productName", out JsonElement productName))
            {
                product = productName.GetString() ?? "";
            }
        }
        catch
        {
        }

        if (product.Length == 0)
        {
            product = company.Length > 0 ? company + " Remote Support" : "Remote Support";
        }

        return (company.Length > 0 ? company : "Remote Support", product);
    }

    /// <summary>A property of an object, by its name in any case.</summary>
    private static bool Find(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>Stops the program's processes except the given ones, and counts those stopped.</summary>
    private static int KillOurs(int[] except)
    {
        int stopped = 0;
        foreach (string name in Programs)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    if (except.Contains(process.Id))
                    {
                        continue;
                    }

                    try
                    {
                        process.Kill();
                        process.WaitForExit(4000);
                        stopped++;
                    }
                    catch
                    {
                    }
                }
            }
        }

        return stopped;
    }

    /// <summary>Every user profile folder, and the system account's.</summary>
    private static string[] RealProfiles()
    {
        List<string> profiles = new();
        try
        {
            string users = Path.GetDirectoryName(Environment.GetEnvironmentVariable("PUBLIC") ?? "") ?? "";
            if (!string.IsNullOrEmpty(users))
            {
                profiles.AddRange(Directory.EnumerateDirectories(users));
            }
        }
        catch
        {
        }

        profiles.Add(Path.Combine(Environment.SystemDirectory, "config", "systemprofile"));
        return profiles.ToArray();
    }

    /// <summary>
    /// An installed copy: it has the agent, and is under Program Files or is where the agent service runs from.
    /// </summary>
    private static bool RealInstall(string dir)
    {
        if (!File.Exists(Path.Combine(dir, "RemoteSupport.Agent.exe")))
        {
            return false;
        }

        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar;
        if (dir.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string image = ServiceWork.ImagePath("RemoteSupportAgent");
        return image.Length > 0 && string.Equals(Path.GetDirectoryName(image), dir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Where and with what the setup works.</summary>
    public sealed class Places
    {
        public string? InstallDir { get; init; }

        public string ServiceName { get; init; } = "RemoteSupportAgent";

        public string AgentExe { get; init; } = "RemoteSupport.Agent.exe";

        public RegistryKey Machine { get; init; } =
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        public string ProgramData { get; init; } =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public string[] ShortcutDirs { get; init; } =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        ];

        public string[] Profiles { get; init; } = RealProfiles();

        public Func<int[], int> StopPrograms { get; init; } = KillOurs;

        public Action<string, string, string, string> EnsureService { get; init; } = ServiceWork.Ensure;

        public Func<string, string> StartService { get; init; } =
            name => ServiceWork.Start(name, TimeSpan.FromSeconds(20));

        public Func<string, bool> StopService { get; init; } =
            name => ServiceWork.Stop(name, TimeSpan.FromSeconds(20));

        public Func<string, bool> DeleteService { get; init; } = ServiceWork.Delete;

        public Action<string, Func<string, bool>> Unpack { get; init; } =
            (dir, want) => ClientPayload.ExtractWhere(dir, want);

        public string ThisExe { get; init; } = Environment.ProcessPath ?? "";

        public Func<string, bool> IsAnInstall { get; init; } = RealInstall;

        public Action<string> DeleteAtRestart { get; init; } =
            path => MoveFileExW(path, null, DelayUntilReboot);
    }

    /// <summary>What the setup says, kept in memory and written to a file when one is given.</summary>
    public sealed class Log : IDisposable
    {
        private readonly StreamWriter? _to;

        public List<string> Lines { get; } = new();

        public Log(string path)
        {
            if (path.Length == 0)
            {
                return;
            }

            try
            {
                _to = new StreamWriter(path, false, new UTF8Encoding(true)) { AutoFlush = true };
            }
            catch
            {
            }
        }

        public void Say(string line)
        {
            Lines.Add(line);
            try
            {
                _to?.WriteLine(line);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            _to?.Dispose();
        }
    }
}
