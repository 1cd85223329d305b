using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;
using Xunit.Sdk;

namespace RemoteSupport.Tests;

/// The stand-in support server (stubs/SupportServer, built with the solution), started once for the
/// tests on a free loopback port with its own copy of the data folder.
public sealed class StandInServer : IDisposable
{
    public static readonly string Root = FindRoot();
    public string Origin { get; }
    public string DataDir { get; }
    private readonly Process _server;

    public StandInServer() : this(null) { }

    /// A server at the given origin, or at a free port.
    internal StandInServer(string? origin)
    {
        // Everything the programs keep for the user goes to a folder of the tests' own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "rs-user-" + Process.GetCurrentProcess().Id));
        if (origin is null)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            origin = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
        }
        Origin = origin;
        DataDir = Path.Combine(Path.GetTempPath(), "rs-data-" + Guid.NewGuid().ToString("N"));
        foreach (var f in Directory.GetFiles(Path.Combine(Root, "stubs", "SupportServer", "data"), "*", SearchOption.AllDirectories))
        {
            var to = DataDir + f.Substring(Path.Combine(Root, "stubs", "SupportServer", "data").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        _server = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(Root, "stubs", "SupportServer", "bin", "Debug", "SupportServer.dll")}\" --urls {Origin} --data \"{DataDir}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(200))
        {
            try { if (http.GetAsync(Origin + "/download/northwind-help/brand.json").Result.IsSuccessStatusCode) return; }
            catch { }
        }
        Dispose();
        throw new InvalidOperationException("The stand-in server did not start at " + Origin);
    }

    public void Dispose()
    {
        try { _server.Kill(); _server.WaitForExit(5000); } catch { }
        try { Directory.Delete(DataDir, true); } catch { }
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "RemoteSupport.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("RemoteSupport.sln");
    }

    /// A "download" folder under the given one, where a copy of northwind-help's download from this server
    /// is to go, with the download address Windows keeps beside it; the folder.
    public string NorthwindDownload(string under)
    {
        var app = Directory.CreateDirectory(Path.Combine(under, "download")).FullName;
        File.WriteAllText(Path.Combine(app, "RemoteSupport_northwind-help.exe:Zone.Identifier"),
            $"[ZoneTransfer]\r\nZoneId=3\r\nHostUrl={Origin}/download/northwind-help/RemoteSupport_northwind-help.exe\r\n");
        return app;
    }

    /// Runs the built client under Mono as a downloaded copy of the given file name, in its own
    /// folder and with its own user data, and returns its exit code.
    public static int RunClient(string folder, string fileName, params string[] args)
    {
        var bin = Path.Combine(Root, "RemoteSupport.Client", "bin", "Debug");
        Directory.CreateDirectory(folder);
        foreach (var f in Directory.GetFiles(bin, "*.dll")) File.Copy(f, Path.Combine(folder, Path.GetFileName(f)), true);
        File.Copy(Path.Combine(bin, "RemoteSupport.Client.exe"), Path.Combine(folder, fileName), true);
        File.Copy(Path.Combine(bin, "RemoteSupport.Client.exe.config"), Path.Combine(folder, fileName + ".config"), true);
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, fileName) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, WorkingDirectory = folder };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(folder, "user");
        using var p = Process.Start(psi)!;
        if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(fileName + " did not end"); }
        return p.ExitCode;
    }
}

/// Windows and the server are one each per machine: the tests that use them run one at a time.
[CollectionDefinition("Windows", DisableParallelization = true)]
[WindowThread]
public class WindowsCollection : ICollectionFixture<StandInServer> { }

/// Mono hands every window's async continuations to the thread that made the first window in the
/// process, while xunit runs each test on whichever pool thread is free: each test takes that role
/// first, so that its continuations run where it waits for them, as on the program's one window thread.
public sealed class WindowThreadAttribute : BeforeAfterTestAttribute
{
    public override void Before(MethodInfo methodUnderTest) => Take();

    /// Takes the role for this thread, unless it has it; a test class that opens windows in its
    /// constructor, before Before runs, calls it first.
    public static void Take()
    {
        var invokeOn = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
        if (invokeOn is null) return;
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(WindowsFormsSynchronizationContext).TypeHandle);
        if (invokeOn.GetValue(null) is Control { InvokeRequired: false }) return;
        var context = SynchronizationContext.Current;
        var control = new Control();
        control.CreateControl();
        invokeOn.SetValue(null, control);
        SynchronizationContext.SetSynchronizationContext(context);
    }
}
