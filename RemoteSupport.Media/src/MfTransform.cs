namespace RemoteSupport.Media;

using System;
using System.Runtime.InteropServices;
using System.Threading;
using static RemoteSupport.Media.Mf;

/// <summary>
/// One Media Foundation transform, synchronous or asynchronous.
/// 
/// An asynchronous transform will not tell you what to do through its return codes. It raises events on its own event
/// generator, and you read them with GetEvent.
/// </summary>
internal sealed class MfTransform : IDisposable
{
    nint _events;
    int _needInput, _haveOutput;
    bool _streaming;

    /// <summary>The transform.</summary>
    public nint Handle
    {
        get; private set;
    }

    /// <summary>The transform's name.</summary>
    public string Name
    {
        get;
    }

    /// <summary>Whether the transform is asynchronous, and therefore event-driven.</summary>
    public bool Async
    {
        get;
    }

    /// <summary>ICodecAPI - the only way to set most encoder properties - may be absent.</summary>
    public nint CodecApi { get; private set; }

    /// <summary>True if the transform allocates its own output samples.</summary>
    public bool OutputProvidesSamples { get; private set; }

    /// <summary>How many events the transform has raised.</summary>
    public int EventsSeen
    {
        get; private set;
    }

    /// <summary>Events of any other type.</summary>
    public int UnknownEvents
    {
        get; private set;
    }

    /// <summary>The type of the most recent event.</summary>
    public uint LastEventType
    {
        get; private set;
    }

    /// <summary>The HRESULT of the most recent GetEvent call.</summary>
    public int LastGetEventHr
    {
        get; private set;
    }

    /// <summary>METransformNeedInput events seen.</summary>
    public int NeedInputSeen
    {
        get; private set;
    }

    /// <summary>METransformHaveOutput events seen.</summary>
    public int HaveOutputSeen
    {
        get; private set;
    }

    /// <summary>Inputs accepted.</summary>
    public int InputsAccepted
    {
        get; private set;
    }

    /// <summary>Inputs refused.</summary>
    public int InputsRefused
    {
        get; private set;
    }

    /// <summary>Outputs taken.</summary>
    public int OutputsTaken
    {
        get; private set;
    }

    /// <summary>The HRESULT of setting the unlock attribute.</summary>
    public int UnlockHr
    {
        get; init;
    }

    /// <summary>Whether the unlock attribute was accepted.</summary>
    public bool Unlocked
    {
        get; init;
    }

    /// <summary>The HRESULT of the most recent ProcessInput.</summary>
    public int LastInputHr
    {
        get; private set;
    }

    /// <summary>The HRESULT of the most recent ProcessOutput.</summary>
    public int LastOutputHr
    {
        get; private set;
    }

    /// <summary>HRESULT of BEGIN_STREAMING, for the post-mortem.</summary>
    public int BeginHr
    {
        get; private set;
    }

    /// <summary>HRESULT of START_OF_STREAM, for the post-mortem.</summary>
    public int StartHr
    {
        get; private set;
    }

    /// <summary>The output buffer size the transform asked for.</summary>
    public uint OutputSize
    {
        get; private set;
    }

    /// <summary>The current state of the transform's event queue, as a log line.</summary>
    public string Diagnostics
        => $"{Name}: {(Async ? "asynchronous" : "synchronous")}, unlocked {Unlocked} ({Mf.Explain(UnlockHr)}), " +
           $"events {EventsSeen} (needInput {NeedInputSeen}, haveOutput {HaveOutputSeen}, other {UnknownEvents}, " +
           $"last type {LastEventType}, last GetEvent {Mf.Explain(LastGetEventHr)}), " +
           $"inputs accepted {InputsAccepted} refused {InputsRefused}, outputs taken {OutputsTaken}, " +
           $"providesSamples {OutputProvidesSamples}, outputSize {OutputSize}, " +
           $"beginStreaming {Mf.Explain(BeginHr)}, startOfStream {Mf.Explain(StartHr)}, " +
           $"last ProcessInput {Mf.Explain(LastInputHr)}, last ProcessOutput {Mf.Explain(LastOutputHr)}";

    MfTransform(nint mft, string name, bool async, nint events, nint codecApi)
    {
        Handle = mft;
        Name = name;
        Async = async;
        _events = events;
        CodecApi = codecApi;
    }

