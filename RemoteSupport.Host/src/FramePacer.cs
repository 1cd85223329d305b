namespace RemoteSupport.Host;

/// <summary>
/// Paces the frame flow: at most gain × bandwidth × round trip bytes may be out unacknowledged. Round trip and bandwidth are taken from the acknowledgements of the frames themselves.
/// </summary>
public sealed class FramePacer
{
    public const double Gain = 1.5; // window = gain × bandwidth × round trip: keeps the line well filled without a queue building over round trips
    public const long MinWindowBytes = 12 * 1024;
    public const double SilenceLimitMs = 6000; // Longer without acknowledgements while frames are out: the link is taken as lost and pacing starts over
    public const double RateMemoryMs = 3000;  // Sample memory for the bandwidth estimate
    public const double RttMemoryMs = 10000;  // Sample memory for the round trip (the floor of observed round trips = the path's real round trip)

    private readonly object _lock = new();
    private readonly Queue<Frame> _out = new();
    private long _sent, _acked;
    private long _bytesOut;
    private double _lastAckAt = double.NegativeInfinity;
    private long _delivered; private double _deliveredAt; // Bytes acknowledged so far, and when, which the per-frame rate estimate stretches back from
    private readonly Queue<(double At, double Bps)> _rates = new(); // Delivery-rate estimates recent enough that they're counted; their top is the carrying capacity
    private readonly Queue<(double At, double Bps)> _lineRates = new(); // Same, but only for frames sent while the line was full
    private readonly Queue<(double At, double Ms)> _rtts = new(); // Round trips recent enough that they're counted; their bottom is the round trip
    private double _heldAt = double.NegativeInfinity; // Last time a full window stopped the sending of pictures
    private double _capChangedAt;
    private int _capBps;              // Bitrate cap for the owner's rate control; 0 = no cap

    public bool Active { get; private set; }

    public void Reset()
    {
        lock (_lock) { _out.Clear(); _rates.Clear(); _lineRates.Clear(); _rtts.Clear(); _sent = _acked = _bytesOut = _delivered = 0; _deliveredAt = 0; _lastAckAt = double.NegativeInfinity; _heldAt = double.NegativeInfinity; _capChangedAt = 0; _capBps = 0; Active = false; }
    }

    public long Sent { get { lock (_lock) return _sent; } }

    /// <summary>Another frame of <paramref name="bytes"/> bytes was sent. It is marked as sent on a full line when at least half a window was already out, or a frame was held back within the last 250 ms.</summary>
    public void OnSent(int bytes, double nowMs)
    {
        var window = WindowBytes;
        lock (_lock)
        {
            _sent++;
            if (!Active) return;
            var full = _bytesOut >= window / 2 || nowMs - _heldAt <= 250;
            _out.Enqueue(new Frame(_sent, bytes, nowMs, _delivered, _deliveredAt == 0 ? nowMs : _deliveredAt, full));
            _bytesOut += bytes;
        }
    }

    /// <summary>One direction's receiving side has taken in <paramref name="frames"/> frames (counting from the start; retransmissions leave the count where it was).</summary>
    public void OnAck(long frames, double nowMs)
    {
        lock (_lock)
        {
            if (frames <= _acked || frames > _sent) return;
            _acked = frames; _lastAckAt = nowMs;
            if (!Active) { Active = true; _deliveredAt = nowMs; return; } // This acknowledgement only sets where counting from; deliveredness is credited only for what came back after it
            while (_out.Count > 0 && _out.Peek().Number <= frames)
            {
                var f = _out.Dequeue(); _bytesOut -= f.Bytes;
                _delivered += f.Bytes; _deliveredAt = nowMs;
                var period = nowMs - f.DeliveredAtBefore;
                if (period >= 5) // Rate over what was delivered since the frame was sent; too short an interval gives no usable sample
                {
                    var bps = (_delivered - f.DeliveredBefore) * 1000.0 / period;
                    _rates.Enqueue((nowMs, bps));
                    if (f.Full) _lineRates.Enqueue((nowMs, bps)); // Frames sent on a full line measure the line itself
                }
                _rtts.Enqueue((nowMs, nowMs - f.SentAt));
            }
            while (_rates.Count > 0 && nowMs - _rates.Peek().At > RateMemoryMs) _rates.Dequeue();
            while (_lineRates.Count > 0 && nowMs - _lineRates.Peek().At > RateMemoryMs) _lineRates.Dequeue();
            while (_rtts.Count > 0 && nowMs - _rtts.Peek().At > RttMemoryMs) _rtts.Dequeue();
        }
    }

