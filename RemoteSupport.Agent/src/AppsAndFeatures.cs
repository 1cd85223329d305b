using Microsoft.Win32;
using RemoteSupport.Shared;

namespace RemoteSupport.Agent;

/// <summary>
/// How this program appears in Installed apps — written by the <b>agent</b>'s service, at start and
/// whenever the branding changes. The uninstall command is fixed and short, never built from
/// configuration.
/// </summary>
internal static class AppsAndFeatures
{
    public const string KeyName = "TheRemoteSupportProgram";
    public const string KeyPath = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{KeyName}";

    /// <summary>Can this install put itself in Remove&nbsp;programs? Only with the Client and its uninstaller beside the agent.</summary>
    public static bool Uninstallable(string installDir) =>
        File.Exists(Path.Combine(installDir, "RemoteSupport.Client.exe")) &&
        File.Exists(Path.Combine(installDir, "Uninstall-Client.ps1"));

    /// <summary>
    /// Why not, or "" on success. <paramref name="root"/> and <paramref name="keyPath"/> let a caller
    /// write elsewhere; by default it is the machine's 64-bit uninstall key.
    /// </summary>
    public static string Register(string installDir, Branding brand, string version,
                                  RegistryKey? root = null, string keyPath = KeyPath)
    {
        // No trailing separator: a trailing backslash on a quoted path escapes the closing quote.
        installDir = installDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Uninstallable(installDir))
            return "no client and uninstaller beside the agent (a development build, or an install too old to have one)";

        string exe  = Path.Combine(installDir, "RemoteSupport.Client.exe");
        string icon = Path.Combine(installDir, "branding", "app-shortcut.ico");
        try
        {
            using RegistryKey hklm = root ?? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey k = hklm.CreateSubKey(keyPath, writable: true)!;
            k.SetValue("DisplayName",    Values.DisplayName(brand));
            k.SetValue("Publisher",      Values.Publisher(brand));
            k.SetValue("DisplayVersion", AppVersion.IsStamped(version) ? version : "1.0");
            k.SetValue("DisplayIcon",    File.Exists(icon) ? icon : $"{exe},0");
            k.SetValue("InstallLocation",installDir);
            k.SetValue("UninstallString",$"\"{exe}\" --uninstall");      // fixed and short — never config-derived
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);          // there is no modify path: say so
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            k.SetValue("EstimatedSize", Values.SizeKb(installDir), RegistryValueKind.DWord);
            if (!string.IsNullOrWhiteSpace(brand.SupportPhone))
                k.SetValue("HelpTelephone", brand.SupportPhone.Trim());
            else k.DeleteValue("HelpTelephone", throwOnMissingValue: false);
            return "";
        }
        catch (Exception e) { return e.Message; }
    }

    internal static class Values
    {
        public static string DisplayName(Branding b)
        {
            string product = string.IsNullOrWhiteSpace(b.ProductName) ? "Remote Support" : b.ProductName.Trim();
            string company = (b.CompanyName ?? "").Trim();
            if (company.Length == 0 || product.Contains(company, StringComparison.OrdinalIgnoreCase)) return product;
            if (!product.Equals("Remote Support", StringComparison.OrdinalIgnoreCase)) return product;
            return company + " Remote Support";
        }

        // Who it is credited to: the company, when one is set
        public static string Publisher(Branding b) =>
            string.IsNullOrWhiteSpace(b.CompanyName) ? "Remote Support" : b.CompanyName.Trim();

        /// <summary>
        /// EstimatedSize, in kilobytes: without it the "Size" column shows nothing. Failing to measure
        /// is not an error — the entry is still right without a size, so it gives 0 rather than
        /// failing the registration.
        /// </summary>
        public static int SizeKb(string dir)
        {
            try
            {
                long bytes = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)
                                                   .Sum(f => f.Length);
                return (int)Math.Min(int.MaxValue, bytes / 1024);
            }
            catch { return 0; }   // a locked file must not abort registration
        }
    }
}
