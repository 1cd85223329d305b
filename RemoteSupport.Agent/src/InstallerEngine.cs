/*
 * Installs, resumes, rolls back and uninstalls the agent as a Windows service running as
 * LocalSystem, using locked-down program and data folders, a startup Run entry, a Start menu
 * shortcut and an Apps entry. Pending decides between a fresh install (null) and resuming a
 * pending one (the stored config). Prepare then creates or re-checks the folders and the service,
 * saves the config, optionally sets up verified updates, and registers. The private flags record
 * each step Prepare completed, so Rollback undoes only those steps, in reverse order, unless
 * Committing is set. Uninstall runs from the installed executable and removes everything; the
 * running executable and its folder are deleted at the next restart.
 */
namespace RemoteSupport.Agent;

using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// An instance is used for one install attempt: Prepare sets the step flags and Rollback reads
/// them. The static members are also used on their own.
/// </summary>
internal sealed class InstallerEngine
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlviLorAgent";
    /// <summary>
    /// Each flag is set right after its step succeeds. If a later step throws, Rollback removes
    /// only what this attempt actually created.
    /// </summary>
    private bool _programCreated;
    private bool _dataCreated;
    private bool _serviceCreated;
    private bool _registered;
    private bool _updaterConfigured;

    /// <summary>
    /// When true, Rollback does nothing, so an install that has reached its final stage keeps its
    /// files and service even if a failure follows.
    /// </summary>
    internal bool Committing { get; set; }

    /// <summary>
    /// The program folder is whichever folder contains the installed executable.
    /// </summary>
    private static string Root => Path.GetDirectoryName(DeviceConfig.InstalledExe)!;
    /// <summary>
    /// The shortcut goes in the all-users Start menu, so every account sees it.
    /// </summary>
    private static string Shortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        "AlviLor Agent.lnk"
    );

    internal static bool Admin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity)
            .IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns false only when the process is already an administrator. Otherwise it relaunches the
    /// same executable with the "runas" verb, which triggers the elevation prompt, and returns true
    /// whether the relaunch started or the user declined it.
    /// </summary>
    internal static bool Elevate(string option)
    {
        if (Admin()) return false;
        try
        {
            _ = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = option,
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Win32Exception is what Process.Start raises when the user cancels the elevation
            // prompt.
            _ = MessageBox.Show(
                "Administrator approval is required to install or remove AlviLor.",
                "AlviLor"
            );
        }
        return true;
    }

    /// <summary>
    /// Validates an existing folder: a missing folder passes without checks. A folder that is a
    /// reparse point fails. The owner must be SYSTEM (S-1-5-18), the Administrators group
    /// (S-1-5-32-544) or the current user.
    /// </summary>
    internal static void CheckDirectory(string path, bool allowRead)
    {
        AgentUpdates.NoLinks(path);
        if (!Directory.Exists(path)) return;
        if (new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Installation folders cannot be links.");
        var security = new DirectoryInfo(path).GetAccessControl();
        using var identity = WindowsIdentity.GetCurrent();
        // A null owner or user SID never matches this list, so it fails the owner check.
        string[] allowed = ["S-1-5-18", "S-1-5-32-544", identity.User!.Value];
        if (!allowed.Contains(
            security.GetOwner(typeof(SecurityIdentifier))?.Value))
            throw new IOException("The existing installation folder has an unexpected owner.");
            // Any of these bits in a grant to another identity counts as write access. For
            // example, Users with ReadAndExecute passes, but Users with Modify fails because
            // Modify includes CreateFiles.
            var writes =
                FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.WriteAttributes | FileSystemRights.Delete |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        // Checks both explicit and inherited rules. Deny rules are ignored. With allowRead false,
        // any Allow rule for an identity outside the list fails, even read-only. With allowRead
        // true, such a rule fails only if it carries a write bit.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(
            true,
            true,
            typeof(SecurityIdentifier)
        ))
            if (rule.AccessControlType == AccessControlType.Allow &&
                !allowed.Contains(rule.IdentityReference.Value) &&
                (!allowRead || (rule.FileSystemRights & writes) != 0))
                throw new IOException(
                    "The existing installation folder has unsafe permissions."
                );
    }

    /// <summary>
    /// Refuses to reuse any existing file or folder at the path, so a fresh install never inherits
    /// an ACL it did not set.
    /// </summary>
    internal static void CreateDirectory(string path, bool allowRead)
    {
        AgentUpdates.NoLinks(path);
        if (Directory.Exists(path) || File.Exists(path))
            throw new IOException(
                "An installation folder already exists. Use the existing AlviLor Agent or uninstall it first."
            );
        var security = new DirectorySecurity();
        security.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
        // Protection removes inheritance from the parent, and false drops the parent's rules
        // instead of copying them. Only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        foreach (string sid in new[] { "S-1-5-18", "S-1-5-32-544" })
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            ));
        // Users (S-1-5-32-545) get read and execute only where allowRead is set. The program
        // folder needs this so standard users can launch the companion. The data folder stays
        // limited to SYSTEM and Administrators.
        if (allowRead)
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier("S-1-5-32-545"),
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            ));
        new DirectoryInfo(path).Create(security);
        // Re-reads the ACL Windows actually applied and validates it with the same rules used for
        // existing folders.
        CheckDirectory(path, allowRead);
    }

    /// <summary>
    /// Returns null when nothing is installed, so the caller does a fresh install. It returns the
    /// stored config only for a pending install that targets the expected relay. Any other existing
    /// config or leftover folder or service throws.
    /// </summary>
    internal static DeviceConfig? Pending()
    {
        CheckDirectory(Root, true);
        CheckDirectory(DeviceConfig.DirectoryPath, false);
        AgentUpdates.NoLinks(DeviceConfig.FilePath);
        var existing = DeviceConfig.Load();
        if (existing is not null)
        {
            if (!existing.InstallerPending ||
                existing.Server != "https://relay.alvilor.example")
                throw new InvalidOperationException(
                    "AlviLor is already installed. Open AlviLor Agent from Start. Existing devices keep their company registration; use the console for updates.");
            // Before resuming, the service must match this installation and be stopped.
            // WaitForStatus throws a timeout exception if it has not stopped within 20 seconds.
            VerifyService();
            using var controller = new ServiceController("RemoteSupportDevice");
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                controller.Stop();
                controller.WaitForStatus(
                    ServiceControllerStatus.Stopped,
                    TimeSpan.FromSeconds(20)
                );
            }
            return existing;
        }
        // Without a config, any leftover program folder, data folder or service key is treated as
        // a foreign or broken install rather than reused.
        if (Directory.Exists(Root) || Directory.Exists(DeviceConfig.DirectoryPath) ||
            ServiceExists())
            throw new InvalidOperationException(
                "An existing AlviLor installation was found. Open it from Start or uninstall it in Windows Settings before installing again."
            );
        return null;
    }

    /// <summary>
    /// Checks only that the service's registry key exists; its contents are not examined.
    /// </summary>
    private static bool ServiceExists()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\RemoteSupportDevice"
        );
        return key is not null;
    }
    /// <summary>
    /// The service must point at the installed executable with --service and run as LocalSystem.
    /// The comparison ignores case. A missing key yields null values, which fail the comparison and
    /// throw.
    /// </summary>
    internal static void VerifyService()
    {
        AgentUpdates.NoLinks(DeviceConfig.InstalledExe);
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\RemoteSupportDevice"
        );
        if (!string.Equals(
            key?.GetValue("ImagePath") as string,
            $"\"{DeviceConfig.InstalledExe}\" --service",
            StringComparison.OrdinalIgnoreCase
        ) ||
            !string.Equals(
                key?.GetValue("ObjectName") as string,
                "LocalSystem",
                StringComparison.OrdinalIgnoreCase
            ))
            throw new IOException(
                "The existing AlviLor service does not match this installation."
            );
    }
    /// <summary>
    /// Each argument is added to ArgumentList, so values containing spaces and quotes reach sc.exe
    /// as one token. sc.exe expects options such as "binPath=" as a separate token followed by the
    /// value.
    /// </summary>
    private static void Sc(params string[] args)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string arg in args) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo) ??
            throw new IOException("Unable to configure the Windows service.");
        // Waits up to 20 seconds. Both a timeout and a non-zero exit code are reported as failure.
        if (!process.WaitForExit(20000) || process.ExitCode != 0)
            throw new IOException("Windows could not configure the AlviLor service.");
    }

    /// <summary>
    /// Requires elevation. Reading the embedded update key comes before any folder or service is
    /// created, so an incomplete installer fails with nothing to roll back.
    /// </summary>
    internal void Prepare(DeviceConfig config, bool resume)
    {
        if (!Admin()) throw new UnauthorizedAccessException();
        string? publicKey = null;
        if (UpdatePolicy.SupportsUpdates)
        {
            using Stream? key = typeof(InstallerEngine).Assembly
                .GetManifestResourceStream("AlviLor.UpdatePublicKey") ??
                throw new InvalidOperationException(
                    "This installer is missing its update public key. Ask your administrator for the complete installer."
                );
            using var reader = new StreamReader(key);
            publicKey = reader.ReadToEnd();
            UpdatePolicy.Fingerprint(publicKey);
        }
        // Fresh install: folders, executable copy, resource files and service are created in this
        // order. Each flag is set immediately after its step.
        if (!resume)
        {
            if (ServiceExists()) throw new IOException("AlviLor service already exists.");
            CreateDirectory(Root, true);
            _programCreated = true;
            CreateDirectory(DeviceConfig.DirectoryPath, false);
            _dataCreated = true;
            // Overwrite is false, so an existing executable at the target makes the copy throw
            // instead of being replaced.
            File.Copy(Environment.ProcessPath!, DeviceConfig.InstalledExe, false);
            using var source = File.OpenRead(Environment.ProcessPath!);
            using var copy = File.OpenRead(DeviceConfig.InstalledExe);
            // Re-reads both files and compares their SHA-256 hashes, so a truncated or altered
            // copy stops the install before the service points at it.
            if (!CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(source),
                SHA256.HashData(copy)
            ))
                throw new IOException("Installation copy verification failed.");
            var assembly = typeof(InstallerEngine).Assembly;
            // Each embedded resource whose name ends in ".txt" is written into the program folder
            // under its full resource name. For example, "X.Notice.txt" becomes Root\X.Notice.txt.
            foreach (string resource in assembly.GetManifestResourceNames()
                .Where(name => name.EndsWith(".txt", StringComparison.Ordinal)))
            {
                using Stream stream = assembly.GetManifestResourceStream(resource)!;
                using FileStream target = File.Create(Path.Combine(Root, resource));
                stream.CopyTo(target);
            }
            // Registers an auto-start service running as LocalSystem with the same ImagePath that
            // VerifyService later expects.
            Sc("create", "RemoteSupportDevice", "binPath=",
                $"\"{DeviceConfig.InstalledExe}\" --service", "start=", "auto",
                "obj=", "LocalSystem", "DisplayName=", "AlviLor Agent");
            _serviceCreated = true;
            Sc("description", "RemoteSupportDevice",
                "AlviLor unattended support, authorised by this computer's administrator. The visible agent provides pause and session controls.");
            // Restarts after 15, 30 and 60 seconds for the first three failures. The failure count
            // resets after 86400 seconds (one day).
            Sc("failure", "RemoteSupportDevice", "reset=", "86400",
                "actions=", "restart/15000/restart/30000/restart/60000");
        }
        else
        {
            // Resuming reuses what an earlier attempt created, so it re-validates those objects
            // instead of creating them. The step flags stay false, so Rollback leaves them in
            // place.
            CheckDirectory(Root, true);
            CheckDirectory(DeviceConfig.DirectoryPath, false);
            VerifyService();
        }
        // Both the config file and its ".tmp" sibling go through NoLinks before Save writes.
        AgentUpdates.NoLinks(DeviceConfig.FilePath);
        AgentUpdates.NoLinks(DeviceConfig.FilePath + ".tmp");
        config.Save();
        if (publicKey is not null) ConfigureUpdater(publicKey);
        // Only a fresh install marks registration for rollback. A resumed install keeps its
        // existing Run entry, shortcut and Apps entry if a later step fails.
        _registered = !resume;
        Register();
    }

    /// <summary>
    /// Writes the public key, then runs the embedded setup script with it. An existing key file
    /// must have the same fingerprint as the new key, otherwise the method throws before anything
    /// is overwritten.
    /// </summary>
    internal void ConfigureUpdater(string pem)
    {
        AgentUpdates.NoLinks(AgentUpdates.KeyPath);
        if (File.Exists(AgentUpdates.KeyPath) && UpdatePolicy.Fingerprint(
            File.ReadAllText(AgentUpdates.KeyPath)
        ) != UpdatePolicy.Fingerprint(pem))
            throw new InvalidDataException(
                "The installed update key differs from this installer. Contact your administrator."
            );
        File.WriteAllText(AgentUpdates.KeyPath, pem);
        // The script goes into the data folder, which only SYSTEM and Administrators can read. The
        // finally block deletes it whether setup succeeds or fails.
        string script = Path.Combine(
            DeviceConfig.DirectoryPath,
            "enable-verified-updates.ps1"
        );
        AgentUpdates.NoLinks(script);
        try
        {
            using (Stream source = typeof(InstallerEngine).Assembly
                .GetManifestResourceStream("AlviLor.EnableVerifiedUpdates") ??
                throw new IOException("Updater setup is missing from the installer."))
            using (FileStream target = File.Create(script))
            {
                source.CopyTo(target);
            }
            var startInfo = new ProcessStartInfo(Path.Combine(
                Environment.SystemDirectory,
                "WindowsPowerShell",
                "v1.0",
                "powershell.exe"
            ))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (string arg in new[] {
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", script, "-PublicKeyPath", AgentUpdates.KeyPath,
            })
                startInfo.ArgumentList.Add(arg);
            // Set before the script runs, so Rollback still calls RemoveUpdaterTask if the script
            // fails or times out partway through.
            _updaterConfigured = true;
            using Process process = Process.Start(startInfo) ??
                throw new IOException("Unable to configure automatic updates.");
            // After 90 seconds the script and any child processes are killed, then the setup
            // fails.
            if (!process.WaitForExit(90000))
            {
                process.Kill(true);
                throw new IOException("Automatic update setup timed out.");
            }
            // Success requires both a zero exit code and a non-empty AgentUpdates.KeyId
            // afterwards.
            if (process.ExitCode != 0 || string.IsNullOrEmpty(AgentUpdates.KeyId))
                throw new IOException("Automatic update setup failed.");
        }
        finally
        {
            if (File.Exists(script)) File.Delete(script);
        }
    }

    /// <summary>
    /// /F skips the confirmation prompt. The exit code is not checked, so a task that does not
    /// exist does not stop a rollback or uninstall; only a 20-second timeout throws.
    /// </summary>
    internal static void RemoveUpdaterTask()
    {
        var startInfo = new ProcessStartInfo(Path.Combine(
            Environment.SystemDirectory,
            "schtasks.exe"
        ))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string arg in new[] {
            "/Delete", "/TN", "AlviLor Agent Update Recovery", "/F",
        })
            startInfo.ArgumentList.Add(arg);
        using Process process = Process.Start(startInfo) ??
            throw new IOException("Unable to remove updater recovery task.");
        if (!process.WaitForExit(20000))
            throw new IOException("Updater task removal timed out.");
    }

    /// <summary>
    /// The Run value under HKLM starts the companion at every user's logon.
    /// </summary>
    private static void Register()
    {
        using (var run = Registry.LocalMachine.CreateSubKey(RunKey)!)
            run.SetValue("AlviLorAgent",
                $"\"{DeviceConfig.InstalledExe}\" --companion");
        AgentUpdates.NoLinks(Shortcut);
        // WScript.Shell is late-bound through dynamic. Both COM objects are released in finally
        // blocks, even if setting a property or saving the shortcut throws.
        dynamic shell = Activator.CreateInstance(
            Type.GetTypeFromProgID("WScript.Shell") ??
            throw new IOException("Windows shortcuts are unavailable."))!;
        try
        {
            dynamic shortcut = shell.CreateShortcut(Shortcut);
            try
            {
                shortcut.TargetPath = DeviceConfig.InstalledExe;
                shortcut.Arguments = "--companion";
                shortcut.WorkingDirectory = Root;
                shortcut.IconLocation = $"{DeviceConfig.InstalledExe},0";
                shortcut.Save();
            }
            finally
            {
                Marshal.FinalReleaseComObject(shortcut);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
        using RegistryKey uninstall = Registry.LocalMachine.CreateSubKey(UninstallKey)!;
        uninstall.SetValue("DisplayName", "AlviLor Agent");
        uninstall.SetValue("Publisher", "AlviLor");
        uninstall.SetValue("DisplayVersion",
            typeof(InstallerEngine).Assembly.GetName().Version!.ToString(3));
        uninstall.SetValue("DisplayIcon", DeviceConfig.InstalledExe);
        uninstall.SetValue("InstallLocation", Root);
        // Windows Settings runs this string to remove the app, which reaches Uninstall from the
        // installed executable.
        uninstall.SetValue("UninstallString",
            $"\"{DeviceConfig.InstalledExe}\" --uninstall");
        // These DWORD flags hide the Modify and Repair options for the entry.
        uninstall.SetValue("NoModify", 1);
        uninstall.SetValue("NoRepair", 1);
    }

    /// <summary>
    /// Verifies the service registration first, starts the service only if it is stopped, and waits
    /// up to 25 seconds for Running.
    /// </summary>
    internal static void Start()
    {
        VerifyService();
        using var controller = new ServiceController("RemoteSupportDevice");
        if (controller.Status == ServiceControllerStatus.Stopped) controller.Start();
        controller.WaitForStatus(
            ServiceControllerStatus.Running,
            TimeSpan.FromSeconds(25)
        );
    }

    /// <summary>
    /// Undoes the steps in reverse order of creation. The updater task is removed only for a fresh
    /// install, since a resumed install may already rely on its task.
    /// </summary>
    internal void Rollback()
    {
        if (Committing) return;
        if (_updaterConfigured && _programCreated) RemoveUpdaterTask();
        if (_registered) Unregister();
        if (_serviceCreated) Sc("delete", "RemoteSupportDevice");
        if (_dataCreated)
        {
            AgentUpdates.NoLinks(DeviceConfig.DirectoryPath);
            Directory.Delete(DeviceConfig.DirectoryPath, true);
        }
        if (_programCreated)
        {
            AgentUpdates.NoLinks(Root);
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Every step tolerates missing items: the Run value, the Apps key and the shortcut may already
    /// be gone. This lets both Rollback and Uninstall call it.
    /// </summary>
    private static void Unregister()
    {
        using (RegistryKey? run = Registry.LocalMachine.OpenSubKey(RunKey, true))
            run?.DeleteValue("AlviLorAgent", false);
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        AgentUpdates.NoLinks(Shortcut);
        if (File.Exists(Shortcut)) File.Delete(Shortcut);
    }

    /// <summary>
    /// All failures are caught here, so the user sees a message and the process exits with code 1.
    /// Declining the confirmation returns with the exit code left unchanged.
    /// </summary>
    internal static void Uninstall()
    {
        try
        {
            // Running from the installed copy is required. That is the command line the Apps entry
            // registers, and the running executable is handled specially below.
            if (!string.Equals(
                Environment.ProcessPath,
                DeviceConfig.InstalledExe,
                StringComparison.OrdinalIgnoreCase
            )) throw new IOException("Remove AlviLor from Windows Settings.");
            if (MessageBox.Show(
                "Remove AlviLor Agent and its local device identity? Remote access will stop. Your company administrator should also revoke this device in the portal.",
                "Remove AlviLor",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            ) != DialogResult.Yes) return;
            // Validation runs before anything is stopped or deleted, so a tampered folder or
            // mismatched service aborts the uninstall with the install left intact.
            CheckDirectory(Root, true);
            CheckDirectory(DeviceConfig.DirectoryPath, false);
            VerifyService();
            using var controller = new ServiceController("RemoteSupportDevice");
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                controller.Stop();
                controller.WaitForStatus(
                    ServiceControllerStatus.Stopped,
                    TimeSpan.FromSeconds(25)
                );
            }
            // Other processes with the agent's name are killed only if their image is the
            // installed executable. The current process is skipped so the uninstall can finish.
            foreach (Process process in Process.GetProcessesByName("RemoteSupport.Agent"))
            using (process)
            {
                if (process.Id == Environment.ProcessId) continue;
                if (string.Equals(
                    process.MainModule?.FileName,
                    DeviceConfig.InstalledExe,
                    StringComparison.OrdinalIgnoreCase
                ))
                {
                    process.Kill();
                    _ = process.WaitForExit(10000);
                }
            }
            // Service and registration entries are removed before any files, so nothing starts the
            // executable again during deletion.
            RemoveUpdaterTask();
            Sc("delete", "RemoteSupportDevice");
            Unregister();
            // Both trees are scanned for links before any recursive delete.
            CheckTree(DeviceConfig.DirectoryPath);
            CheckTree(Root);
            Directory.Delete(DeviceConfig.DirectoryPath, true);
            // Everything in the program folder except the running executable is deleted now, since
            // a running image cannot be removed.
            foreach (string file in Directory.GetFiles(Root))
                if (!string.Equals(
                    file,
                    DeviceConfig.InstalledExe,
                    StringComparison.OrdinalIgnoreCase
                ))
                    File.Delete(file);
            foreach (string directory in Directory.GetDirectories(Root))
                Directory.Delete(directory, true);
            // Flag 4 is MOVEFILE_DELAY_UNTIL_REBOOT. With a null destination, Windows deletes the
            // path at the next restart. The executable is queued before its folder, so the folder
            // is already empty when its turn comes.
            if (!MoveFileEx(DeviceConfig.InstalledExe, null, 4) ||
                !MoveFileEx(Root, null, 4))
                throw new IOException(
                    "Restart Windows to finish removing the installed executable."
                );
            _ = MessageBox.Show(
                "AlviLor has been removed and access stopped. Restart Windows to finish removing the executable.",
                "AlviLor"
            );
        }
        catch
        {
            _ = MessageBox.Show(
                "Removal could not finish. Choose Exit AlviLor from the tray menu, restart Windows and retry from Windows Settings. Contact your administrator if the problem continues.",
                "AlviLor"
            );
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Recursively rejects the given path or any entry below it that is a reparse point. Only real
    /// directories are descended into, because a linked one has already thrown.
    /// </summary>
    private static void CheckTree(string path)
    {
        AgentUpdates.NoLinks(path);
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException(
                "Linked installation files cannot be removed automatically."
            );
        foreach (string entry in Directory.EnumerateFileSystemEntries(path))
        {
            AgentUpdates.NoLinks(entry);
            if (File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException(
                    "Linked installation files cannot be removed automatically."
                );
            if (Directory.Exists(entry)) CheckTree(entry);
        }
    }

    /// <summary>
    /// Native MoveFileEx with Unicode strings. It returns false on failure, and SetLastError keeps
    /// the Win32 error code available through Marshal.GetLastWin32Error.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true
    )]
    private static extern bool MoveFileEx(
        string existing,
        string? destination,
        uint flags
    );
}
