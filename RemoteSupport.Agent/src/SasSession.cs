/*
 * Sends to a Windows session after checking authorisation and a snapshot of it. The snapshot is
 * checked again in withPolicy's precondition, right before sending, and from inside the console or
 * user send callbacks. Any change throws UnauthorizedAccessException.
 */
namespace RemoteSupport.Agent;

internal sealed record SasTarget(int Session, string Route);

internal static class SasSession
{
    internal static SasTarget Send(int session, Func<bool> authorised, Func<int, SessionSnapshot?> read, Action<Func<bool>, Action> withPolicy, Action<Action> consoleSend, Action<int, Action<int>> userSend, bool desktop = false)
    {
        if (!authorised()) throw new UnauthorizedAccessException();
        var target = read(session);
        // The session must have the requested id and be a console session or have a user.
        if (target is null || target.Id != session || !Accepts(target) || !target.Console && !target.HasUser)
            throw new UnauthorizedAccessException();

        withPolicy(
            () =>
            {
                if (!authorised()) return false;
                var current = read(session);
                return current is not null && Accepts(current) && current.Id == session &&
                    current.Console == target.Console && current.HasUser == target.HasUser;
            },
            () =>
            {
                void VerifyUnchanged()
                {
                    if (!authorised()) throw new UnauthorizedAccessException();
                    var current = read(session);
                    if (current is null || !Accepts(current) || current.Id != session ||
                        current.Console != target.Console || current.HasUser != target.HasUser)
                        throw new UnauthorizedAccessException();
                }

                VerifyUnchanged();
                if (target.Console) consoleSend(VerifyUnchanged);
                else userSend(session, actualTokenSession =>
                {
                    // The user-send path reports the session of the token it obtained, which must
                    // match the requested one.
                    if (actualTokenSession != session) throw new UnauthorizedAccessException();
                    VerifyUnchanged();
                });
            });
        return new(session, target.Console ? "console" : "user_session");

        // In desktop mode a session needs a positive id, state 0, a user and Locked false;
        // otherwise only SignIn counts.
        bool Accepts(SessionSnapshot snapshot) => desktop
            ? snapshot.Id > 0 && snapshot.State == 0 && snapshot.HasUser && snapshot.Locked == false
            : snapshot.SignIn;
    }
}
