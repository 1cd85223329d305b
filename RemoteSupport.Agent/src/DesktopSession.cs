/*
 * Runs one remote desktop session. Lease and frame acknowledgement messages keep it alive, and
 * remote input is queued and replayed on a background thread. Each failure, expiry or stop
 * surfaces as a reason code. _gate serialises input, display changes and clipboard use, _frameGate
 * guards lease and frame timing, and _queueGate guards the queue. A generation counter lets
 * DiscardQueuedInput invalidate input that has already been dequeued. Entering or leaving
 * suspension drops queued input and calls _release.
 */
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed class DesktopSessionException(string reasonCode) : Exception(reasonCode)
{
    internal string ReasonCode { get; } = reasonCode;
}

internal sealed class DesktopSession
{
    private readonly object _gate = new();
    private readonly object _frameGate = new();
    private readonly object _queueGate = new();
    private readonly FrameWindow _frames;
    /// <summary>
    /// Each entry holds the message, the tick when it was queued and the generation current at that
    /// time.
    /// </summary>
    private readonly LinkedList<(JsonElement Message, long Queued, long Generation)> _pendingInput = [];
    private bool _inputRunning;
    private Thread? _inputThread;
    private Task _inputTask = Task.CompletedTask;
    private TaskCompletionSource? _inputIdle;
    private Func<Exception, Task>? _inputFailed;
    /// <summary>
    /// Raised by DiscardQueuedInput. Input tagged with an older value is skipped.
    /// </summary>
    private long _inputGeneration;
    private readonly bool _control;
    private readonly Func<bool> _available;
    private readonly Func<bool> _suspended;
    private readonly Func<Exception, bool> _transientDesktopError;
    private readonly Action<JsonElement> _input;
    private readonly Action _release;
    private readonly Func<long> _ticks;
    private readonly Func<DateTimeOffset> _utc;
    private readonly DateTimeOffset _expires;
    private long _lastLease;
    /// <summary>
    /// -1 when not suspended, otherwise the tick when suspension was first seen.
    /// </summary>
    private long _suspendedAt = -1;
    private string? _stopped;
    private bool _released;

    internal DesktopSession(
        bool control,
        bool frameAck,
        DateTimeOffset expires,
        Func<bool> available,
        Action<JsonElement> input,
        Action release,
        Func<long>? ticks = null,
        Func<DateTimeOffset>? utc = null,
        Func<bool>? suspended = null,
        Func<Exception, bool>? transientDesktopError = null)
    {
        _control = control;
        _frames = new FrameWindow(frameAck);
        _available = available;
        _suspended = suspended ?? (() => false);
        _transientDesktopError = transientDesktopError ?? (_ => false);
        _input = input;
        _release = release;
        _ticks = ticks ?? (() => Environment.TickCount64);
        _utc = utc ?? (() => DateTimeOffset.UtcNow);
        _lastLease = _ticks();
        var hardLimit = _utc().AddHours(8);
        // Expiry is capped at eight hours after construction, whatever the caller passes.
        _expires = expires < hardLimit ? expires : hardLimit;
    }

    private string? Stopped => Volatile.Read(in _stopped);

    internal double FrameRoundTripMs
    {
        get
        {
            lock (_frameGate) return _frames.LastRoundTripMs;
        }
    }

    internal bool FrameAck => _frames.Enabled;

    internal bool Suspended
    {
        get
        {
            DemandActive(checkDesktop: true);
            // Fast path that skips _gate when neither the callback nor the recorded state shows
            // suspension.
            if (!_suspended() && Volatile.Read(in _suspendedAt) < 0) return false;
            lock (_gate) return SuspendedLocked();
        }
    }

    private bool SuspendedLocked()
    {
        // Suspension lasting 300,000 ticks or more fails the session. With the default millisecond
        // tick, that is five minutes.
        if (_suspendedAt >= 0 && _ticks() - _suspendedAt >= 300_000)
            throw new DesktopSessionException("desktop_unavailable");
        // On leaving suspension, queued input is dropped and _release is called before the method
        // reports not suspended.
        if (!_suspended())
        {
            if (_suspendedAt >= 0)
            {
                DiscardQueuedInput();
                _release();
            }
            Volatile.Write(ref _suspendedAt, -1);
            return false;
        }
        // Only the first call that sees suspension records the tick, drops input and calls
        // _release. Later calls just return true.
        if (_suspendedAt < 0)
        {
            Volatile.Write(ref _suspendedAt, _ticks());
            DiscardQueuedInput();
            _release();
        }
        return true;
    }

