using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RemoteSupport.Agent;
using RemoteSupport.Shared;

internal class Program
{
    private static int Main(string[] args)
    {
        // --apply-update is an internal mode, started by the agent itself to apply a downloaded update:
        // it swaps the installed files and restarts the service.
        if (args.Length > 0 && args[0] == "--apply-update")
        {
            return AgentUpdate.RunApply(args);
        }

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        // Runs as a Windows Service when started by the SCM, otherwise as a console app (dev/debug).
        builder.Services.AddWindowsService(o => o.ServiceName = "RemoteSupportAgent");
        builder.Services.AddHostedService<AgentService>();
        // Logs also go to the Application event log (source "RemoteSupportAgent").
        builder.Logging.AddEventLog(s => s.SourceName = AgentUpdate.ServiceName);
        builder.Build().Run();
        return 0;
    }
}
