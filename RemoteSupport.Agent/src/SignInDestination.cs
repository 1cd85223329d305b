/*
 * Decides, each time it is polled, whether the Agent may move to a newly connected user session
 * after the original console sign-in session has gone. The constructor fixes the original
 * snapshot, a baseline session list and a negotiated flag, and Enabled gates every result. Observe
 * keeps two values across calls: the first accepted target id and a latched ambiguity flag.
 */
using System.Collections.Generic;
using System.Linq;

namespace RemoteSupport.Agent;

// Once the account backing an unsaved ordinary disconnect has signed out, the
// Agent awaits the next live unlocked destination.
internal sealed class SignInDestination
{
    SessionSnapshot? original;
    IReadOnlyList<SessionSnapshot> baseline;
    bool negotiated;
    int candidate;
    bool ambiguous;

    public SignInDestination(SessionSnapshot original, IReadOnlyList<SessionSnapshot> baseline, bool negotiated)
    {
        this.original = original;
        this.baseline = baseline;
        this.negotiated = negotiated;
    }

    /// <summary>
    /// True only when negotiated is set, the original is a console sign-in session with a positive
    /// Id and no user, it equals an entry in the baseline, and no baseline session is both
    /// connected and holding a user.
    /// </summary>
    internal bool Enabled => negotiated &&
        original is { Id: > 0, Console: true, HasUser: false, SignIn: true } &&
        baseline?.Any(s => s == original) == true &&
        !baseline.Any(s => s.Connected && s.HasUser);

    bool SourceRetired(SessionSnapshot source) =>
        source.Id == original!.Id && !source.HasUser && source.State is 4 or 7 or 8;

    internal DestinationObservation Observe(SessionSnapshot? current, IReadOnlyList<SessionSnapshot>? sessions, int companion)
    {
        if (!Enabled) return new(false, null, DestinationReason.Disabled);
        if (current is not null && !SourceRetired(current)) return new(false, null, DestinationReason.OriginalPresent);
        if (sessions is null) return new(true, null, DestinationReason.StateUnavailable);
        var source = sessions.FirstOrDefault(s => s.Id == original!.Id);
        if (source is not null && !SourceRetired(source)) return new(false, null, DestinationReason.OriginalPresent);
        var users = sessions.Where(s => s.Connected && s.HasUser).ToArray();
        // Ambiguity is latched, so once two connected user sessions are seen, every later call
        // returns Ambiguous even if only one remains.
        if (users.Length > 1) ambiguous = true;
        if (ambiguous) return new(true, null, DestinationReason.Ambiguous);
        if (users.Length != 1 || users[0].Id == original!.Id || users[0].State != 0 || users[0].Locked != false)
            return new(true, null, DestinationReason.Waiting);
        var target = users[0];
        var authenticated = baseline.FirstOrDefault(s => s.Id == target.Id);
        // A destination that already had a user at the authenticated baseline is
        // another separately authorised session, not the recovered owner.
        if (authenticated?.HasUser == true && authenticated.State != 4 && authenticated.Locked != true)
            return new(true, null, DestinationReason.AlreadyActive);
        // The first qualifying target pins candidate, and a different qualifying session on a
        // later call sets the ambiguity latch.
        if (candidate != 0 && candidate != target.Id) { ambiguous = true; return new(true, null, DestinationReason.Ambiguous); }
        candidate = target.Id;
        // A target is returned only when companion matches its Id; otherwise the candidate stays
        // recorded and a later call can succeed.
        return companion == target.Id ? new(true, target, DestinationReason.Ready) : new(true, null, DestinationReason.CompanionUnavailable);
    }
}
