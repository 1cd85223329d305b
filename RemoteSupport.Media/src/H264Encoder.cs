namespace RemoteSupport.Media;

/// <summary>
/// One encoded picture, ready to go on the wire.
///
/// Both halves ride together because they have to: a keyframe without
/// its parameter set cannot be decoded by anything that connects to the
/// stream mid-way, and a frame is useless without knowing which kind it
/// is.
/// </summary>
public readonly record struct VideoPacket(byte[] Data, bool KeyFrame);

/// <summary>
/// A hardware H.264 encoder, driven by Direct3D textures.
///
/// The path it protects from copying to the CPU: BGRA frame → GPU convert
/// (when the encoder cannot take BGRA itself) → GPU encode → H.264. The
/// CPU only handles the finished compressed packets, which are a few KB
/// rather than tens of MB.
/// </summary>
public sealed class H264Encoder : IDisposable
{
    // The input may be wider and taller than what we have to encode: it is
    // then scaled down in the same GPU pass that converts the colour.

    readonly int _sourceWidth, _sourceHeight;
    readonly MediaDevice _device;
    GpuColourConverter? _convert;
    MfTransform _encode;
    long _frame;
    readonly long _frameDuration;
    readonly string _nameFilter;

    /// <summary>
    /// True when the encoder takes our BGRA texture directly, with no
    /// colour conversion in between. Feeding it straight over skips a GPU
    /// pass. Whether a given encoder accepts BGRA at all is something we
    /// probe, not something we can be told, so the conversion stays in
    /// place as a fallback.
    /// </summary>
    public bool DirectBgra { get; private set; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// True when the source is larger than the encoded picture and the
    /// colour pass is scaling it down.
    /// </summary>
    public bool Scaled { get; }
    public int Fps { get; }
    public int Bitrate { get; }

    /// <summary>Frames we had to drop rather than queue.</summary>
    public int Dropped { get; private set; }

    /// <summary>
    /// Which encoder and which colour conversion this session ended up
    /// with.
    /// </summary>
    public string Diagnostics =>
        "encoder " + _encode.Diagnostics +
        (_convert is null ? "" : $"\n  converter {_convert.Diagnostics}");

    /// <summary>
    /// Forces the GPU colour conversion even where the encoder would take
    /// BGRA directly.
    /// </summary>
    public static bool ForceColourConversion { get; set; }

    /// <summary>
    /// Bitrate in bits per second for a quality, a picture size and a
    /// frame rate.
    /// </summary>
    public static int BitrateFor (int quality, int width, int height, int fps)
    {
        // A curve in quality that rises toward the top, scaled by area and
        // frame rate relative to 1080p at 12fps, clamped to 0.2-20 Mb/s.
        double t = Math.Clamp((quality - 20) / 75.0, 0, 1);
        double full = 0.4 + t * t * 5.6;
        double area = width * (double)height / (1920.0 * 1080.0)
            * (Math.Max(1, fps) / 12.0);
        return (int)Math.Clamp(full * 1_000_000 * area, 200_000, 20_000_000);
    }

    /// <summary>Encodes at the size it is handed, with no scaling.</summary>
    public H264Encoder (nint d3dDevice, int width, int height, int fps, int quality,
        string nameFilter = "") : this(d3dDevice, width, height, fps, quality, 0, 0, nameFilter) { }

    public string Name { get; private set; } = "";
    byte[] _sequenceHeader = [];

    /// <param name="width">Encoded picture size - what the stream MEANS.</param>
    /// <param name="height"></param>
    /// <param name="sourceWidth">What is handed in, if it is larger; 0 for no scaling.</param>
    /// <param name="sourceHeight"></param>
    public H264Encoder (nint d3dDevice, int width, int height, int fps, int quality, int sourceWidth, int sourceHeight, string nameFilter = "")
    {
        _nameFilter = nameFilter;
        Mf.Startup();

        Width = width + (width & 1);
        Height = height + (height & 1);
        _sourceWidth = sourceWidth > 0 ? sourceWidth : Width;
        _sourceHeight = sourceHeight > 0 ? sourceHeight : Height;
        Scaled = sourceWidth > 0 && (sourceWidth > Width || sourceHeight > Height);
        Fps = Math.Clamp(fps, 1, 60);
        Bitrate = BitrateFor(quality, Width, Height, Fps);
        CurrentBitrate = Bitrate;
        _frameDuration = 10_000_000L / Fps;

        _device = new MediaDevice(d3dDevice);
        try
        {
            _encode = BuildEncoder();
        }
        catch
        {
            _device.Dispose();
            throw;
        }
    }

    MfTransform BuildEncoder ()
    {
        // Every candidate, not the first: a candidate that fails to
        // configure falls through to the next one instead of failing the
        // whole start.
        var enumerated = Mf.Enumerate(Mf.MFT_CATEGORY_VIDEO_ENCODER, 0x47,
            Mf.MFMediaType_Video, Mf.MFVideoFormat_NV12,
            Mf.MFMediaType_Video, Mf.MFVideoFormat_H264);
        if (enumerated.Count == 0)
            throw new NotSupportedException(Mf.LastEnumResult != Mf.S_OK
                ? $"the encoder enumeration itself failed: {Mf.Explain(Mf.LastEnumResult)}"
                : "this machine has no H.264 encoder that Media Foundation can reach");

        var refused = new List<string>();
        try
        {
            foreach (var activate in enumerated)
            {
                // Only encoders whose name matches the filter, when one is given.
                if (_nameFilter.Length > 0 &&
                    !Mf.FriendlyName(activate).Contains(_nameFilter, StringComparison.OrdinalIgnoreCase))
                    continue;

                var mft = MfTransform.TryActivate(activate, out var why);
                if (mft is null) { refused.Add(why); continue; }

                try
                {
                    Configure(mft);
                    Name = mft.Name + (DirectBgra ? ""
                        : Scaled ? " with a GPU colour conversion and scaling"
                        : " with a GPU colour conversion");
                    return mft;
                }
                catch (Exception ex)
                {
                    refused.Add($"{mft.Name}: {ex.Message}");
                    _convert?.Dispose();
                    _convert = null;
                    mft.Dispose();
                }
            }
        }
        finally
        {
            foreach (var p in enumerated) Mf.Release(p);
        }
        throw new NotSupportedException(
            "no H.264 encoder would take this screen - " + string.Join("; ", refused));
    }

    void Configure (MfTransform mft)
    {
        // Must accept D3D surfaces or using it costs what it was meant to save.
        bool aware = false;
        if (Mf.GetAttributes(mft.Handle, out var attrs) == Mf.S_OK && attrs != 0)
        {
            try
            {
                aware = Mf.GetUINT32(attrs, ref Mf.MF_SA_D3D11_AWARE, out var a) == Mf.S_OK && a != 0;
            }
            finally { Mf.Release(attrs); }
        }
        if (!aware)
            throw new NotSupportedException(
                "it cannot take frames from the graphics card, so using it would mean copying every frame back to the CPU");

        var hr = mft.SetD3DManager(_device.Manager);
        if (hr != Mf.S_OK)
            throw new NotSupportedException(
                $"it refused our Direct3D device ({Mf.Explain(hr)})");

        if (mft.CodecApi != 0)
        {
            Mf.CodecSetUInt32(mft.CodecApi, ref Mf.CODECAPI_AVEncCommonRateControlMode, Mf.eAVEncCommonRateControlMode_CBR);
            Mf.CodecSetUInt32(mft.CodecApi, ref Mf.CODECAPI_AVEncCommonMeanBitRate, (uint)Bitrate);
            Mf.CodecSetBool(mft.CodecApi, ref Mf.CODECAPI_AVLowLatencyMode, true);

            // Keyframe interval; a lost frame is recovered by forcing a
            // keyframe on demand rather than waiting out the GOP.
            Mf.CodecSetUInt32(mft.CodecApi, ref Mf.CODECAPI_AVEncMPVGOPSize, (uint)(Fps * KeyFrameSeconds));
        }

        // H.264 is the OUTPUT and is not negotiable.
        IntPtr outType = MfTransform.NewVideoType(Mf.MFVideoFormat_H264);
        try
        {
            Mf.SetPair(outType, ref Mf.MF_MT_FRAME_SIZE, (uint)Width, (uint)Height);
            Mf.SetPair(outType, ref Mf.MF_MT_FRAME_RATE, (uint)Fps, 1);
            Mf.SetUINT32(outType, ref Mf.MF_MT_AVG_BITRATE, (uint)Bitrate);
            // Main profile.
            Mf.SetUINT32(outType, ref Mf.MF_MT_MPEG2_PROFILE, Mf.eAVEncH264VProfile_Main);

            hr = Mf.SetOutputType(mft.Handle, 0, outType, 0);
            if (hr != Mf.S_OK)
                throw new NotSupportedException(
                    $"it would not produce H.264 at {Width}x{Height} ({Mf.Explain(hr)})");
        }
        finally { Mf.Release(outType); }

        // Our BGRA swapchain buffer goes straight in. RGB32 is
        // BGRA in memory - Windows says "RGB" for byte order, not
        // alpha - so no conversion has to sit in front of the encode.
        // An encoder that cannot take it keeps the GPU conversion.
        DirectBgra = !ForceColourConversion && !Scaled && TrySetInput(mft, Mf.MFVideoFormat_ARGB32);
        if (!DirectBgra)
        {
            if (!TrySetInput(mft, Mf.MFVideoFormat_NV12))
                throw new NotSupportedException(
                    "it would take neither BGRA nor NV12 at this size");

            // Scaling needs the converter, and it is the natural place for
            // it: the pass already has to read every source pixel.
            _convert = Scaled
                ? GpuColourConverter.Create(_device, _sourceWidth, _sourceHeight, Width, Height, Fps)
                : GpuColourConverter.Create(_device, Width, Height, Fps);
        }

        mft.BeginStreaming();
        CaptureSequenceHeader(mft);
    }

    /// <summary>
    /// How many times the output type was renegotiated after the first.
    /// </summary>
    public int StreamChanges { get; private set; }

    /// <summary>Rate the encoder is working to, in bits per second.</summary>
    public int CurrentBitrate { get; private set; }

    /// <summary>
    /// Ask the encoder to change its rate, clamped to 0.1-20 Mb/s. False
    /// when the encoder has no codec interface or refused the rate.
    /// </summary>
    public bool TrySetBitrate (int bitsPerSecond)
    {
        if (_encode.CodecApi == 0) return false;
        int v = Math.Clamp(bitsPerSecond, 100_000, 20_000_000);
        if (v == CurrentBitrate) return true;
        if (Mf.CodecSetUInt32(_encode.CodecApi, ref Mf.CODECAPI_AVEncCommonMeanBitRate, (uint)v) != Mf.S_OK)
            return false;
        CurrentBitrate = v;
        return true;
    }

    /// <summary>
    /// Renegotiate the OUTPUT after the encoder signalled that its type
    /// changed.
    /// </summary>
    bool RenegotiateOutput ()
    {
        int hr = Mf.GetOutputAvailableType(_encode.Handle, 0, 0, out var type);
        if (hr != Mf.S_OK || type == 0) return false;
        try { return Mf.SetOutputType(_encode.Handle, 0, type, 0) == Mf.S_OK; }
        finally { Mf.Release(type); }
    }

    bool TrySetInput (MfTransform mft, Guid subtype)
    {
        IntPtr inType = MfTransform.NewVideoType(subtype);
        try
        {
            Mf.SetPair(inType, ref Mf.MF_MT_FRAME_SIZE, (uint)Width, (uint)Height);
            Mf.SetPair(inType, ref Mf.MF_MT_FRAME_RATE, (uint)Fps, 1);
            return Mf.SetInputType(mft.Handle, 0, inType, 0) == Mf.S_OK;
        }
        finally { Mf.Release(inType); }
    }

    /// <summary>
    /// The encoder's parameter sets, in the form a decoder's MFT will accept
    /// as input. These ride at the front of every key packet, so that a
    /// decoder can configure from bytes the encoder has actually emitted.
    /// </summary>
    unsafe void CaptureSequenceHeader (MfTransform mft)
    {
        int hr = Mf.GetOutputCurrentType(mft.Handle, 0, out var type);
        if (hr != Mf.S_OK || type == 0) return;
        try
        {
            hr = Mf.GetBlobSize(type, ref Mf.MF_MT_MPEG_SEQUENCE_HEADER, out uint size);
            if (hr != Mf.S_OK || size == 0 || size > 4096) return;
            var buf = new byte[size];
            fixed (byte* p = buf)
            {
                hr = Mf.GetBlob(type, ref Mf.MF_MT_MPEG_SEQUENCE_HEADER, p, size, out uint got);
                if (hr == Mf.S_OK && got > 0)
                    _sequenceHeader = buf[..(int)got];
            }
        }
        finally { Mf.Release(type); }
    }

    /// <summary>
    /// Encode one BGRA desktop texture and return the compressed packets
    /// it produced. Usually one, sometimes none.
    /// </summary>
    public List<VideoPacket> Encode (nint bgraTexture, bool forceKey)
    {
        var packets = new List<VideoPacket>();
        long pts = _frame * _frameDuration;

        // A keyframe on demand rather than waiting out the GOP.
        if (forceKey && _encode.CodecApi != 0)
            Mf.CodecSetUInt32(_encode.CodecApi, ref Mf.CODECAPI_AVEncVideoForceKeyFrame, 1);

        nint src = MfTransform.WrapTexture(bgraTexture, pts, _frameDuration);
        try
        {
            if (_convert is not null)
            {
                // Colour conversion (and scale) is a GPU pass we own. When it
                // produces nothing, that costs one frame, never the session.
                var converted = _convert.Convert(src, 200);
                if (converted == 0) { Dropped++; return packets; }
                Mf.Release(src); src = converted;
            }

            // An encoder that will not accept this frame costs exactly one
            // dropped frame, and the instance stays in the caller's hands.
            if (!_encode.TryInput(src, out _))
                Dropped++;
            _frame++;
        }
        finally { Mf.Release(src); }

        // Wait for the encoder before asking, then take everything it has.
        _encode.WaitForOutput(Math.Max(5, 1000 / Fps));
        int renegotiations = 0;
        while (true)
        {
            if (_encode.TryOutput(out var encoded, out var changed, out _))
            {
                try
                {
                    bool key = Mf.GetUINT32(encoded, ref Mf.MFSampleExtension_CleanPoint, out var k) == Mf.S_OK && k != 0;
                    byte[] data = MfTransform.ReadSample(encoded);
                    // The sequence header goes in front of a key packet that
                    // does not already start with one.
                    if (data.Length > 0) packets.Add(new VideoPacket(WithSequenceHeader(data, key), key));
                }
                finally { Mf.Release(encoded); }
                continue;
            }

            // The stream's type changed under us. Renegotiate and ask again;
            // the retry is bounded so an unusable surface cannot turn into
            // an unbounded loop.
            if (!changed) break;
            if (++renegotiations > 3 || !RenegotiateOutput()) break;
            CaptureSequenceHeader(_encode);
            StreamChanges++;
        }
        return packets;
    }

    /// <summary>
    /// Put the sequence header in front of a key packet, when it is not
    /// already there. SPS is NAL type 7; a packet that already starts with
    /// one is left as it is.
    /// </summary>
    byte[] WithSequenceHeader (byte[] frame, bool key)
    {
        if (!key || _sequenceHeader.Length == 0 || StartsWithSps(frame)) return frame;
        var joined = new byte[_sequenceHeader.Length + frame.Length];
        _sequenceHeader.CopyTo(joined, 0);
        frame.CopyTo(joined, _sequenceHeader.Length);
        return joined;
    }

    static bool StartsWithSps (byte[] f)
    {
        // The first NAL's type, whichever framing it uses.
        for (int i = 0; i + 4 < f.Length && i < 8; i++)
        {
            if (f[i] == 0 && f[i + 1] == 0)
            {
                if (f[i + 2] == 1) return (f[i + 3] & 0x1F) == 7;
                if (f[i + 2] == 0 && f[i + 3] == 1 && i + 4 < f.Length)
                    return (f[i + 4] & 0x1F) == 7;
            }
        }
        return false;
    }

    public void Reset ()
    {
        _convert?.Flush();
        _encode.Flush();
    }

    public void Dispose ()
    {
        _encode.Dispose();
        _convert?.Dispose();
        _device.Dispose();
    }

    /// <summary>
    /// Seconds between keyframes when nothing is lost, read when the
    /// encoder is constructed.
    /// </summary>
    public static int KeyFrameSeconds { get; set; } = 60;
}

/// <summary>
/// The Media Foundation transforms this machine offers, by name.
///
/// How a user asks whether H.264 streaming will work here: a missing or
/// refusing hardware encoder is the realistic way a machine fails this.
/// </summary>
public static class MediaInventory
{
    public static List<Line> Take ()
    {
        var lines = new List<Line>();

        try { Mf.Startup(); }
        catch (Exception ex)
        {
            // No MF at all is itself the headline, not a failure of this.
            lines.Add(new Line("platform", "MFStartup", ex.Message));
            return lines;
        }

        // -- encoders, decoders and processors, by enumeration flags ----

        Add(lines, "video encoder", "everything", Mf.MFT_CATEGORY_VIDEO_ENCODER, 0x5F);
        Add(lines, "video encoder", "hardware only", Mf.MFT_CATEGORY_VIDEO_ENCODER, Mf.MFT_ENUM_FLAG_HARDWARE);
        Add(lines, "video encoder", "synchronous only", Mf.MFT_CATEGORY_VIDEO_ENCODER, Mf.MFT_ENUM_FLAG_SYNCMFT);
        Add(lines, "video encoder", "asynchronous only", Mf.MFT_CATEGORY_VIDEO_ENCODER, Mf.MFT_ENUM_FLAG_ASYNCMFT);
        Add(lines, "video encoder", "no flags at all", Mf.MFT_CATEGORY_VIDEO_ENCODER, 0x00);
        Add(lines, "video decoder", "everything", Mf.MFT_CATEGORY_VIDEO_DECODER, 0x5F);
        Add(lines, "video processor", "everything", Mf.MFT_CATEGORY_VIDEO_PROCESSOR, 0x5F);

        // -- which of them would take OUR formats ------------------------

        Filtered(lines, "video encoder", "NV12 in, H.264 out", Mf.MFT_CATEGORY_VIDEO_ENCODER, 0x5F,
            Mf.MFVideoFormat_NV12, Mf.MFVideoFormat_H264);
        Filtered(lines, "video encoder", "BGRA in, H.264 out", Mf.MFT_CATEGORY_VIDEO_ENCODER, 0x5F,
            Mf.MFVideoFormat_ARGB32, Mf.MFVideoFormat_H264);
        Filtered(lines, "video decoder", "H.264 in, NV12 out", Mf.MFT_CATEGORY_VIDEO_DECODER, 0x5F,
            Mf.MFVideoFormat_H264, Mf.MFVideoFormat_NV12);
        Filtered(lines, "video processor", "BGRA in, NV12 out", Mf.MFT_CATEGORY_VIDEO_PROCESSOR, 0x5F,
            Mf.MFVideoFormat_ARGB32, Mf.MFVideoFormat_NV12);

        return lines;
    }

