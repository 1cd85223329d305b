/*
 * Windows service host that starts DeviceRuntime in the background on start and, on stop, cancels
 * it and waits briefly for it to finish.
 */
using System.ServiceProcess;

namespace RemoteSupport.Agent;

internal sealed class DeviceService : ServiceBase
{
    private readonly CancellationTokenSource _stop = new();
    private Task? _run;
    internal DeviceService()
    {
        ServiceName = DeviceConfig.ServiceName;
        CanStop = true;
        AutoLog = false;
    }
    protected override void OnStart(string[] args) => _run = new DeviceRuntime().RunAsync(_stop.Token);
    protected override void OnStop()
    {
        _stop.Cancel();
        // Waits at most six seconds; a faulted or cancelled run is ignored so the stop still
        // completes.
        try { _run?.Wait(6000); } catch (AggregateException) { }
    }
}
