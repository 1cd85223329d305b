/*
 * Runs one remote sign-in attempt on a Windows console session. It checks that the target session
 * shows sign-in, starts a helper process in that session and exchanges JSON messages with it over
 * a named pipe. After the authorise message, a loop sends a lease on each tick and handles the
 * helper's messages. When the loop ends, the finally block confirms an unlock, either through a
 * SignInTransition or through one DesktopHandover check, then records any failure and saves a
 * trace. SignInPreparation allows one preparation per run, and only for a locked, user-owned
 * console session in control mode with an unexpired offer.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteSupport.Agent;

/// <summary>
/// Dispose cancels _stop, which ends RunAsync through its cancelled tokens and makes Unlocked
/// report false.
/// </summary>
internal sealed class SignInHost : IDisposable
{
    private readonly CancellationTokenSource _stop;
    private readonly SessionSnapshot _target;
    /// <summary>
    /// Cloned in the constructor so the element stays readable after the caller's JSON document is
    /// disposed.
    /// </summary>
    private readonly JsonElement _offer;
    private readonly string _server;
    /// <summary>
    /// Queried again at every step; once it returns false the loop stops and no unlock confirmation
    /// runs.
    /// </summary>
    private readonly Func<bool> _allowed;
    private readonly Func<Task> _pause;
    private readonly Action<string> _diagnostic;
    private readonly Func<int> _readyCompanion;
    /// <summary>
    /// Handover needs both the caller's flag and a JSON true in the offer's "sessionHandover"; a
    /// missing value or the string "true" leaves it off.
    /// </summary>
    private readonly bool _sessionHandover;
    private bool _unlocked;
    internal string SessionId => _offer.GetProperty("sessionId").GetString();
    internal int WindowsSessionId => _target.Id;
    /// <summary>
    /// Starts as the target session and changes only after a confirmed unlock, to the transition's
    /// destination session if it has one.
    /// </summary>
    internal int DestinationSessionId { get; private set; }
    internal string Mode => _offer.GetProperty("mode").GetString();
    internal bool Unlocked => _unlocked && !_stop.IsCancellationRequested;
    /// <summary>
    /// Null until Fail runs; Fail replaces any earlier value.
    /// </summary>
    internal SignInFailure Failure { get; private set; }

    internal SignInHost(SessionSnapshot target, JsonElement offer, string server, Func<bool> allowed, Func<Task> pause,
        Action<string> diagnostic, Func<int> readyCompanion, bool sessionHandover, CancellationToken stop)
    {
        _target = target; DestinationSessionId = target.Id; _offer = offer.Clone(); _server = server;
        _allowed = allowed; _pause = pause; _diagnostic = diagnostic; _readyCompanion = readyCompanion;
        _sessionHandover = sessionHandover && offer.TryGetProperty("sessionHandover", out var enabled)
            && enabled.ValueKind == JsonValueKind.True;
        _stop = CancellationTokenSource.CreateLinkedTokenSource(stop);
    }

    internal async Task RunAsync()
    {
        // Used as the failure stage when an exception escapes, so it is switched to
        // secure_attention only while a Ctrl+Alt+Delete or preparation request is in progress.
        var stage = "desktop_check";
        var helperReady = false;
        var preventHandover = false;
        // Set to true only when the in-loop transition already reported Unlocked, and passed on to
        // ConfirmAsync.
        var confirmedBeforeExit = false;
        SignInTransition transition = null;
        // Applied in the finally block only when confirmation does not unlock and no other failure
        // was recorded.
        SignInFailure deferredFailure = null;
        var trace = new SignInTrace(_target.Id);
        SignInDestination destination = null;
        trace.Note(SignInTraceEvent.Started);
        // Every read of the target session is also written to the trace.
        SessionSnapshot observe()
        {
            var value = WindowsSessions.Read(_target.Id, out var details);
            trace.State(value, details);
            return value;
        }
        // Used only when destination tracking is enabled, because it calls destination.Observe.
        DestinationObservation observeDestination(SessionSnapshot current)
        {
            var sessions = WindowsSessions.ReadAll();
            var companion = _readyCompanion();
            var observed = destination.Observe(current, sessions, companion);
            trace.Destinations(false, sessions, companion, observed.Reason);
            return observed;
        }
        try
        {
            // A null snapshot counts as not showing sign-in, so the run fails at desktop_check
            // before any pipe or process exists.
            if (!_allowed() || observe()?.SignIn != true) { Fail(stage); return; }
            // Destination tracking is set up only for a console session that has no user while
            // handover is enabled.
            if (_sessionHandover && _target.Console && !_target.HasUser)
            {
                var sessions = WindowsSessions.ReadAll();
                destination = new SignInDestination(_target, sessions, true);
                trace.Destinations(true, sessions, _readyCompanion(), destination.Enabled
                    ? DestinationReason.Ready : DestinationReason.Disabled);
            }
            // Formatting the GUID with "N" gives 32 hex digits, so each attempt gets its own pipe
            // name.
            var pipeName = "RemoteSupport.SignIn." + Guid.NewGuid().ToString("N");
            stage = "helper_pipe";
            using var pipe = PipeSecurityChecks.CreateHelperServer(pipeName);
            stage = "helper_launch";
            using var child = SignInLauncher.Start(_target.Id, pipeName);
            // The 10-second deadline covers only the connect wait; its expiry surfaces as a
            // cancellation not caused by _stop and is recorded as code 1460 at stage helper_pipe.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            stage = "helper_pipe";
            var connected = pipe.WaitForConnectionAsync(deadline.Token);
            var exited = child.Process.WaitForExitAsync(deadline.Token);
            await Task.WhenAny(connected, exited);
            // If the helper exited without connecting, its exit code becomes the failure code
            // under helper_exit.
            if (!pipe.IsConnected && child.Process.HasExited)
            {
                Fail("helper_exit", child.Process.ExitCode);
                return;
            }
            await connected;
            // Checks the connected client against the launched process id and the target session
            // before the authorise message carries the offer.
            PipeSecurityChecks.VerifyHelper(pipe, child.Process.Id, _target.Id);
            using var wire = new LocalPipe(pipe);
            await wire.SendAsync(new { type = "authorise", server = _server, sessionId = _target.Id, offer = _offer }, _stop.Token);
            // Only one read is pending at a time; it is replaced after each handled message, so an
            // unfinished read carries over between ticks.
            var receive = wire.ReadAsync(_stop.Token);
            var sas = new SasRequests();
            var preparation = new SignInPreparation();
            while (!_stop.IsCancellationRequested && _allowed())
            {
                var current = observe();
                // Once a transition exists it is observed on every pass, even if the session shows
                // sign-in again.
                if (transition != null || current?.SignIn != true)
                {
                    transition ??= new SignInTransition(_target.Id, Environment.TickCount64, SignInTransition.TimeoutMilliseconds);
                    var transitionResult = transition.Observe(Environment.TickCount64, true, current);
                    confirmedBeforeExit = transitionResult == SignInTransitionResult.Unlocked;
                    // Any result other than Waiting ends the loop and moves on to confirmation in
                    // the finally block.
                    if (transitionResult != SignInTransitionResult.Waiting) break;
                }
                await wire.SendAsync(new { type = "lease" }, _stop.Token);
                var tick = Task.Delay(
                    // React immediately to the reported secure-gate departure;
                    // Delay observes _stop and thus exits the loop on stop.
                    transition == null ? 1500 : 50,
                    _stop.Token);
                // Handles every message that arrives before the tick completes; when the tick
                // wins, the outer loop checks the session again and sends the next lease.
                while (await Task.WhenAny(receive, tick) == receive)
                {
                    var message = await receive;
                    var type = message.GetProperty("type").GetString();
                    // Returning still runs the finally block, but preventHandover makes it skip
                    // confirmation.
                    if (type == "pause")
                    {
                        preventHandover = true;
                        await _pause();
                        return;
                    }
                    if (type == "stopped")
                    {
                        var reason = message.TryGetProperty("reason", out var value) ? value.GetString() : null;
                        trace.Note(SignInTraceEvent.HelperStopped, null, null, reason);
                        // After ready, these four reasons start a transition so the finally block
                        // can confirm an unlock; any other reason, or a stop before ready,
                        // prevents handover.
                        if (helperReady
                            && (reason == "desktop_unlocked" || reason == "desktop_transition"
                                || reason == "desktop_unavailable" || reason == "connection_failed"))
                        {
                            transition ??= new SignInTransition(_target.Id, Environment.TickCount64, SignInTransition.TimeoutMilliseconds);
                        }
                        else
                        {
                            preventHandover = true;
                        }
                        return;
                    }
                    if (type == "failed")
                    {
                        // The code is kept only when it is a JSON number that fits an int;
                        // otherwise it is null.
                        int? code = message.TryGetProperty("code", out var value)
                            && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var raw)
                            ? raw : null;
                        // A missing or non-string stage is recorded as session_protocol.
                        Fail(message.TryGetProperty("stage", out var stageValue)
                            && stageValue.ValueKind == JsonValueKind.String
                            ? SignInFailure.Normalise(stageValue.GetString()) : "session_protocol", code,
                            message.TryGetProperty("check", out var checkValue) && checkValue.ValueKind == JsonValueKind.String
                            ? SignInFailure.NormaliseCheck(checkValue.GetString()) : null);
                        trace.Note(SignInTraceEvent.HelperFailed, Failure.Stage, code, check: Failure.Check);
                        // Gives the helper up to two seconds to exit; a timeout or any other error
                        // there is ignored.
                        try { await child.Process.WaitForExitAsync(_stop.Token).WaitAsync(TimeSpan.FromSeconds(2), _stop.Token); }
                        catch (Exception) { }
                        return;
                    }
                    // If preparation is already used or not eligible, Send throws
                    // UnauthorizedAccessException, which the general catch records as code 5 at
                    // stage secure_attention.
                    if (type == "prepare_sign_in")
                    {
                        stage = "secure_attention";
                        trace.Note(SignInTraceEvent.PreparationRequested);
                        // Sends through the same SasRequests instance as helper Ctrl+Alt+Delete
                        // requests, so both draw on one shared window.
                        preparation.Send(
                            () => Eligible(),
                            () => sas.Send(Environment.TickCount64, true, Eligible,
                            () => SignInLauncher.Sas(_target.Id, Eligible, false)));
                        trace.Note(SignInTraceEvent.PreparationSent);
                        _diagnostic("Requested Windows sign-in for the authorised locked console; waiting for the secure desktop.");
                        await wire.SendAsync(new { type = "sign_in_prepared" }, _stop.Token);
                        stage = "helper_pipe";
                    }
                    else if (type == "sas")
                    {
                        stage = "secure_attention";
                        // The request id must be a non-negative int; otherwise the protocol error
                        // is recorded at stage secure_attention with no code.
                        var request = message.GetProperty("requestId").GetInt32();
                        if (request < 0) throw new InvalidDataException();
                        SasTarget delivery = null;
                        // Use exactly the same persistent request latch as
                        // sign-in preparation. The privileged helper can also
                        // ask, so a lock event must not be able to spend the
                        // shared window before this decision is consulted.
                        var app = sas.Send(Environment.TickCount64, _offer.GetProperty("mode").GetString() == "control",
                            CurrentEligible, () => { delivery = SignInLauncher.Sas(_target.Id, CurrentEligible, false); });
                        stage = "helper_pipe";
                        if (delivery != null)
                        {
                            _diagnostic($"Ctrl+Alt+Delete requested for Windows session {delivery.Session} ({delivery.Route}). Windows does not confirm screen changes.");
                            await wire.SendAsync(new
                            {
                                type = "sas_result", requestId = request, application = app,
                                deliverySession = delivery.Session, deliveryRoute = delivery.Route
                            }, _stop.Token);
                        }
                        else await wire.SendAsync(new { type = "sas_result", requestId = request, application = app }, _stop.Token);
                    }
                    else if (type == "desktop_transition")
                    {
                        var transitionStage = message.GetProperty("stage").GetString();
                        // The code field must be present and must be either null or an int.
                        var transitionCode = message.GetProperty("code").ValueKind == JsonValueKind.Null
                            ? (int?)null : message.GetProperty("code").GetInt32();
                        // Notices are accepted only after ready and only when IsNotice approves
                        // the stage and code pair; anything else is a protocol error.
                        if (!helperReady || transitionStage == null
                            || !SignInTransition.IsNotice(transitionStage, transitionCode)) throw new InvalidDataException();
                        trace.Note(SignInTraceEvent.TransitionNotice, transitionStage, transitionCode);
                        transition ??= new SignInTransition(_target.Id, Environment.TickCount64, SignInTransition.TimeoutMilliseconds);
                        // A desktop_check stage or an enabled destination defers a generic
                        // unlock_confirmation failure; otherwise the stage is kept and code 0
                        // becomes null. A later notice overwrites an earlier one.
                        deferredFailure = transitionStage == "desktop_check"
                            || (destination?.Enabled ?? false)
                            ? new SignInFailure("unlock_confirmation")
                            : new SignInFailure(transitionStage, transitionCode == 0 ? null : transitionCode);
                    }
                    else if (type == "ready")
                    {
                        // Records ready in the trace only the first time it arrives.
                        if (!helperReady) trace.Note(SignInTraceEvent.HelperReady);
                        helperReady = true;
                    }
                    else throw new InvalidDataException();
                    receive = wire.ReadAsync(_stop.Token);
                }
            }
            // Waits up to one second for the helper to exit after the loop ends normally; errors
            // and timeouts there are ignored.
            if (!_stop.IsCancellationRequested && _allowed())
            {
                trace.Note(SignInTraceEvent.HelperExiting);
                try { await child.Process.WaitForExitAsync(_stop.Token).WaitAsync(TimeSpan.FromSeconds(1)); }
                catch (Exception) { }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException) { Fail(stage, 1460); }
        catch (SasPolicyRestoreException error) { Fail("sas_policy_restore", ErrorCode(error.InnerException)); }
        catch (Exception error) when (helperReady && error is IOException)
        {
            // After ready, a broken pipe is treated as a possible desktop change: it starts a
            // transition and defers a failure at the current stage.
            trace.Note(SignInTraceEvent.HelperPipeClosed);
            transition ??= new SignInTransition(_target.Id, Environment.TickCount64, SignInTransition.TimeoutMilliseconds);
            deferredFailure ??= new SignInFailure(SignInFailure.Normalise(stage), ErrorCode(error));
        }
        catch (Exception error) { Fail(stage, ErrorCode(error)); }
        finally
        {
            // The inner finally saves the trace even if confirmation throws.
            try
            {
                // A benign full-stop after delegation still needs the
                // independent Terminal Services confirmation; do not create
                // an apparent failure while this session is in supervision.
                if (!preventHandover && Failure == null && !_stop.IsCancellationRequested && _allowed())
                {
                    trace.Note(SignInTraceEvent.Confirming);
                    // With a transition, repeated confirmation runs until ConfirmAsync returns;
                    // without one, a single DesktopHandover check of a fresh snapshot decides.
                    _unlocked = transition != null
                        ? await transition.ConfirmAsync(_allowed, observe, _stop.Token, confirmedBeforeExit: confirmedBeforeExit,
                            destination: destination?.Enabled == true ? observeDestination : null)
                        : DesktopHandover.Unlocked(_target.Id, observe());
                    if (_unlocked) DestinationSessionId = transition?.DestinationSession ?? _target.Id;
                }
                else trace.Note(SignInTraceEvent.HandoverPrevented);
                // The deferred failure applies only when the unlock was not confirmed and the run
                // was neither stopped nor disallowed.
                if (!_unlocked && Failure is null && deferredFailure is not null
                    && !_stop.IsCancellationRequested && _allowed())
                {
                    Fail(deferredFailure.Stage, deferredFailure.Code);
                }
            }
            finally
            {
                SignInTrace.Save(DeviceConfig.DirectoryPath, trace.Complete(_unlocked, preventHandover,
                    _stop.IsCancellationRequested, _allowed(), confirmedBeforeExit, transition?.Reason, Failure,
                    DestinationSessionId));
            }
        }
    }
    /// <summary>
    /// Gives the native Win32 error code, 5 for UnauthorizedAccessException, and null for any other
    /// exception.
    /// </summary>
    private static int? ErrorCode(Exception error) => error is System.ComponentModel.Win32Exception win
        ? win.NativeErrorCode : error is UnauthorizedAccessException ? 5 : null;
    /// <summary>
    /// Normalises the stage and check before storing them, then reports the failure's description
    /// through the diagnostic callback.
    /// </summary>
    private void Fail(string stage, int? code = null, string check = null)
    {
        Failure = new SignInFailure(SignInFailure.Normalise(stage), code)
        { Check = SignInFailure.NormaliseCheck(check) };
        _diagnostic(Failure.Description);
    }
    public void Dispose() => _stop.Cancel();
    /// <summary>
    /// Reads the session again on every call. The offer's expiry is read as a double and truncated,
    /// so 100.7 becomes 100, and it must be later than the current Unix second.
    /// </summary>
    private bool Eligible() => SignInPreparation.Eligible(Mode, _target.Id,
        WindowsSessions.Read(_target.Id), !_stop.IsCancellationRequested && _allowed(),
        DateTimeOffset.UtcNow.ToUnixTimeSeconds(), (long)_offer.GetProperty("expires").GetDouble());
    /// <summary>
    /// Requires only that the session still shows sign-in while running and allowed; the stricter
    /// locked-console rules in Eligible are not applied here.
    /// </summary>
    private bool CurrentEligible()
        => !_stop.IsCancellationRequested && _allowed()
        && (WindowsSessions.Read(_target.Id)?.SignIn ?? false);
}

internal sealed class SignInPreparation
{
    private bool _used;
    /// <summary>
    /// target &gt; 0 excludes session 0, and current.Id must equal target; HasUser and Locked must
    /// be exactly true, so null values fail the check.
    /// </summary>
    internal static bool Eligible(string mode, int target, SessionSnapshot current, bool allowed, long nowSeconds, long expires)
        => allowed && mode == "control" && expires > nowSeconds
            && current?.State == SessionState.Locked && current.Console
            && current.HasUser == true && current.Locked == true
            && target > 0 && current.Id == target;

    internal void Send(Func<bool> allowed, Action send)
    {
        // A second call, or a first call made while not eligible, throws without calling send.
        if (_used || !allowed()) throw new UnauthorizedAccessException();
        // Even a failed send consumes the once-only preparation window.
        _used = true;
        send();
    }
}

/// <summary>
/// Holds optional error codes and raw session-info values; each is null unless set.
/// </summary>
internal sealed record SessionQueryDetails(int? StateError = null, int? UserError = null, int? InfoError = null,
    int? InfoBytes = null, int? InfoState = null, int? InfoFlags = null, uint? ConsoleSession = null);
