using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace RemoteSupport.Shared;

/// Windows services through the Service Control Manager: the agent's service is put in place, started,
/// stopped and taken away here. Windows only.
public static class ServiceWork
{
    private const int ScManagerConnect = 0x0001, ScManagerCreateService = 0x0002;
    private const int ServiceAllAccess = 0xF01FF, DeleteAccess = 0x10000;
    private const int Win32OwnProcess = 0x10, AutoStart = 2, ErrorNormal = 1;
    private const int ConfigDescription = 1;
    private const int ServiceDoesNotExist = 1060, MarkedForDelete = 1072;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceDescription
    {
        public string Description;
    }

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManagerW(string? machine, string? database, int access);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenServiceW(IntPtr scm, string name, int access);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateServiceW(IntPtr scm, string name, string display, int access,
        int type, int start, int error, string binaryPath, string? group, IntPtr tagId,
        string? dependencies, string? account, string? password);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfigW(IntPtr service, int type, int start, int error,
        string? binaryPath, string? group, IntPtr tagId, string? dependencies, string? account,
        string? password, string? display);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig2W(IntPtr service, int level, ref ServiceDescription info);

    [DllImport("advapi32", SetLastError = true)]
    private static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// Creates the service, or brings an existing one in line: its own process, started with Windows,
    /// running as LocalSystem from <paramref name="exe"/>.
    public static void Ensure(string name, string exe, string display, string description)
    {
        IntPtr scm = OpenSCManagerW(null, null, ScManagerConnect | ScManagerCreateService);
        if (scm == IntPtr.Zero) throw new Win32Exception();
        try
        {
            string binary = "\"" + exe + "\"";
            IntPtr service = OpenServiceW(scm, name, ServiceAllAccess);
            if (service == IntPtr.Zero)
            {
                if (Marshal.GetLastWin32Error() != ServiceDoesNotExist) throw new Win32Exception();
                service = CreateServiceW(scm, name, display, ServiceAllAccess, Win32OwnProcess, AutoStart,
                    ErrorNormal, binary, null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero) throw new Win32Exception();
            }
            else if (!ChangeServiceConfigW(service, Win32OwnProcess, AutoStart, ErrorNormal, binary,
                         null, IntPtr.Zero, null, "LocalSystem", "", display))
            {
                var e = new Win32Exception();
                CloseServiceHandle(service);
                throw e;
            }

            try
            {
                var info = new ServiceDescription { Description = description };
                if (!ChangeServiceConfig2W(service, ConfigDescription, ref info)) throw new Win32Exception();
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    /// Starts the service and waits until it runs: "" when it is running, otherwise why not.
    public static string Start(string name, TimeSpan wait)
    {
        try
        {
            using var sc = new ServiceController(name);
            if (sc.Status == ServiceControllerStatus.Running) return "";
            if (sc.Status == ServiceControllerStatus.StopPending) sc.WaitForStatus(ServiceControllerStatus.Stopped, wait);
            if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, wait);
            return "";
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            return "it did not start within " + (int)wait.TotalSeconds + " seconds";
        }
        catch (Exception e)
        {
            return e.InnerException?.Message ?? e.Message;
        }
    }

    /// Stops the service and waits until it has: true when it is stopped or not installed.
    public static bool Stop(string name, TimeSpan wait)
    {
        try
        {
            using var sc = new ServiceController(name);
            ServiceControllerStatus status;
            try
            {
                status = sc.Status;
            }
            catch (InvalidOperationException e) when (e.InnerException is Win32Exception { NativeErrorCode: ServiceDoesNotExist })
            {
                return true;
            }

            if (status == ServiceControllerStatus.Stopped) return true;
            if (status != ServiceControllerStatus.StopPending) sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, wait);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// Takes the service away (Windows finishes once it has stopped): true when it is gone or going.
    public static bool Delete(string name)
    {
        IntPtr scm = OpenSCManagerW(null, null, ScManagerConnect);
        if (scm == IntPtr.Zero) return false;
        try
        {
            IntPtr service = OpenServiceW(scm, name, DeleteAccess);
            if (service == IntPtr.Zero) return Marshal.GetLastWin32Error() == ServiceDoesNotExist;
            try
            {
                return DeleteService(service) || Marshal.GetLastWin32Error() == MarkedForDelete;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    /// The program the service runs, without quotes or arguments; "" when there is no such service.
    public static string ImagePath(string name)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        string image = (key?.GetValue("ImagePath") as string ?? "").Trim();
        if (image.StartsWith("\""))
        {
            int end = image.IndexOf('"', 1);
            return end < 0 ? image.Substring(1) : image.Substring(1, end - 1);
        }

        int exe = image.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
        return exe < 0 ? image : image.Substring(0, exe + 4);
    }
}
