namespace RemoteSupport.Media;


/// <summary>
/// Decodes H.264 back into BGRA, for the receiving end.
///
/// Driven the same way as the encoder: hand over one compressed packet,
/// take frames while the MFT produces them.
///
/// Decoding only starts at a keyframe, which is why the encoder leads its
/// keyframes with the sequence header: the receiver is configured from
/// those parameters before any frame bytes are looked at. A viewer joining
/// mid-stream just waits for the next one.
/// </summary>
public sealed class H264Decoder : IDisposable
{
    readonly MfTransform _mft;
    bool _started;
    long _frame;
    readonly long _frameDuration;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Stride { get; private set; }

    /// <summary>
    /// Which matrix to decode with. Defaults to <see cref="Nv12.Is709"/> by
    /// size; a caller that knows what a remote decoder will have done
    /// with the same bytes should set it. It is read per frame.
    /// </summary>
    public bool? Matrix709 { get; set; }

    public string Name { get; private set; } = "";
    public byte[] Bgra { get; private set; } = [];

    /// <summary>Frames that preceded the first keyframe - expected at the start.</summary>
    public int DroppedBeforeKey { get; private set; }
    public int Decoded { get; private set; }
    public int Failures { get; private set; }
    public string LastError { get; private set; } = "";

    public H264Decoder(int width, int height, int fps = 12)
    {
        Mf.Startup();
        Width = width + (width & 1);
        Height = height + (height & 1);
        _frameDuration = 10_000_000L / Math.Clamp(fps, 1, 60);

        // Every decoder that takes H.264 and gives NV12; the first one that
        // configures is used.
        var found = Mf.Enumerate(Mf.MFT_CATEGORY_VIDEO_DECODER, 0x51,
            Mf.MFMediaType_Video, Mf.MFVideoFormat_H264,
            Mf.MFMediaType_Video, Mf.MFVideoFormat_NV12);
        if (found.Count == 0)
            throw new NotSupportedException(
                "this machine has no H.264 decoder that Media Foundation can reach");

        var refused = new List<string>();
        MfTransform? mft = null;
        try
        {
            foreach (var activate in found)
            {
                if (mft is not null) break;
                var opened = MfTransform.TryActivate(activate, out var why);
                if (opened is null) { refused.Add(why); continue; }
                try
                {
                    Configure(opened);
                    mft = opened;
                    Name = opened.Name;
                }
                catch (Exception ex)
                {
                    refused.Add($"{opened.Name}: {ex.Message}");
                    opened.Dispose();
                }
            }
        }
        finally
        {
            foreach (var p in found) Mf.Release(p);
        }

        _mft = mft ?? throw new NotSupportedException(
            "no H.264 decoder would take this stream - " + string.Join("; ", refused));

        // Size the picture up front.
        Resize(Width, Height);
    }

    void Configure (MfTransform mft)
    {
        // Input type first, output second: a decoder conventionally cannot
        // offer a thing until it knows what it has been given. The size
        // goes on the type so the decoder can size its pictures up front.
        IntPtr inType = MfTransform.NewVideoType(Mf.MFVideoFormat_H264);
        try
        {
            Mf.SetPair(inType, ref Mf.MF_MT_FRAME_SIZE, (uint)Width, (uint)Height);
            Mf.SetPair(inType, ref Mf.MF_MT_FRAME_RATE, 30, 1);
            var hr = Mf.SetInputType(mft.Handle, 0, inType, 0);
            if (hr != Mf.S_OK)
                throw new NotSupportedException($"it would not take H.264 ({Mf.Explain(hr)})");
        }
        finally { Mf.Release(inType); }

        if (mft.CodecApi != 0)
            Mf.CodecSetBool(mft.CodecApi, ref Mf.CODECAPI_AVLowLatencyMode, true);

        NegotiateOutput(mft);
        mft.BeginStreaming();
    }

