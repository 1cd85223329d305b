using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using RemoteSupport.Shared;

namespace RemoteSupport.Client;

/// <summary>
/// What the unattended-access toggle shows. <c>Usable</c> says whether it can be switched, <c>Note</c> explains
/// the current state in plain words, and <c>MenuText</c> is the toggle's own label.
/// </summary>
public readonly record struct UnattendedUi(bool Usable, string Note, string MenuText);

/// <summary>
/// Wording for the "Allow unattended access" toggle. The toggle can only be switched when the server knows
/// this computer, the connection is up, and the background service is installed or the agent is online.
/// Each blocker gets its own Note, so the user is told what is wrong.
/// </summary>
public static class UnattendedWording
{
    /// <summary>
    /// Builds the toggle's wording.
    ///
    /// Unattended access is only carried when the server knows this computer and the agent is online. When the
    /// toggle is on but access is not carried, the note says technicians will still have to ask first.
    ///
    /// `on` is whether the toggle is on. `awaitingConfirm` means the organisation still has to confirm this
    /// computer after a reinstall, `hasPassword` that technicians must type a password set here, and `until`
    /// when the access switches itself off (empty when it does not).
    /// </summary>
    public static UnattendedUi For(bool serviceInstalled, bool agentOnline, bool serverKnows, bool connected, bool on,
        string companyName,
        bool hasPassword = false, bool awaitingConfirm = false, string until = "")
    {
        var hasService = agentOnline || serviceInstalled;
        var usable = serverKnows && connected && hasService;
        var carried = serverKnows && agentOnline;

        var note = !hasService
            ? "This computer was set up without the background service, so unattended access cannot be switched on here. Ask your IT company if you need it."
            : !serverKnows || !connected
              ? "Waiting for the support server before this can be changed."
              : on && !carried
              ? "Unattended access is allowed, but the background service on this computer is not running, so technicians at " + companyName + " will still have to ask you first. Let them know."
              : on && awaitingConfirm
              ? "This computer was installed again, so " + companyName + " must confirm it is the same computer before unattended access works. Until then, technicians will ask you first."
              : on && hasPassword
              ? "Technicians at " + companyName + " can connect when nobody is at this computer, if they type the password set here." + Ends(until)
              : on
              ? "Technicians at " + companyName + " can connect when nobody is at this computer." + Ends(until)
              : !carried
              ? "Technicians can only connect when you ask for support. (The background service on this computer is not running, so unattended access would not work yet either.)"
              : "Technicians can only connect when you ask for support.";

        var menuText = usable
                         ? carried
                           ? on && until.Length > 0 ? "Allow unattended access — " + until : "Allow unattended access"
                           : "Allow unattended access — the background service is not running"
                         : !hasService
                           ? "Allow unattended access — not set up on this computer"
                           : !connected
                             ? "Allow unattended access — not connected to the server"
                             : "Allow unattended access — waiting for the server";
        return new UnattendedUi(usable, note, menuText);
    }

    /// <summary>
    /// The sentence saying when the access switches itself off, starting with a capital letter. Empty when
    /// `until` is empty, meaning it stays on until the user switches it off.
    /// </summary>
    private static string Ends(string until) =>
        until.Length == 0
            ? ""
            : $" {char.ToUpperInvariant(until[0])}{until[1..]}, then it switches itself off.";
}

/// <summary>
/// Uninstalling this program when Windows starts it from its installed-apps list: the question asked, the
/// uninstaller started as administrator, and the server told afterwards.
/// </summary>
internal static class UninstallFromWindows
{
    /// <summary>
    /// Asks the user, starts the uninstaller with administrator rights and tells the server. Returns 0 when
    /// the uninstall went ahead or was handed to a running copy, 1 otherwise.
    /// </summary>
    public static int Run()
    {
        ApplicationConfiguration.Initialize();

        // A downloaded copy that was never installed has nothing to remove.
        if (Launcher.IsDownloadedCopy)
        {
            MessageBox.Show("Nothing is installed from here. To remove remote support, use Settings → Apps → Installed apps.", "Remote support",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }

        var branding = Branding.Load();
        var caption = "Uninstall " + branding.ProductName;

        // A running copy may take over the uninstall; only paid setups ask it.
        if (!branding.Free && RunningCopy.AskToUninstall())
        {
            return 0;
        }

        var consequence = branding.Free
                              ? branding.CompanyName + "'s console will no longer be able to reach this computer, and this computer will leave its list."
                              : branding.CompanyName + " will no longer be able to help you through it, and will see that it was uninstalled.";
        var answer = MessageBox.Show(
            $"Remove {branding.ProductName} from this computer?\n\n{consequence} Windows will ask for administrator permission.",
            caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
        {
            return 1;
        }

        var (uninstaller, arguments) = ClientUninstall.Command(AppContext.BaseDirectory, Environment.ProcessId);
        if (uninstaller == null)
        {
            MessageBox.Show("This copy cannot uninstall itself. Ask " + branding.CompanyName + " to remove it, or install the latest version and uninstall from that.", caption,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(uninstaller, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            return 1;   // declined the prompt
        }
        catch (Exception exception)
        {
            MessageBox.Show("The uninstaller could not start: " + exception.Message, caption,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        // Tell the server this computer is being uninstalled, if its identity turns up in time. Any failure
        // is ignored: the uninstaller has already started.
        try
        {
            var who = FreeSetup
                     .WaitForIdentityAsync(TimeSpan.FromSeconds(2))
                     .GetAwaiter().GetResult();
            if (who != null)
            {
                ClientUninstall
                   .TellServerAsync(branding.ServerUrl, branding.TenantKey, who, TimeSpan.FromSeconds(10))
                   .GetAwaiter().GetResult();
            }
        }
        catch
        {
        }

        return 0;
    }
}
