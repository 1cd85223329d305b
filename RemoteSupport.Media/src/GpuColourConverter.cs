namespace RemoteSupport.Media;

/// <summary>
/// BGRA to NV12, scaled down when the source is larger, on the encoder's Direct3D device: the Media Foundation
/// video processor, shown the same device manager, so the frame never leaves the GPU.
/// </summary>
internal sealed class GpuColourConverter : IDisposable
{
    readonly MfTransform _mft;
    readonly int _width, _height, _fps;

    /// <summary>Which video processor, and how its work went.</summary>
    public string Diagnostics => _mft.Diagnostics;

    GpuColourConverter(MfTransform mft, int width, int height, int fps)
    {
        _mft = mft;
        _width = width;
        _height = height;
        _fps = fps;
    }

    /// <summary>Converts at the same size.</summary>
    public static GpuColourConverter Create(MediaDevice device, int width, int height, int fps)
        => Create(device, width, height, width, height, fps);

    /// <summary>Converts <paramref name="sourceWidth"/>x<paramref name="sourceHeight"/> BGRA to <paramref name="width"/>x<paramref name="height"/> NV12.</summary>
    public static GpuColourConverter Create(MediaDevice device, int sourceWidth, int sourceHeight, int width, int height, int fps)
    {
        var found = Mf.Enumerate(Mf.MFT_CATEGORY_VIDEO_PROCESSOR,
            Mf.MFT_ENUM_FLAG_SYNCMFT | Mf.MFT_ENUM_FLAG_ASYNCMFT | Mf.MFT_ENUM_FLAG_HARDWARE |
            Mf.MFT_ENUM_FLAG_FIELDOFUSE | Mf.MFT_ENUM_FLAG_LOCALMFT | Mf.MFT_ENUM_FLAG_SORTANDFILTER,
            Mf.MFMediaType_Video, Mf.MFVideoFormat_ARGB32, Mf.MFMediaType_Video, Mf.MFVideoFormat_NV12);
        if (found.Count == 0)
            throw new NotSupportedException(Mf.LastEnumResult != Mf.S_OK
                ? $"the video processor enumeration failed: {Mf.Explain(Mf.LastEnumResult)}"
                : "this machine has no video processor to convert BGRA to NV12");

        var refused = new List<string>();
        try
        {
            foreach (var activate in found)
            {
                var mft = MfTransform.TryActivate(activate, out var why);
                if (mft is null) { refused.Add(why); continue; }
                var converter = new GpuColourConverter(mft, width, height, fps);
                try
                {
                    converter.Configure(device, sourceWidth, sourceHeight);
                    return converter;
                }
                catch (Exception ex)
                {
                    refused.Add($"{mft.Name}: {ex.Message}");
                    mft.Dispose();
                }
            }
        }
        finally
        {
            foreach (var p in found) Mf.Release(p);
        }
        throw new NotSupportedException("no video processor would convert this screen - " + string.Join("; ", refused));
    }

    void Configure(MediaDevice device, int sourceWidth, int sourceHeight)
    {
        var hr = _mft.SetD3DManager(device.Manager);
        if (hr != Mf.S_OK) throw new NotSupportedException($"it refused our Direct3D device ({Mf.Explain(hr)})");

        var inType = MfTransform.NewVideoType(Mf.MFVideoFormat_ARGB32);
        try
        {
            Mf.SetPair(inType, ref Mf.MF_MT_FRAME_SIZE, (uint)sourceWidth, (uint)sourceHeight);
            Mf.SetPair(inType, ref Mf.MF_MT_FRAME_RATE, (uint)_fps, 1);
            hr = Mf.SetInputType(_mft.Handle, 0, inType, 0);
            if (hr != Mf.S_OK) throw new NotSupportedException($"it would not take BGRA at {sourceWidth}x{sourceHeight} ({Mf.Explain(hr)})");
        }
        finally { Mf.Release(inType); }

        if (!SetOutput()) throw new NotSupportedException($"it would not give NV12 at {_width}x{_height}");
        _mft.BeginStreaming();
    }

    bool SetOutput()
    {
        var outType = MfTransform.NewVideoType(Mf.MFVideoFormat_NV12);
        try
        {
            Mf.SetPair(outType, ref Mf.MF_MT_FRAME_SIZE, (uint)_width, (uint)_height);
            Mf.SetPair(outType, ref Mf.MF_MT_FRAME_RATE, (uint)_fps, 1);
            return Mf.SetOutputType(_mft.Handle, 0, outType, 0) == Mf.S_OK;
        }
        finally { Mf.Release(outType); }
    }

    /// <summary>
    /// Converts one BGRA sample. Returns the new NV12 sample, or 0 when the processor produced nothing within
    /// <paramref name="timeoutMs"/>; the caller releases both.
    /// </summary>
    public nint Convert(nint bgraSample, int timeoutMs)
    {
        if (!_mft.TryInput(bgraSample, out _)) return 0;
        _mft.WaitForOutput(timeoutMs);
        for (int i = 0; i < 2; i++)
        {
            if (_mft.TryOutput(out var nv12, out var changed, out _)) return nv12;
            if (!changed || !SetOutput()) break;        // the output type changed: set ours again and ask once more
        }
        return 0;
    }

    public void Flush() => _mft.Flush();

    public void Dispose() => _mft.Dispose();
}
