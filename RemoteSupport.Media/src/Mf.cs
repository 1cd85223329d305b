namespace RemoteSupport.Media;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke into Media Foundation - mfplat.dll for the startup functions, and the COM interfaces driven by vtable slot.
/// 
/// Every interface is driven by calling through the object's vtable in unmanaged memory, with
/// the delegate type declared as the signature of that slot.
/// 
/// Which bitness of the codec catalogue you see matters: 32-bit software codecs register in the WOW64
/// subdirectory of HKLM, and MFTEnumEx under a 64-bit process does NOT merge that hive. Keep both catalogues in mind
/// when reading the logs - "no hardware decoder" from a 64-bit process does not mean the machine has none.
/// </summary>
internal static partial class Mf
{
    // ----- HRESULTs this file reads -----
    public const int S_OK = 0;
    public const int S_FALSE = 1;
    public const int E_FAIL = unchecked((int)0x80004005);
    public const int E_INVALIDARG = unchecked((int)0x80070057);
    public const int E_NOTIMPL = unchecked((int)0x80004001);
    public const int E_ACCESSDENIED = unchecked((int)0x80070005);
    public const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    public const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    public const int MF_E_TRANSFORM_TYPE_NOT_SET = unchecked((int)0xC00D6D60);
    public const int MF_E_INVALIDMEDIATYPE = unchecked((int)0xC00D36B4);
    public const int MF_E_NO_MORE_TYPES = unchecked((int)0xC00D36B9);
    public const int MF_E_ATTRIBUTENOTFOUND = unchecked((int)0xC00D36E6);
    public const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);
    public const int MF_E_NO_EVENTS_AVAILABLE = unchecked((int)0xC00D3E80);
    public const int MF_E_UNSUPPORTED_D3D_TYPE = unchecked((int)0xC00D6D76);

    // ----- MF constants -----
    /// <summary>MF_VERSION is ({MF_SDK_VERSION} &lt;&lt; 16) | {MF_API_VERSION}; the SDK 2.0 / API 0x0070 pairing.</summary>
    public const uint MF_VERSION = (0x0002 << 16) | 0x0070;
    public const uint MFSTARTUP_FULL = 0;
    public const uint MFSTARTUP_LITE = 0x1;
    public const int MFVideoInterlace_Progressive = 2;
    public const int eAVEncH264VProfile_Base = 66;
    public const int eAVEncH264VProfile_Main = 77;
    public const int eAVEncH264VProfile_High = 100;

    /// <summary>MFT_ENUM_FLAG.</summary>
    public const uint MFT_ENUM_FLAG_SYNCMFT = 0x00000001;
    /// <summary>MFT_ENUM_FLAG.</summary>
    public const uint MFT_ENUM_FLAG_ASYNCMFT = 0x00000002;
    /// <summary>MFT_ENUM_FLAG.</summary>
    public const uint MFT_ENUM_FLAG_HARDWARE = 0x00000004;
    /// <summary>MFT_ENUM_FLAG.</summary>
    public const uint MFT_ENUM_FLAG_FIELDOFUSE = 0x00000008;
    /// <summary>MFT_ENUM_FLAG.</summary>
    public const uint MFT_ENUM_FLAG_LOCALMFT = 0x00000010;
    /// <summary>MFT_ENUM_FLAG.</summary>
    public const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x00000040;

    /// <summary>MFT_MESSAGE_TYPE.</summary>
    public const int MFT_MESSAGE_COMMAND_FLUSH = 0;
    /// <summary>MFT_MESSAGE_TYPE.</summary>
    public const int MFT_MESSAGE_COMMAND_DRAIN = 1;
    /// <summary>MFT_MESSAGE_TYPE.</summary>
    public const int MFT_MESSAGE_SET_D3D_MANAGER = 2;
    /// <summary>MFT_MESSAGE_TYPE.</summary>
    public const int MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    /// <summary>MFT_MESSAGE_TYPE.</summary>
    public const int MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001;
    /// <summary>MFT_MESSAGE_TYPE.</summary>
    public const int MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002;
    /// <summary>MFT_MESSAGE_TYPE.</summary>
    public const int MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;

    /// <summary>MFT_OUTPUT_STREAM_INFO.dwFlags.</summary>
    public const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x00000100;
    /// <summary>MFT_OUTPUT_STREAM_INFO.dwFlags.</summary>
    public const uint MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x00000200;
    /// <summary>MFT_OUTPUT_DATA_BUFFER.dwStatus.</summary>
    public const uint MFT_OUTPUT_DATA_BUFFER_FORMAT_CHANGE = 0x00000100;

    /// <summary>MF_EVENT_FLAG.</summary>
    public const uint MF_EVENT_FLAG_NO_WAIT = 0x00000001;
    /// <summary>MF_EVENT_TYPE for an asynchronous transform.</summary>
    public const uint METransformNeedInput = 601;
    /// <summary>MF_EVENT_TYPE.</summary>
    public const uint METransformHaveOutput = 602;
    /// <summary>MF_EVENT_TYPE.</summary>
    public const uint METransformDrainComplete = 603;

    /// <summary>eAVEncCommonRateControlMode.</summary>
    public const uint eAVEncCommonRateControlMode_CBR = 0;
    /// <summary>eAVEncCommonRateControlMode.</summary>
    public const uint eAVEncCommonRateControlMode_PeakConstrainedVBR = 1;
    /// <summary>eAVEncCommonRateControlMode.</summary>
    public const uint eAVEncCommonRateControlMode_UnconstrainedVBR = 2;
    /// <summary>eAVEncCommonRateControlMode.</summary>
    public const uint eAVEncCommonRateControlMode_Quality = 3;
    /// <summary>eAVEncCommonRateControlMode.</summary>
    public const uint eAVEncCommonRateControlMode_LowDelayVBR = 4;

    // ----- VARIANT types -----
    const ushort VT_UI4 = 19;
    const ushort VT_BOOL = 11;

    // ----- categories -----
    public static Guid MFT_CATEGORY_VIDEO_ENCODER = new Guid("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static Guid MFT_CATEGORY_VIDEO_DECODER = new Guid("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    public static Guid MFT_CATEGORY_VIDEO_PROCESSOR = new Guid("302ea3fc-aa5f-47f9-9f7a-c2188bb16302");

    // ----- subtypes -----
    public static Guid MFMediaType_Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
    public static Guid MFVideoFormat_H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
    public static Guid MFVideoFormat_NV12 = new Guid("3231564e-0000-0010-8000-00aa00389b71");
    public static Guid MFVideoFormat_ARGB32 = new Guid("00000015-0000-0010-8000-00aa00389b71");

    // ----- media type and attribute keys -----
    public static Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
    public static Guid MF_MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static Guid MF_MT_INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static Guid MF_MT_AVG_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static Guid MF_MT_MPEG2_PROFILE = new Guid("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static Guid MF_MT_ALL_SAMPLES_INDEPENDENT = new Guid("c9173739-5e56-461c-b713-46fb995cb95f");
    public static Guid MF_MT_MPEG_SEQUENCE_HEADER = new Guid("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    public static Guid MF_MT_DEFAULT_STRIDE = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    // ----- transform attributes -----
    public static Guid MF_LOW_LATENCY = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static Guid MF_TRANSFORM_ASYNC = new Guid("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static Guid MF_TRANSFORM_ASYNC_UNLOCK = new Guid("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static Guid MF_SA_D3D11_AWARE = new Guid("206b4fc8-fcf9-4c51-afe3-9764369e33a0");
    /// <summary>The transform's name, on the IMFActivate an enumeration hands back.</summary>
    public static Guid MFT_FRIENDLY_NAME_Attribute = new Guid("314ffbae-5b41-4c95-9c19-4e7d586face3");
    /// <summary>Marks a frame that can be decoded on its own.</summary>
    public static Guid MFSampleExtension_CleanPoint = new Guid("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");

    // ----- interfaces -----
    public static Guid IID_IMFTransform = new Guid("bf94c121-5b05-4e6f-8000-ba598961414d");
    public static Guid IID_IMFMediaEventGenerator = new Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d");
    public static Guid IID_ICodecAPI = new Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    public static Guid IID_ID3D11Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    public static Guid IID_ID3D10Multithread = new Guid("9b7e4e00-342c-4106-a19f-4f2704f689f0");
    public static Guid IID_IMF2DBuffer = new Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb");

    // ----- codec API properties we set -----
    public static Guid CODECAPI_AVEncCommonRateControlMode = new Guid("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static Guid CODECAPI_AVEncCommonMeanBitRate = new Guid("f7222374-2144-4815-b550-a37f8e12ee52");
    public static Guid CODECAPI_AVEncCommonMaxBitRate = new Guid("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
    public static Guid CODECAPI_AVEncMPVGOPSize = new Guid("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static Guid CODECAPI_AVEncVideoForceKeyFrame = new Guid("398c1b98-8353-475a-9ef2-8f265d260345");
    public static Guid CODECAPI_AVLowLatencyMode = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static Guid CODECAPI_AVEncCommonQualityVsSpeed = new Guid("98332df8-03cd-476b-89fa-3f9e442dec9f");

    [DllImport("mfplat.dll")]
    public static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll")]
    public static extern int MFShutdown();
    [DllImport("mfplat.dll")]
    public static extern int MFCreateMediaType(out nint mediaType);
    [DllImport("mfplat.dll")]
    public static extern int MFCreateSample(out nint sample);
    [DllImport("mfplat.dll")]
    public static extern int MFCreateMemoryBuffer(uint maxLength, out nint buffer);
    /// <summary>Creates the DXGI device manager a transform is shown so that it can take Direct3D 11 surfaces.</summary>
    [DllImport("mfplat.dll")]
    public static extern int MFCreateDXGIDeviceManager(out uint resetToken, out nint manager);
    /// <summary>Wraps a Direct3D 11 texture as a Media Foundation buffer - how a captured frame reaches a transform without leaving the GPU.</summary>
    [DllImport("mfplat.dll")]
    public static extern int MFCreateDXGISurfaceBuffer(
        ref Guid riid, nint surface, uint subresourceIndex, [MarshalAs(UnmanagedType.Bool)] bool bottomUpWhenLinear, out nint buffer);
    [DllImport("mfplat.dll")]
    public static extern unsafe int MFTEnumEx(Guid category, uint flags, MFT_REGISTER_TYPE_INFO* input, MFT_REGISTER_TYPE_INFO* output, out nint* activates, out uint count);

    [StructLayout(LayoutKind.Sequential)]
    public struct MFT_OUTPUT_STREAM_INFO
    {
        public uint Flags;
        public uint Size;
        public uint Alignment;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MFT_OUTPUT_DATA_BUFFER
    {
        public uint StreamID;
        public nint Sample;     // sequential layout aligns the pointers for 32- and 64-bit alike
        public uint Status;
        public nint Events;
    }

    /// <summary>MFT_REGISTER_TYPE_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MFT_REGISTER_TYPE_INFO
    {
        public Guid MajorType;
        public Guid Subtype;
    }

    [DllImport("ole32.dll")]
    public static extern void CoTaskMemFree(nint p);

    // ----------------------------------------------------------------------
    // HRESULTs in words, for the logs.
    // ----------------------------------------------------------------------
    public static string Explain(int hr) => hr switch
    {
        S_OK => "ok",
        MF_E_TRANSFORM_NEED_MORE_INPUT => "the transform wants more input before it will produce anything",
        MF_E_TRANSFORM_STREAM_CHANGE => "the transform's output format changed and must be set again",
        MF_E_TRANSFORM_TYPE_NOT_SET => "the transform's media types have not been set",
        MF_E_INVALIDMEDIATYPE => "that media type was refused",
        MF_E_NO_MORE_TYPES => "no more media types",
        MF_E_ATTRIBUTENOTFOUND => "attribute not found",
        MF_E_NOTACCEPTING => "the transform is not accepting input right now",
        MF_E_NO_EVENTS_AVAILABLE => "no event queued",
        MF_E_UNSUPPORTED_D3D_TYPE => "this Direct3D device or surface format is not supported by the transform",
        E_ACCESSDENIED => "access denied",
        E_INVALIDARG => "invalid argument",
        E_NOTIMPL => "not implemented",
        E_FAIL => "unspecified failure",
        _ => $"HRESULT 0x{hr:X8}",
    };

    // ----------------------------------------------------------------------
    // COM vtable access
    //
    // object = [vtable pointer]; vtable = [slot0, slot1, ...]. All IUnknown-derived interfaces put QueryInterface/AddRef/Release in slots 0-2.
    // ----------------------------------------------------------------------
    unsafe static void** V(nint obj) => *(void***)obj;

    public static void ReleaseAndClear(ref nint obj)
    {
        if (obj != nint.Zero) { Release(obj); obj = nint.Zero; }
    }

    // ----------------------------------------------------------------------
    // IMFAttributes
    // ----------------------------------------------------------------------
    public static int SetPair(nint attrs, ref Guid key, uint high, uint low)
    {
        return SetUINT64(attrs, ref key, ((ulong)high << 32) | low);
    }

    public static (uint High, uint Low) GetPair(nint attrs, ref Guid key)
    {
        if (GetUINT64(attrs, ref key, out var v) != S_OK) return (0, 0);
        return ((uint)(v >> 32), (uint)(v & 0xFFFFFFFF));
    }

    // ----------------------------------------------------------------------
    // IMFActivate - enumeration hands back IMFActivate objects; ActivateObject creates the real IMFTransform from one
    // ----------------------------------------------------------------------
    /// <summary>The codec's name, for the log.</summary>
    public static string FriendlyName(nint activate)
    {
        if (GetAllocatedString(activate, ref MFT_FRIENDLY_NAME_Attribute, out var s, out _) != S_OK || s == nint.Zero) return "unnamed";
        try { return Marshal.PtrToStringUni(s) ?? "unnamed"; }
        finally { CoTaskMemFree(s); }
    }

    static readonly object StartLock = new();
    static int _started;

    /// <summary>Starts Media Foundation once per process. A failure is remembered, and every later call throws again.</summary>
    public static void Startup()
    {
        lock (StartLock)
        {
            if (_started > 0) { return; }
            if (_started < 0) { throw new NotSupportedException("Media Foundation could not be started on this machine"); }
            int hr = MFStartup(MF_VERSION, MFSTARTUP_FULL);
            _started = hr == S_OK ? 1 : -1;
            if (hr != S_OK) { throw new NotSupportedException("Media Foundation could not be started: " + Explain(hr)); }
        }
    }

    /// <summary>MFTEnumEx with an input and output type filter; the caller owns the activates, and the HRESULT is kept in <see cref="LastEnumResult"/>.</summary>
    public unsafe static List<nint> Enumerate(Guid category, uint flags, Guid inMajor, Guid inSub, Guid outMajor, Guid outSub)
    {
        var input = new MFT_REGISTER_TYPE_INFO { MajorType = inMajor, Subtype = inSub };
        var output = new MFT_REGISTER_TYPE_INFO { MajorType = outMajor, Subtype = outSub };
        var list = new List<nint>();
        nint* arr;
        uint count;
        LastEnumResult = MFTEnumEx(category, flags, &input, &output, out arr, out count);
        if (LastEnumResult != S_OK || arr == null) return list;
        try { for (uint i = 0; i < count; i++) list.Add(arr[i]); }
        finally { CoTaskMemFree((nint)arr); }
        return list;
    }

    /// <summary>The HRESULT of the most recent <see cref="Enumerate"/> call.</summary>
    public static int LastEnumResult
    {
        get; private set;
    }

    /// <summary>What the machine has, by friendly name, for a log.</summary>
    public unsafe static List<string> Describe(Guid category, uint flags)
    {
        var list = new List<string>();
        int hr = MFTEnumEx(category, flags, null, null, out var arr, out var count);
        if (hr != S_OK) { list.Add("(the enumeration failed: " + Explain(hr) + ")"); return list; }
        if (arr == null || count == 0) return list; // a normal answer - the machine simply has no codec of that kind
        try
        {
            for (uint i = 0; i < count; i++)
            {
                list.Add(FriendlyName(arr[i])); Release(arr[i]);
            }
        }
        finally { CoTaskMemFree((nint)arr); }
        return list;
    }
}
