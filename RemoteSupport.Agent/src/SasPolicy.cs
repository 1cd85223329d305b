/*
 * Reports whether a software SAS may be sent, and sends one, under a single lock shared by both
 * paths. A local policy store is read first; the global store is consulted only when the local
 * value is null. Send checks authorisation and the policy value, then checks both again just
 * before sending. When the global value is null, Send enables services for the duration and
 * afterwards removes the value it set.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace RemoteSupport.Agent;

internal sealed class SasPolicyRestoreException : Exception
{
    public SasPolicyRestoreException(Exception inner) : base("Could not restore the temporary software SAS policy.", inner) { }
}

internal enum SasAvailability
{
    Allowed,
    Automatic,
    Blocked,
    Unavailable
}

interface ISasPolicyStore : IDisposable { object? Read(); void EnableServices(); void RemoveTemporaryValue(); }

internal static class SasPolicy
{
    private static readonly object Gate = new();

    /// <summary>
    /// Only a boxed int of 1 or 3 allows; a boxed 2 or the string "1" does not.
    /// </summary>
    private static bool AllowsServices(object? value) => value is int mode && mode is 1 or 3;

    /// <summary>
    /// Null means nothing is set, so it maps to Automatic, which tells Probe to read the global
    /// store.
    /// </summary>
    private static SasAvailability Classify(object? value) => value is null
        ? SasAvailability.Automatic
        : AllowsServices(value) ? SasAvailability.Allowed : SasAvailability.Blocked;

    internal static SasAvailability Probe(Func<bool, ISasPolicyStore?> open)
    {
        lock (Gate)
        {
            try
            {
                using var local = open(false);
                if (local is null) return SasAvailability.Unavailable;
                var availability = Classify(local.Read());
                // A set local value decides on its own, even when the global value would differ.
                if (availability != SasAvailability.Automatic) return availability;
                using var global = open(true);
                return global is null ? SasAvailability.Unavailable : Classify(global.Read());
            }
            catch
            {
                // Any failure while opening or reading yields Unavailable instead of an exception.
                return SasAvailability.Unavailable;
            }
        }
    }

    internal static void Send(Func<bool, ISasPolicyStore?> open, Func<bool> authorised, Action send)
    {
        lock (Gate)
        {
            Demand(authorised);
            using var local = open(false) ?? throw new UnauthorizedAccessException();
            var value = local.Read();
            if (value is not null)
            {
                Demand(value);
                Demand(authorised);
                // Re-reading after the second authorisation check means send runs only if the
                // value still allows it.
                Demand(local.Read());
                send();
                return;
            }
            using var global = open(true) ?? throw new UnauthorizedAccessException();
            var changed = false;
            try
            {
                Demand(authorised);
                value = global.Read();
                // The changed flag limits cleanup to a value this call created.
                if (value is null) { global.EnableServices(); changed = true; }
                else Demand(value);
                Demand(authorised);
                Demand(global.Read());
                send();
            }
            finally
            {
                if (changed)
                {
                    // The value is removed only if it still reads 1, so a different mode set
                    // meanwhile is kept; a failed removal is raised as SasPolicyRestoreException.
                    try { if (global.Read() is 1) global.RemoveTemporaryValue(); }
                    catch (Exception restore) { throw new SasPolicyRestoreException(restore); }
                }
            }
        }
    }

    private static void Demand(Func<bool> authorised)
    {
        if (!authorised()) throw new UnauthorizedAccessException();
    }

    private static void Demand(object? value)
    {
        if (!AllowsServices(value)) throw new UnauthorizedAccessException();
    }
}