    internal bool CanCapture
    {
        get
        {
            if (FailureLocked() is not null || Suspended) return false;
            lock (_frameGate) return _frames.CanCapture;
        }
    }

    internal string? Failure => FailureLocked();

    private string? FailureLocked(bool checkDesktop = true)
    {
        var stopped = Stopped;
        if (stopped is not null) return stopped;
        // Checked in this order: stop reason, desktop availability, a lease gap over 12,000 ticks
        // or the wall-clock expiry, then the frame acknowledgement timeout.
        if (checkDesktop && !_available()) return "desktop_unavailable";
        lock (_frameGate)
        {
            // Stopped is read again under the lock, so a stop that races this check wins over the
            // timing reasons.
            return Stopped ??
                (_ticks() - _lastLease > 12_000 || _utc() >= _expires ? "lease_expired" :
                _frames.TimedOut(_ticks()) ? "connection_failed" : null);
        }
    }

    private void DemandActive(bool checkDesktop = true)
    {
        if (FailureLocked(checkDesktop) is { } reason)
            throw new DesktopSessionException(reason);
    }

    internal void FrameSent()
    {
        DemandActive(checkDesktop: true);
        if (Suspended) throw new DesktopSessionException("desktop_suspended");
        lock (_frameGate)
        {
            // Rechecked under the frame lock, so a stop or lease expiry after the first check is
            // not recorded as a sent frame.
            DemandActive(checkDesktop: false);
            _frames.Sent(_ticks());
        }
    }

    internal void ChangeDisplay(Action change)
    {
        // Runs before _gate is taken, so input the drain thread has already dequeued fails its
        // generation check.
        DiscardQueuedInput();
        lock (_gate)
        {
            DemandActive();
            // While suspended, the change is skipped. Otherwise _release runs first.
            if (SuspendedLocked()) return;
            _release();
            change();
        }
    }

    internal static bool IsActiveMessage(JsonElement message)
    {
        return message.GetProperty("type").GetString() is
            "lease" or "frame_ack" or "pointer" or "wheel" or "key" or "release";
    }

    internal void Handle(JsonElement message)
    {
        var type = message.GetProperty("type").GetString();
        // These messages only touch frame timing, so they skip _gate and the desktop availability
        // check.
        if (type is "lease" or "frame_ack")
        {
            lock (_frameGate)
            {
                DemandActive(checkDesktop: false);
                if (type == "lease") _lastLease = _ticks();
                else _frames.Acknowledge(message.GetProperty("sequence").GetInt64(), _ticks());
            }
            return;
        }
        lock (_gate)
        {
            DemandActive();
            if (type is not "pointer" and not "wheel" and not "key" and not "release")
                throw new InvalidDataException("Unexpected active session message.");
            if (!_control) throw new InvalidDataException("Input without local control consent.");
            // Leaving suspension discards input and bumps the generation, so the message that saw
            // the transition is dropped too.
            var generation = Volatile.Read(in _inputGeneration);
            if (SuspendedLocked() || generation != Volatile.Read(in _inputGeneration)) return;
            try { _input(message); }
            catch (Exception error)
                when (_transientDesktopError(error) && _available() && SuspendedLocked())
            { }
        }
    }

    private static bool Move(JsonElement message)
    {
        return message.GetProperty("type").GetString() == "pointer" &&
            message.TryGetProperty("action", out var action) && action.GetString() == "move";
    }

    internal Task InputIdle
    {
        get
        {
            lock (_queueGate) return _inputTask;
        }
    }

    internal void DiscardQueuedInput()
    {
        lock (_queueGate)
        {
            // The generation bump also invalidates an item that has been dequeued but not yet
            // handled. PulseAll wakes the drain thread so it can notice a stop.
            Interlocked.Increment(ref _inputGeneration);
            _pendingInput.Clear();
            Monitor.PulseAll(_queueGate);
        }
    }