    static void Add (List<Line> lines, string category, string filter, Guid cat, uint flags)
    {
        var names = Mf.Describe(cat, flags);
        if (names.Count == 0) { lines.Add(new(category, filter, "(none)")); return; }
        foreach (var n in names) lines.Add(new(category, filter, n));
    }

    static void Filtered (List<Line> lines, string category, string filter, Guid cat, uint flags, Guid inSub, Guid outSub)
    {
        var found = Mf.Enumerate(cat, flags, Mf.MFMediaType_Video, inSub, Mf.MFMediaType_Video, outSub);
        if (Mf.LastEnumResult != Mf.S_OK)
        {
            lines.Add(new(category, filter, $"(the enumeration failed: {Mf.Explain(Mf.LastEnumResult)})"));
            return;
        }
        if (found.Count == 0) { lines.Add(new(category, filter, "(none)")); return; }
        foreach (var p in found)
        {
            lines.Add(new(category, filter, Mf.FriendlyName(p)));
            Mf.Release(p);
        }
    }

    public sealed record Line(string Category, string Filter, string Name);
}

/// <summary>
/// The Direct3D device wrapped for Media Foundation, as a DXGI device
/// manager.
///
/// A device manager rather than handing the device to the encoder
/// directly: it is the form in which Media Foundation transforms are
/// given a Direct3D device.
/// </summary>
public sealed class MediaDevice : IDisposable
{
    public nint Manager { get; private set; }

    public MediaDevice (nint d3dDevice)
    {
        Mf.Startup();

        // Media Foundation's utilities refuse a device that has not said it is
        // safe from multiple threads, even though we use it from one.
        if (Mf.QueryInterface(d3dDevice, ref Mf.IID_ID3D10Multithread, out var mt) == Mf.S_OK && mt != 0)
        {
            try { Mf.SetMultithreadProtected(mt, true); }
            finally { Mf.Release(mt); }
        }

        var hr = Mf.MFCreateDXGIDeviceManager(out var token, out var mgr);
        if (hr != Mf.S_OK || mgr == 0)
            throw new NotSupportedException(
                $"a Direct3D device manager could not be created: {Mf.Explain(hr)}");

        hr = Mf.ResetDevice(mgr, d3dDevice, token);
        if (hr != Mf.S_OK)
        {
            Mf.Release(mgr);
            throw new NotSupportedException(
                $"Media Foundation refused this Direct3D device: {Mf.Explain(hr)}");
        }
        Manager = mgr;
    }

    public void Dispose ()
    {
        var m = Manager; Manager = 0;
        Mf.ReleaseAndClear(ref m);
    }
}