    /// <summary>Returns null if the activate will not make a transform.</summary>
    public static MfTransform? TryActivate(nint activate, out string why)
    {
        why = "";
        string name = Mf.FriendlyName(activate);
        int hr = Mf.ActivateObject(activate, ref Mf.IID_IMFTransform, out var mft);
        if (hr != S_OK || mft == nint.Zero) { why = name + ": would not activate (" + Mf.Explain(hr) + ")"; return null; }

        bool async = false, unlocked = false;
        int unlockHr = 0;
        if (Mf.GetAttributes(mft, out var a) == S_OK && a != nint.Zero)
        {
            try
            {
                async = Mf.GetUINT32(a, ref Mf.MF_TRANSFORM_ASYNC, out var async32) == S_OK && async32 != 0;
                // An asynchronous transform has to be unlocked before it can be used.
                if (async)
                {
                    unlockHr = Mf.SetUINT32(a, ref Mf.MF_TRANSFORM_ASYNC_UNLOCK, 1);
                    unlocked = Mf.GetUINT32(a, ref Mf.MF_TRANSFORM_ASYNC_UNLOCK, out var u) == S_OK && u != 0;
                }
                Mf.SetUINT32(a, ref Mf.MF_LOW_LATENCY, 1); // best effort
            }
            finally { Mf.Release(a); }
        }

        nint events = nint.Zero;
        if (async && Mf.QueryInterface(mft, ref Mf.IID_IMFMediaEventGenerator, out events) != S_OK) events = nint.Zero;
        if (async && events == nint.Zero)
        {
            Mf.Release(mft);
            why = name + ": says it is asynchronous but has no event generator";
            return null;
        }

        nint codecApi = nint.Zero;
        if (Mf.QueryInterface(mft, ref Mf.IID_ICodecAPI, out codecApi) != S_OK) codecApi = nint.Zero;

        return new MfTransform(mft, name, async, events, codecApi) { UnlockHr = unlockHr, Unlocked = unlocked };
    }

    /// <summary>Shows the transform the Direct3D device manager, so that it can be handed Direct3D 11 surfaces.</summary>
    public int SetD3DManager(nint manager)
        => Mf.ProcessMessage(Handle, Mf.MFT_MESSAGE_SET_D3D_MANAGER, manager);

