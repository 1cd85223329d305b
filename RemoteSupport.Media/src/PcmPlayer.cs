using System.Runtime.InteropServices;
using System.Threading;

namespace RemoteSupport.Media;

/// <summary>
/// Plays 16-bit mono PCM through waveOut. What is fed in is queued; a background thread polls a ring of buffers and
/// refills each one as soon as the device has finished with it.
/// </summary>
public class PcmPlayer : IDisposable
{
    [StructLayout(LayoutKind.Sequential)] struct WaveHdr
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }
    static readonly int FlagsOffset = (int)Marshal.OffsetOf<WaveHdr>(nameof(WaveHdr.dwFlags));
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct WaveFormatEx
    {
        public ushort wFormatTag, nChannels;
        public uint nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }
    [DllImport("winmm.dll")] static extern int waveOutOpen(out nint hwo, uint uDeviceID, ref WaveFormatEx fmt,
        nint dwCallback, nint dwInstance, uint fdwOpen);
    [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(nint hwo, nint pwh, int cbwh);
    [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(nint hwo, nint pwh, int cbwh);
    [DllImport("winmm.dll")] static extern int waveOutWrite(nint hwo, nint pwh, int cbwh);
    [DllImport("winmm.dll")] static extern int waveOutReset(nint hwo);
    [DllImport("winmm.dll")] static extern int waveOutClose(nint hwo);

    const uint WaveMapper = unchecked((uint)-1);
    const uint CallbackNull = 0;                       // polled, not signalled
    const uint WaveMappedDefaultCommunicationDevice = 0x0010;   // the default communications device
    const uint WhdrDone = 0x00000001;

    /// <summary>Sample rate in Hz; the output is 16-bit mono.</summary>
    public int Rate { get; }
    /// <summary>Peak of the packet that last arrived, 0..1.</summary>
    public double Level { get; private set; }
    public string? Error { get; private set; }

    readonly int _bufferMs, _bufferBytes, _buffers, _prebufferMs, _maxQueueMs;
    readonly bool _communications;
    readonly Action<string> _log;
    readonly string _name;
    readonly Queue<byte[]> _queue = new();
    readonly object _lock = new();
    nint _hwo = nint.Zero;
    nint[] _headers = Array.Empty<nint>(), _blocks = Array.Empty<nint>();
    Thread? _thread;
    volatile bool _run;
    bool _priming = true;

    /// <summary>Once more than <paramref name="maxQueueMs"/> of audio is queued, the oldest packets are dropped rather than
    /// letting playback lag further and further behind.</summary>
    public PcmPlayer(int rate, int bufferMs, int buffers, int spare, int maxQueueMs, bool communications,
                     Action<string>? log = null, string name = "audio")
    {
        Rate = rate;
        _bufferMs = bufferMs;
        _bufferBytes = rate * 2 * bufferMs / 1000;
        _buffers = buffers;
        _prebufferMs = (buffers + spare) * bufferMs;
        _maxQueueMs = maxQueueMs;
        _communications = communications;
        _log = log ?? (_ => { }); _name = name;
    }

    public bool Running => _run;
    /// <summary>Counted, because how much audio arrived, was played, was dropped or ran short is the whole diagnosis.</summary>
    public int PacketsIn, PacketsPlayed, PacketsDropped, Starved;

    public bool Start()
    {
        lock (_lock)
        {
            if (_run) return true;
            if (_hwo != nint.Zero) Stop();          // a playback that failed is closed before it is opened again
            var fmt = new WaveFormatEx
            {
                wFormatTag = 1,                 // PCM
                nChannels = 1,
                nSamplesPerSec = (uint)Rate,
                wBitsPerSample = 16,
                nBlockAlign = 2,
                nAvgBytesPerSec = (uint)(Rate * 2),
            };
            // Opened through the wave mapper, which converts to the device's format if it differs.
            var flags = CallbackNull | (_communications ? WaveMappedDefaultCommunicationDevice : 0);
            var rc = waveOutOpen(out _hwo, WaveMapper, ref fmt, 0, 0, flags);
            if (rc != 0) { Error = $"the speakers could not be opened (waveOutOpen returned {rc})"; _log(_name + ": " + Error); _hwo = 0; return false; }

            _headers = new nint[_buffers];
            _blocks = new nint[_buffers];
            for (int i = 0; i < _buffers; i++)
            {
                _blocks[i] = Marshal.AllocHGlobal(_bufferBytes);
                _headers[i] = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHdr>());
                var h = new WaveHdr { lpData = _blocks[i], dwBufferLength = (uint)_bufferBytes };
                Marshal.StructureToPtr(h, _headers[i], false);
                waveOutPrepareHeader(_hwo, _headers[i], Marshal.SizeOf<WaveHdr>());
                MarkDone(_headers[i]);
            }

            _priming = true;
            Error = null;
            _run = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "rs-" + _name + "-out" };
            _thread.Start();
            _log(_name + ": playback opened at " + Rate + " Hz mono, " + _buffers + " x " + _bufferMs + " ms buffers" + (_communications ? ", on the communications device" : ""));
            return true;
        }
    }

    /// <summary>Mono 16-bit little-endian PCM, straight onto the queue.</summary>
    public void Feed(ReadOnlySpan<byte> pcm)
    {
        if (!_run || pcm.Length == 0) return;
        var copy = pcm.ToArray();                           // the caller reuses its packet buffer
        // Peak level of the packet, for the meter.
        double peak = 0;
        for (int i = 0; i + 1 < copy.Length; i += 2)
        {
            var s = (short)(copy[i] | (copy[i + 1] << 8));
            var v = Math.Abs((int)s) / 32768.0;
            if (v > peak) peak = v;
        }
        Level = peak;
        lock (_lock)
        {
            PacketsIn++;
            _queue.Enqueue(copy);
            var max = _maxQueueMs / _bufferMs;
            while (_queue.Count > max) { _queue.Dequeue(); PacketsDropped++; }
        }
    }

    void Loop()
    {
        var silence = new byte[_bufferBytes];
        try
        {
            while (_run)
            {
                int free = 0; for (int i = 0; i < _headers.Length; i++) if (IsDone(_headers[i])) free++;
                var allDone = free >= _headers.Length;
                var wroteAny = false;
                for (int i = 0; i < _headers.Length && _run; i++)
                {
                    if (!IsDone(_headers[i])) continue;
                    // Hold until buffered: playback starts only once _prebufferMs is queued, so the buffers start several
                    // deep instead of draining at once. After that every packet is played in order.
                    byte[]? pkt = null;
                    lock (_lock)
                    {
                        int depth = _queue.Count * _bufferMs;
                        if (_priming && depth < _prebufferMs) { pkt = null; }   // still priming: play silence
                        else
                        {
                            _priming = false;
                            if (_queue.Count > 0) { pkt = _queue.Dequeue(); PacketsPlayed++; }
                            else if (allDone) Starved++;    // every buffer has run dry: count it and play silence
                            else break;                     // buffers still playing: wait for the next pass
                        }
                    }
                    var src = pkt ?? silence;
                    Marshal.Copy(src, 0, _blocks[i], Math.Min(src.Length, _bufferBytes));
                    if (src.Length < _bufferBytes)
                        for (int z = src.Length; z < _bufferBytes; z++) Marshal.WriteByte(_blocks[i], z, 0);
                    ClearDone(_headers[i]);
                    var rc = waveOutWrite(_hwo, _headers[i], Marshal.SizeOf<WaveHdr>());
                    if (rc != 0) { Error = $"playback failed (waveOutWrite returned {rc})"; _log(_name + ": " + Error); _run = false; break; }
                    wroteAny = true;
                }
                Thread.Sleep(wroteAny ? 2 : Math.Max(2, _bufferMs / 8));
            }
        }
        catch (Exception e) { Error = e.GetType().Name + ": " + e.Message; _log(_name + ": playback thread died — " + Error); }
    }

    public void Stop()
    {
        Thread? t;
        lock (_lock)
        {
            if (!_run && _hwo == nint.Zero) return;
            _run = false;
            t = _thread; _thread = null;
            _queue.Clear();
        }
        try { t?.Join(1000); } catch { }
        lock (_lock)
        {
            if (_hwo != nint.Zero)
            {
                waveOutReset(_hwo);
                for (int i = 0; i < _headers.Length; i++)
                {
                    if (_headers[i] != 0) { waveOutUnprepareHeader(_hwo, _headers[i], Marshal.SizeOf<WaveHdr>()); Marshal.FreeHGlobal(_headers[i]); }
                    if (_blocks[i] != 0) Marshal.FreeHGlobal(_blocks[i]);
                }
                waveOutClose(_hwo);
                _hwo = 0;
            }
            _headers = Array.Empty<nint>(); _blocks = Array.Empty<nint>();
            Level = 0;
        }
        _log(_name + ": playback closed — in=" + PacketsIn + " played=" + PacketsPlayed + " dropped=" + PacketsDropped + " starved=" + Starved);
    }
    public void Dispose() => Stop();
    public string DiagnosticSummary() => _name + "In=" + PacketsIn + " " + _name + "Played=" + PacketsPlayed + " " + _name + "Dropped=" + PacketsDropped + " " + _name + "Starved=" + Starved;

    static bool IsDone(nint hdr) => (Marshal.ReadInt32(hdr, FlagsOffset) & (int)WhdrDone) != 0;
    static void MarkDone(nint hdr) => Marshal.WriteInt32(hdr, FlagsOffset, Marshal.ReadInt32(hdr, FlagsOffset) | (int)WhdrDone);
    static void ClearDone(nint hdr) => Marshal.WriteInt32(hdr, FlagsOffset, Marshal.ReadInt32(hdr, FlagsOffset) & ~(int)WhdrDone);
}

/// <summary>Voice playback: 16 kHz mono on the communications device.</summary>
public sealed class VoicePlayer : PcmPlayer
{
    /// <summary>Four 20 ms buffers, two more queued before playback starts, at most 300 ms queued.</summary>
    public VoicePlayer(Action<string>? log = null) : base(16000, 20, 4, 2, 300, true, log, "voice") { }
}