    /// <summary>
    /// Take the first NV12 output type the decoder offers. Repeated
    /// whenever the decoder signals that its output changed, because the
    /// size may have changed with it.
    /// </summary>
    void NegotiateOutput (MfTransform mft)
    {
        for (uint typeIndex = 0; ; typeIndex++)
        {
            var hr = Mf.GetOutputAvailableType(mft.Handle, 0, typeIndex, out var type);
            if (hr != Mf.S_OK || type == 0) break;
            try
            {
                hr = Mf.GetGUID(type, ref Mf.MF_MT_SUBTYPE, out var sub);
                if (hr != Mf.S_OK || sub != Mf.MFVideoFormat_NV12) continue;
                if (Mf.SetOutputType(mft.Handle, 0, type, 0) != Mf.S_OK) continue;

                // The offered type carries the real picture size, which is
                // not always the size the stream asks for.
                var (dw, dh) = Mf.GetPair(type, ref Mf.MF_MT_FRAME_SIZE);
                if (dw > 0 && dh > 0) Resize((int)dw, (int)dh);
            }
            finally { Mf.Release(type); }
            return;
        }
        throw new NotSupportedException("it offered no NV12 output");
    }

    void Resize (int w, int h)
    {
        if (Width == w && Height == h && Bgra.Length != 0) return;
        Width = w; Height = h;
        Stride = w * 4;
        Bgra = (long)Stride * h <= int.MaxValue ? new byte[Stride * h] : [];
        if (Bgra.Length == 0)
            throw new NotSupportedException($"a {w}x{h} frame is too large to hold");
    }

    /// <summary>
    /// Decode one packet. True when a picture came out.
    /// </summary>
    public bool TryDecode (ReadOnlySpan<byte> packet, bool keyFrame)
    {
        if (!_started)
        {
            if (!keyFrame) { DroppedBeforeKey++; return false; }
            _started = true;
        }
        if (packet.Length == 0) return false;

        try
        {
            var sample = MfTransform.WrapBytes(packet, _frame * _frameDuration, _frameDuration);
            try
            {
                if (!_mft.TryInput(sample, out var hr) && hr != Mf.S_OK)
                {
                    Failures++;
                    LastError = $"the decoder refused a packet: {Mf.Explain(hr)}";
                    return false;
                }
                _frame++;
            }
            finally { Mf.Release(sample); }

            for (int i = 0; i < 2; i++)
            {
                if (_mft.TryOutput(out var dec, out var renegotiate, out _))
                {
                    try { return Take(dec); }
                    finally { Mf.Release(dec); }
                }
                if (!renegotiate) return false;
                NegotiateOutput(_mft);   // …and retry once
            }
        }
        catch (Exception ex)
        {
            Failures++;
            LastError = ex.Message;
        }
        return false;
    }

    unsafe bool Take (nint sample)
    {
        // Ask for the 2D interface first and take the stride from Lock2D:
        // a contiguous lock of a 2D surface does not give the picture's
        // pitch, and converting at the wrong pitch skews every row.
        var hr = Mf.GetBufferByIndex(sample, 0, out var buf);
        if (hr != Mf.S_OK || buf == 0) return false;
        try
        {
            if (Mf.QueryInterface(buf, ref Mf.IID_IMF2DBuffer, out var buffer2d) == Mf.S_OK && buffer2d != 0)
            {
                try
                {
                    hr = Mf.Lock2D(buffer2d, out var scan, out var pitch);
                    if (hr != Mf.S_OK || scan == 0) return false;
                    try { Convert((byte*)scan, pitch); }
                    finally { Mf.Unlock2D(buffer2d); }
                    Decoded++;
                    return true;
                }
                finally { Mf.Release(buffer2d); }
            }

            // Contiguous fallback, for buffers that cannot give a 2D view:
            // the picture is taken to be packed at Width.
            hr = Mf.Lock(buf, out var p, out _, out _);
            if (hr != Mf.S_OK || p == 0) return false;
            try { Convert((byte*)p, Width); }
            finally { Mf.Unlock(buf); }
            Decoded++;
            return true;
        }
        finally { Mf.Release(buf); }
    }

    unsafe void Convert (byte* nv12, int pitch)
    {
        byte* uv = nv12 + (long)pitch * Height;
        fixed (byte* dst = Bgra)
            Nv12.ToBgra(nv12, pitch, uv, pitch, dst, Stride, Width, Height,
                Matrix709 ?? Nv12.Is709(Width, Height));
    }

    public void Reset ()
    {
        _mft.Flush();
        _started = false;
        _frame = 0;
    }

    public void Dispose () => _mft.Dispose();
}