    /// <summary>Brings an already configured transform into streaming state.</summary>
    public void BeginStreaming()
    {
        if (Mf.GetOutputStreamInfo(Handle, 0, out var info) == S_OK)
            OutputProvidesSamples = (info.Flags &
                (Mf.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | Mf.MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
        OutputSize = info.Size;
        BeginHr = Mf.ProcessMessage(Handle, Mf.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, nint.Zero);
        StartHr = Mf.ProcessMessage(Handle, Mf.MFT_MESSAGE_NOTIFY_START_OF_STREAM, nint.Zero);
        _streaming = true;
    }

    /// <summary>Reads every queued event without waiting, and counts the requests for input and output.</summary>
    public void Pump()
    {
        if (!Async || _events == nint.Zero) return;
        while (true)
        {
            int hr = Mf.GetEvent(_events, Mf.MF_EVENT_FLAG_NO_WAIT, out var evt);
            LastGetEventHr = hr;
            if (hr != S_OK || evt == nint.Zero) return;
            EventsSeen++;
            try
            {
                if (Mf.GetEventType(evt, out var type) != S_OK) continue;
                LastEventType = type;
                if (type == Mf.METransformNeedInput) { _needInput++; NeedInputSeen++; }
                else if (type == Mf.METransformHaveOutput) { _haveOutput++; HaveOutputSeen++; }
                else UnknownEvents++;
            }
            finally { Mf.Release(evt); }
        }
    }

    /// <summary>Waits until the asynchronous transform has output to give, up to a limit - always passes synchronous ones through.</summary>
    public bool WaitForOutput(int milliseconds)
    {
        if (!Async) return true;
        long deadline = Environment.TickCount64 + milliseconds;
        while (true)
        {
            Pump();
            if (_haveOutput > 0) return true;
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(1);
        }
    }

    /// <summary>Whether <see cref="TryInput"/> would currently be accepted.</summary>
    public bool WantsInput
    {
        get { Pump(); return !Async || _needInput > 0; }
    }

    /// <summary>
    /// Offers one sample. False means the transform refused - <see cref="LastInputHr"/> says why, and an
    /// asynchronous transform that has not asked for input is refused without a call. Spends one request for input on success.
    /// </summary>
    public bool TryInput(nint sample, out int hr)
    {
        hr = S_OK;
        Pump();
        if (Async && _needInput <= 0) { InputsRefused++; return false; }
        hr = Mf.ProcessInput(Handle, 0, sample, 0);
        LastInputHr = hr;
        if (hr == MF_E_NOTACCEPTING) { InputsRefused++; return false; }
        if (Async && hr == S_OK) _needInput--; // that input spent the transform's request
        if (hr == S_OK) InputsAccepted++; else InputsRefused++;
        return hr == S_OK;
    }

    /// <summary>One output sample, or false (nothing yet / it wants more input / the format changed, which is told apart by what it returns).</summary>
    public unsafe bool TryOutput(out nint sample, out bool formatChanged, out int hr)
    {
        sample = nint.Zero; formatChanged = false; hr = S_OK;
        Pump();
        if (Async && _haveOutput <= 0) return false;

        nint owned = nint.Zero;
        if (!OutputProvidesSamples)
        {
            if (Mf.MFCreateSample(out owned) != S_OK) return false;
            if (Mf.MFCreateMemoryBuffer(Math.Max(OutputSize, 4096), out var buf) != S_OK) { Mf.Release(owned); return false; }
            Mf.AddBuffer(owned, buf);
            Mf.Release(buf);
        }

        var buffer = new Mf.MFT_OUTPUT_DATA_BUFFER { StreamID = 0, Sample = owned, Status = 0, Events = nint.Zero };
        hr = Mf.ProcessOutput(Handle, 0, 1, &buffer, out _);
        LastOutputHr = hr;
        if (hr == S_OK) OutputsTaken++;
        // This is what consumes a "have output" event.
        if (Async && (hr == S_OK || hr == MF_E_TRANSFORM_STREAM_CHANGE)) _haveOutput--;
        if (buffer.Events != nint.Zero) Mf.Release(buffer.Events);

        if (hr == MF_E_TRANSFORM_STREAM_CHANGE)
        {
            formatChanged = true;
            // The transform may hand back a sample of its own. Release each sample exactly once.
            if (buffer.Sample != nint.Zero && buffer.Sample != owned) Mf.Release(buffer.Sample);
            if (owned != nint.Zero) Mf.Release(owned);
            return false;
        }
        if (hr != S_OK || buffer.Sample == nint.Zero)
        {
            if (owned != nint.Zero) Mf.Release(owned);
            return false;
        }
        sample = buffer.Sample; // the caller releases the returned sample
        return true;
    }

    /// <summary>Empties the pipeline, as at the start of a stream.</summary>
    public void Flush()
    {
        Mf.ProcessMessage(Handle, Mf.MFT_MESSAGE_COMMAND_FLUSH, nint.Zero);
        _needInput = 0;
        _haveOutput = 0;
        if (_streaming) Mf.ProcessMessage(Handle, Mf.MFT_MESSAGE_NOTIFY_START_OF_STREAM, nint.Zero);
    }

    /// <summary>Ends streaming and takes the device manager away, then releases the event generator, the codec API and the transform.</summary>
    public void Dispose()
    {
        if (Handle == nint.Zero) return;
        if (_streaming)
        {
            Mf.ProcessMessage(Handle, Mf.MFT_MESSAGE_COMMAND_FLUSH, nint.Zero);
            Mf.ProcessMessage(Handle, Mf.MFT_MESSAGE_NOTIFY_END_OF_STREAM, nint.Zero);
            Mf.ProcessMessage(Handle, Mf.MFT_MESSAGE_NOTIFY_END_STREAMING, nint.Zero);
            Mf.ProcessMessage(Handle, Mf.MFT_MESSAGE_SET_D3D_MANAGER, nint.Zero);
            _streaming = false;
        }
        Mf.ReleaseAndClear(ref _events);
        var api = CodecApi; Mf.ReleaseAndClear(ref api); CodecApi = nint.Zero;
        var m = Handle; Mf.ReleaseAndClear(ref m); Handle = nint.Zero;
    }

    /// <summary>A progressive video media type of the given subtype with square pixels; the caller adds size and rate.</summary>
    public static nint NewVideoType(Guid subtype)
    {
        if (Mf.MFCreateMediaType(out var t) != S_OK || t == nint.Zero) throw new NotSupportedException("Media Foundation would not create a media type");
        Mf.SetGUID(t, ref Mf.MF_MT_MAJOR_TYPE, ref Mf.MFMediaType_Video);
        Mf.SetGUID(t, ref Mf.MF_MT_SUBTYPE, ref subtype);
        Mf.SetUINT32(t, ref Mf.MF_MT_INTERLACE_MODE, Mf.MFVideoInterlace_Progressive);
        Mf.SetPair(t, ref Mf.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
        return t;
    }

    /// <summary>Wraps a captured texture as an MF sample without leaving the GPU - the texture is used directly (no copy).</summary>
    public static nint WrapTexture(nint texture, long timeHns, long durationHns)
    {
        int hr = Mf.MFCreateDXGISurfaceBuffer(ref Mf.IID_ID3D11Texture2D, texture, 0, false, out var buffer);
        if (hr != S_OK || buffer == nint.Zero)
            throw new NotSupportedException("the frame texture could not be wrapped for the encoder: " + Mf.Explain(hr));
        try
        {
            // Set the buffer's current length to its contiguous length, so the transform sees the whole frame.
            if (Mf.QueryInterface(buffer, ref Mf.IID_IMF2DBuffer, out var b2d) == S_OK && b2d != nint.Zero)
            {
                try { if (Mf.GetContiguousLength(b2d, out var len) == S_OK) Mf.SetCurrentLength(buffer, len); }
                finally { Mf.Release(b2d); }
            }

            if (Mf.MFCreateSample(out var sample) != S_OK || sample == nint.Zero)
                throw new NotSupportedException("Media Foundation would not create a sample");
            Mf.AddBuffer(sample, buffer);
            Mf.SetSampleTime(sample, timeHns);
            Mf.SetSampleDuration(sample, durationHns);
            return sample;
        }
        finally { Mf.Release(buffer); }
    }

    /// <summary>Wraps CPU bytes as an MF sample - the fallback for when the texture can't be handed to the encoder directly.</summary>
    public static unsafe nint WrapBytes(ReadOnlySpan<byte> data, long timeHns, long durationHns)
    {
        if (Mf.MFCreateMemoryBuffer((uint)data.Length, out var buffer) != S_OK || buffer == nint.Zero)
            throw new NotSupportedException("Media Foundation would not create a memory buffer");
        if (Mf.Lock(buffer, out var dst, out _, out _) != S_OK)
        { Mf.Release(buffer); throw new NotSupportedException("a memory buffer could not be locked"); }
        try { data.CopyTo(new Span<byte>((void*)dst, data.Length)); }
        finally { Mf.Unlock(buffer); }
        Mf.SetCurrentLength(buffer, (uint)data.Length);
        if (Mf.MFCreateSample(out var sample) != S_OK || sample == nint.Zero)
        { Mf.Release(buffer); throw new NotSupportedException("Media Foundation would not create a sample"); }
        Mf.AddBuffer(sample, buffer);
        Mf.SetSampleTime(sample, timeHns);
        Mf.SetSampleDuration(sample, durationHns);
        Mf.Release(buffer);
        return sample;
    }

    /// <summary>An encoded sample's bytes.</summary>
    public static unsafe byte[] ReadSample(nint sample)
    {
        if (Mf.ConvertToContiguousBuffer(sample, out var buffer) != S_OK || buffer == nint.Zero) return System.Array.Empty<byte>();
        try
        {
            if (Mf.Lock(buffer, out var p, out _, out var cur) != S_OK) return System.Array.Empty<byte>();
            try
            {
                var bytes = new byte[(int)cur];
                Marshal.Copy(p, bytes, 0, (int)cur);
                return bytes;
            }
            finally { Mf.Unlock(buffer); }
        }
        finally { Mf.Release(buffer); }
    }
}