    /// <summary>Recent bandwidth estimate (bytes per second): the highest recent delivery rate; 0 if there isn't any yet.</summary>
    public double RateBytesPerSecond { get { lock (_lock) return _rates.Count == 0 ? 0 : _rates.Max(r => r.Bps); } }

    /// <summary>Recent minimum round trip estimate, in milliseconds; 0 if there isn't any yet.</summary>
    public double RttMs { get { lock (_lock) return _rtts.Count == 0 ? 0 : _rtts.Min(r => r.Ms); } }

    /// <summary>How much may be out unacknowledged: Gain × bandwidth × round trip, but at least <see cref="MinWindowBytes"/>.</summary>
    public long WindowBytes
    {
        get
        {
            var (bw, rtt) = (RateBytesPerSecond, RttMs);
            return Math.Max(MinWindowBytes, (long)(Gain * bw * rtt / 1000.0));
        }
    }

    /// <summary>May a frame be sent now, or is the window full?</summary>
    public bool MaySend(double nowMs)
    {
        var window = WindowBytes;
        lock (_lock)
        {
            if (!Active) return true;
            if (_out.Count > 0 && nowMs - _lastAckAt > SilenceLimitMs) { Active = false; _out.Clear(); _bytesOut = 0; _rates.Clear(); _lineRates.Clear(); _rtts.Clear(); _capBps = 0; return true; } // The link's gone: start over with the next frame sent
            if (_out.Count == 0 || _bytesOut < window) return true;
            _heldAt = nowMs;
            return false;
        }
    }

    /// <summary>Bandwidth estimate, in bits per second, from frames sent on a full line only (see <see cref="_lineRates"/>); 0 until at least one such frame has been acknowledged.</summary>
    public double LineBitsPerSecond(double nowMs)
    {
        lock (_lock)
        {
            while (_lineRates.Count > 0 && nowMs - _lineRates.Peek().At > RateMemoryMs) _lineRates.Dequeue();
            return _lineRates.Count == 0 ? 0 : _lineRates.Max(r => r.Bps) * 8;
        }
    }

    /// <summary>Milliseconds since a full window last held a frame back.</summary>
    public double HeldAgoMs(double nowMs) { lock (_lock) return nowMs - _heldAt; }

    /// <summary>Whether a full window has held a frame back within the last <paramref name="withinMs"/> milliseconds.</summary>
    public bool HeldBackWithin(double nowMs, double withinMs) { lock (_lock) return nowMs - _heldAt <= withinMs; }

    /// <summary>The cap the owner's rate limit is held to while pictures are being held back: a share of the measured line rate, so the buffering ahead of the line drains instead of holding a growing backlog (shown as lag). Zero once the cap has risen back to the quality's rate.</summary>
    public int BitrateCap(double nowMs, int qualityBps)
    {
        lock (_lock)
        {
            var bottleneck = _lineRates.Count == 0 ? 0 : _lineRates.Max(r => r.Bps); // Same measurement as LineBitsPerSecond, read while the lock is already held
            var standing = nowMs - _heldAt <= 500;
            if (!Active)
            {
                _capBps = 0; // Nothing measured just now
            }
            else if (nowMs - _capChangedAt < 500)
            {
                // Changes are spaced out: at most once every half second
            }
            else
            {
                _capChangedAt = nowMs;
                if (standing && bottleneck > 0)
                {
                    _capBps = Math.Max(CapFloorBps, (int)Math.Min(qualityBps, bottleneck * 8 * CapShare));
                }
                else if (_capBps > 0)
                {
                    _capBps = (int)Math.Min(Int32.MaxValue, _capBps * 1.1);
                    if (_capBps >= qualityBps) _capBps = 0; // Back to the limit
                }
            }
            return _capBps;
        }
    }

    public const double CapShare = 0.8;     // Share of the measured line rate the cap is set to
    public const int CapFloorBps = 150_000; // Never below this

    public string Describe()
    {
        if (!Active) return "";
        var (bw, rtt) = (RateBytesPerSecond, RttMs);
        lock (_lock) return $"getting through {bw * 8 / 1_000_000:0.0#} Mbit/s, round trip {rtt:0} ms" + (_capBps > 0 ? $", picture held to {_capBps / 1000} kbit/s" : "");
    }

    private readonly record struct Frame(long Number, int Bytes, double SentAt, long DeliveredBefore, double DeliveredAtBefore, bool Full);
}
