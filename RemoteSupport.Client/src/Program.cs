using System.Diagnostics;
using RemoteSupport.Shared;
using RemoteSupport.UI;
namespace RemoteSupport.Client;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Where a downloaded copy keeps what it fetched: last.json, each company's branding, setup files.
        Launcher.CacheRoot ??= Path.Combine(DeviceIdentity.UserDir, "Downloaded");

        // Build helper: writes the branded icon to the path that follows the switch.
        int iconAt = Array.IndexOf(args, "--write-icon");
        if (iconAt >= 0)
        {
            if (iconAt + 1 >= args.Length) { Environment.ExitCode = 2; return; }
            Environment.ExitCode = BrandIcon.WriteIcoFile(Branding.Load(), args[iconAt + 1]) ? 0 : 1;
            return;
        }

        // Setup steps; when one of them ran, its exit code ends the program.
        var setupExit = ClientSetup.Run(args);
        if (setupExit is not null) { Environment.ExitCode = setupExit.Value; return; }

        // Helpers for the build and for support, never shown to someone using it.
        if (args.Length >= 2 && args[0] is "--identify" or "--unpack" or "--stage-install")
        {
            Environment.ExitCode = Diagnose(args[0], args[1]);
            return;
        }
        if (args.Contains("--uninstall")) { Environment.ExitCode = UninstallFromWindows.Run(); return; }

        // Asks for the IT company's code when the copy cannot tell whose it is on its own.
        Func<string?> asking = () => AskCompanyDialog.Ask(
            "Which IT company is helping you? Type the code they gave you — " +
            "it is the last part of the link you downloaded this from, such as northwind-help.");

        Branding? named = null;
        if (Launcher.IsDownloadedCopy)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

            // Whether a tray copy of this program is already running.
            bool running = RunningCopy.IsRunning();

            // When the running copy is all that is wanted, it is asked to open instead.
            if (Launcher.OnlyOpenTheRunningCopy(running, Launcher.InstallIsHere())) { if (!RunningCopy.AskToOpen()) MessageBox.Show("Remote support is already running on this PC. Look for its icon by the clock.", "Remote support", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            var id = Launcher.Identify(Environment.ProcessPath ?? "", asking);
            if (id is null)
            {
                MessageBox.Show("This support app could not tell which IT company it is from. Download it again from their link, or ask them for their code.", "Remote support", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var (brand, problem) = Launcher.FetchBrandingAsync(id, null).GetAwaiter().GetResult();

            if (brand is null)
            {
                MessageBox.Show(problem, "Remote support", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string installed = Launcher.InstalledExe(brand);
            if (brand.Free)
            {
                // A free install only offers its own setup dialog.
                using var sign = new FreeInstallForm(
                    brand, id.Slug, id.Server, File.Exists(installed));
                sign.ShowDialog();
                return;
            }

            using (var form = new LauncherForm(brand, id.Slug, ClientPayload.Present,
                File.Exists(installed) && !string.Equals(installed, Environment.ProcessPath,
                    StringComparison.OrdinalIgnoreCase),
                // The person already given for this install, so the screen shows them
                // rather than asking again, and whether a copy is running.
                GivenPerson.Load(Path.GetDirectoryName(installed)), running))
            {
                form.ShowDialog();
                if (form.Result == LauncherForm.Outcome.OpenRunning)
                {
                    if (!RunningCopy.AskToOpen()) MessageBox.Show("Remote support is already running on this PC. Look for its icon by the clock.", "Remote support", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (form.Result != LauncherForm.Outcome.RunNow) return;
            }
            Launcher.PrepareRunNow(id.Slug);
            named = brand;
        }

        int after = Array.IndexOf(args, "--after");
        if (after >= 0 && after + 1 < args.Length && int.TryParse(args[after + 1], out int pid))
        {
            try { using var old = Process.GetProcessById(pid); old.WaitForExit(15000); } catch { }
        }

        // The downloaded copy above has already set these up.
        if (named is null)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        }
        bool hideAtStart = args.Contains("--tray") || args.Contains("--startup");
        using var instance = RunningCopy.TryTake();
        if (instance is null)
        {
            // Already running: started from the tray or at startup nothing is said;
            // otherwise the running copy is asked to open, and failing that a note
            // says where to find it.
            if (hideAtStart) return;
            if (RunningCopy.AskToOpen()) return;
            var shown = named ?? Branding.Load();
            if (!shown.Free)
                MessageBox.Show(shown.ProductName + " is already running on this PC. Look for its icon by the clock: right-click it to request support.",
                    shown.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The branding just fetched when this is the downloaded copy, otherwise the saved one.
        var branding = named ?? Branding.Load();
        if (branding.Free)
        {
            if (!args.Contains("--startup") && !args.Contains("--tray"))
                MessageBox.Show(branding.Basic
                    ? "This computer can be reached from " + branding.CompanyName + "'s console — with its unattended password, or, without one, by asking whoever is here. To change that, run the program you downloaded again.\n\n"
                        + "To remove it from this computer, use Settings → Apps → Installed apps."
                    : "This computer can be reached from " + branding.CompanyName + "'s console, with its unattended password. To change the password, run the program you downloaded again.\n\n"
                        + "To remove it from this computer, use Settings → Apps → Installed apps.",
                    branding.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var listener = RunningCopy.Listen();

        var mainForm = new MainForm(branding);
        if (hideAtStart)
        {
            mainForm.WindowState = FormWindowState.Minimized;
            mainForm.ShowInTaskbar = false;
            mainForm.Show();
            mainForm.Hide();
        }
        // Started in the tray, the window stays hidden; otherwise it is shown. Either way
        // the program ends when the window closes.
        ApplicationContext context = !hideAtStart
            ? new ApplicationContextVisible(mainForm)
            : new ApplicationContextHidden(mainForm);
        listener.Start(mainForm, mainForm.OpenFromShortcut, mainForm.UninstallFromWindows);
        Application.Run(context);
    }

    /// Helpers for the build and for support: writing down whose copy this is and what
    /// it makes of itself, staging an install, and unpacking what the copy carries.
    static int Diagnose(string what, string target)
    {
        try
        {
            switch (what)
            {
                case "--unpack":
                    if (!ClientPayload.Present) return 1;
                    ClientPayload.ExtractTo(target);
                    return 0;
                case "--identify":
                case "--stage-install":
                {
                    // Never asks the user: only what the copy can tell on its own.
                    var id = Launcher.Identify(Environment.ProcessPath ?? "", () => null);
                    var (brand, problem) = id is not null ? Launcher.FetchBrandingAsync(id, null).GetAwaiter().GetResult() : (null, "could not tell whose copy this is");
                    if (what == "--stage-install")
                    {
                        // Lays the install down at the target, with its setup files beside it.
                        if (id is null || brand is null) return 1;
                        ClientSetup.LayDown(Launcher.PrepareSetup(id.Slug, null, target + "-setup"), target, new(), new(""));
                        return 0;
                    }
                    File.WriteAllText(target, System.Text.Json.JsonSerializer.Serialize(new
                    {
                        slug = id?.Slug, server = id?.Server, how = id?.How, problem,
                        company = brand?.CompanyName, product = brand?.ProductName,
                        url = brand?.ServerUrl, hasKey = !string.IsNullOrEmpty(brand?.TenantKey),
                        carries = ClientPayload.Present, chosen = ClientPayload.DefaultServer(),
                        cache = Launcher.CacheRoot,
                    }));
                    return brand is null ? 1 : 0;
                }
            }
            return 1;
        }
        catch (Exception ex)
        {
            try { File.WriteAllText(target + ".error.txt", ex.ToString()); } catch { }
        }
        return 1;
    }
}

/// Shows the form at once and ends the message loop when the form closes.
sealed class ApplicationContextVisible : ApplicationContext
{
    public ApplicationContextVisible(Form f)
    {
        f.Show();
        MainForm = f;
        f.FormClosed += (_, _) => ExitThread();
    }
}

/// Leaves the form hidden, as it is when started in the tray, and ends the message
/// loop when the form closes.
sealed class ApplicationContextHidden : ApplicationContext
{
    public ApplicationContextHidden(Form f)
    {
        // Not made the context's MainForm: Application.Run would show it.
        f.FormClosed += (_, _) => ExitThread();
    }
}