    internal void PostInput(JsonElement message, Func<Exception, Task> failed)
    {
        DemandActive(checkDesktop: false);
        if (!_control) throw new InvalidDataException("Input without local control consent.");
        lock (_queueGate)
        {
            if (Stopped is not null) return;
            // A release message drops everything queued before it.
            if (message.GetProperty("type").GetString() == "release") _pendingInput.Clear();
            // A new move replaces a move still at the tail, so only the latest pointer position is
            // replayed.
            if (Move(message) && _pendingInput.Last is { } last && Move(last.Value.Message))
                _pendingInput.RemoveLast();
            // At 64 queued items the post fails instead of the queue growing.
            if (_pendingInput.Count >= 64) throw new DesktopSessionException("input_backlog");
            // Cloned so the element outlives the caller's JsonDocument.
            _pendingInput.AddLast((message.Clone(), _ticks(), Volatile.Read(in _inputGeneration)));
            // The failure callback comes from the post that starts a run. Later posts in the same
            // run keep it.
            if (!_inputRunning)
            {
                _inputRunning = true;
                _inputIdle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _inputTask = _inputIdle.Task;
                _inputFailed = failed;
            }
            // One background thread per session is started on the first post and reused. It waits
            // on _queueGate while idle.
            if (_inputThread is null)
            {
                _inputThread = new Thread(DrainInput)
                {
                    IsBackground = true,
                    Name = "DeskRook session input",
                };
                _inputThread.Start();
            }
            Monitor.PulseAll(_queueGate);
        }
    }

    private void DrainInput()
    {
        try
        {
            while (true)
            {
                (JsonElement Message, long Queued, long Generation) item;
                lock (_queueGate)
                {
                    // When the queue is empty, the run is marked finished, InputIdle completes,
                    // and the thread waits for a pulse.
                    while (_pendingInput.First is null && Stopped is null)
                    {
                        _inputRunning = false;
                        _inputIdle?.TrySetResult();
                        Monitor.Wait(_queueGate);
                    }
                    if (Stopped is not null)
                    {
                        _pendingInput.Clear();
                        _inputRunning = false;
                        _inputIdle?.TrySetResult();
                        return;
                    }
                    item = _pendingInput.First!.Value;
                    _pendingInput.RemoveFirst();
                }
                lock (_gate)
                {
                    if (item.Generation != Volatile.Read(in _inputGeneration)) continue;
                    // An item older than 2000 ticks is dropped if it is a move. Any other stale
                    // input fails the session with input_backlog.
                    if (_ticks() - item.Queued > 2000)
                    {
                        if (Move(item.Message)) continue;
                        throw new DesktopSessionException("input_backlog");
                    }
                    Handle(item.Message);
                }
            }
        }
        catch (Exception error)
        {
            // The first failure stops the session with its reason code, then runs the failure
            // callback synchronously and ignores its errors.
            if (Stopped is null)
            {
                Stop(error is DesktopSessionException typed ? typed.ReasonCode : "agent_error");
                try { _inputFailed?.Invoke(error).GetAwaiter().GetResult(); } catch { }
            }
            // The queue is cleared and InputIdle completed whether or not this thread caused the
            // stop.
            lock (_queueGate)
            {
                _pendingInput.Clear();
                _inputRunning = false;
                _inputIdle?.TrySetResult();
            }
        }
    }

    internal T UseClipboard<T>(Func<T> operation)
    {
        lock (_gate)
        {
            DemandActive();
            // Runs under _gate, so clipboard work never overlaps replayed input or a display
            // change.
            if (SuspendedLocked()) throw new DesktopSessionException("desktop_suspended");
            if (!_control) throw new InvalidDataException("Clipboard requires local control consent.");
            return operation();
        }
    }

    internal void Stop(string reason = "user_stopped")
    {
        // Only the first reason is kept. Later calls still discard input, but _release runs at
        // most once.
        Interlocked.CompareExchange(ref _stopped, reason, null);
        DiscardQueuedInput();
        lock (_gate)
        {
            if (_released) return;
            _released = true;
            _release();
        }
    }
}
