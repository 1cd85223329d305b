/*
 * Runs an update as phase-recorded steps: backup, stop, install, start and a health check. Any
 * failure after the backup falls through to rollback, and a failed backup ends as "failed". With
 * recover set, it goes straight to rollback.
 */
using System.ServiceProcess;

namespace RemoteSupport.Agent;

internal static class UpdateTransaction
{
    internal static string Run(IUpdateActions a, bool recover)
    {
        bool installed = recover;
        if (!recover)
        {
            try
            {
                a.Backup(); installed = true; a.SavePhase("installing");
                a.Stop(); a.Install(); a.Start();
                if (!a.Healthy(false)) throw new IOException("Health check failed.");
                a.SavePhase("succeeded"); return "succeeded";
            }
            catch
            {
                // installed turns true right after Backup, so only a failed backup skips rollback.
                if (!installed) { a.SavePhase("failed"); return "failed"; }
            }
        }
        try
        {
            a.SavePhase("rolling_back"); a.Stop(); a.Restore(); a.Start();
            if (!a.Healthy(true)) throw new IOException("Restored service did not start.");
            a.SavePhase("rolled_back"); return "rolled_back";
        }
        catch { a.SavePhase("rollback_failed"); return "rollback_failed"; }
    }
}
