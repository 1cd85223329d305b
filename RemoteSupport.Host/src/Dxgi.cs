using System.Runtime.InteropServices;

namespace RemoteSupport.Host;

/// <summary>
/// DXGI Desktop Duplication and the Direct3D 11 calls the capture makes: the two exported
/// functions, and the COM methods called through each object's vtable (slot numbers as in
/// dxgi.h, dxgi1_2.h and d3d11.h). Every method answers the HRESULT.
/// </summary>
public static unsafe class Dxgi
{
    public const int S_OK = 0;
    public const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);
    public const int DXGI_ERROR_ACCESS_LOST = unchecked((int)0x887A0026);
    public const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
    public const uint DXGI_FORMAT_B8G8R8A8_UNORM = 87;
    public const uint D3D11_USAGE_DEFAULT = 0, D3D11_USAGE_STAGING = 3;
    public const uint D3D11_BIND_SHADER_RESOURCE = 0x8, D3D11_BIND_RENDER_TARGET = 0x20;
    public const uint D3D11_CPU_ACCESS_READ = 0x20000;
    public const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20, D3D11_CREATE_DEVICE_VIDEO_SUPPORT = 0x800;
    public const uint D3D11_SDK_VERSION = 7;
    public const int D3D11_MAP_READ = 1;
    public const int D3D_DRIVER_TYPE_UNKNOWN = 0;

    public static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    public static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    public static readonly Guid IID_IDXGIOutput1 = new("00cddea8-939b-4b83-a340-a685226666cc");

    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3D11_TEXTURE2D_DESC
    {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3D11_SUBRESOURCE_DATA { public nint pSysMem; public uint SysMemPitch, SysMemSlicePitch; }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3D11_MAPPED_SUBRESOURCE { public nint pData; public uint RowPitch, DepthPitch; }

    [StructLayout(LayoutKind.Sequential)]
    public struct DXGI_OUTDUPL_FRAME_INFO
    {
        public long LastPresentTime, LastMouseUpdateTime;
        public uint AccumulatedFrames;
        public int RectsCoalesced, ProtectedContentMaskedOut;
        public int PointerX, PointerY, PointerVisible;
        public uint TotalMetadataBufferSize, PointerShapeBufferSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DXGI_OUTDUPL_MOVE_RECT { public int SourceX, SourceY; public RECT Destination; }

    [StructLayout(LayoutKind.Sequential)]
    public struct DXGI_OUTPUT_DESC
    {
        public fixed char DeviceName[32];
        public RECT DesktopCoordinates;
        int _attached;
        public int Rotation;
        public nint Monitor;
        public bool AttachedToDesktop => _attached != 0;
    }

    [DllImport("dxgi.dll")] public static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);

    [DllImport("d3d11.dll")]
    public static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels,
        uint levelCount, uint sdkVersion, out nint device, out int featureLevel, out nint context);

    static void** Vt(nint o) => *(void***)o;

    // IUnknown
    public static int QueryInterface(nint o, ref Guid iid, out nint result)
    {
        fixed (Guid* g = &iid) fixed (nint* r = &result)
            return ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vt(o)[0])(o, g, r);
    }

    public static void Release(nint o)
    {
        if (o != 0) ((delegate* unmanaged[Stdcall]<nint, uint>)Vt(o)[2])(o);
    }

    public static void ReleaseAndClear(ref nint o) { Release(o); o = 0; }

    // IDXGIFactory1::EnumAdapters1, IDXGIAdapter::EnumOutputs, IDXGIOutput::GetDesc, IDXGIOutput1::DuplicateOutput
    public static int EnumAdapters1(nint factory, uint index, out nint adapter)
    {
        fixed (nint* a = &adapter) return ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vt(factory)[12])(factory, index, a);
    }

    public static int EnumOutputs(nint adapter, uint index, out nint output)
    {
        fixed (nint* o = &output) return ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vt(adapter)[7])(adapter, index, o);
    }

    public static int GetOutputDesc(nint output, out DXGI_OUTPUT_DESC desc)
    {
        fixed (DXGI_OUTPUT_DESC* d = &desc) return ((delegate* unmanaged[Stdcall]<nint, DXGI_OUTPUT_DESC*, int>)Vt(output)[7])(output, d);
    }

    public static int DuplicateOutput(nint output1, nint device, out nint duplication)
    {
        fixed (nint* d = &duplication) return ((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Vt(output1)[22])(output1, device, d);
    }

    // ID3D11Device::CreateTexture2D
    public static int CreateTexture2D(nint device, ref D3D11_TEXTURE2D_DESC desc, nint initial, out nint texture)
    {
        fixed (D3D11_TEXTURE2D_DESC* d = &desc) fixed (nint* t = &texture)
            return ((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, nint, nint*, int>)Vt(device)[5])(device, d, initial, t);
    }

    // IDXGIOutputDuplication
    public static int AcquireNextFrame(nint duplication, uint timeoutMs, out DXGI_OUTDUPL_FRAME_INFO info, out nint resource)
    {
        fixed (DXGI_OUTDUPL_FRAME_INFO* i = &info) fixed (nint* r = &resource)
            return ((delegate* unmanaged[Stdcall]<nint, uint, DXGI_OUTDUPL_FRAME_INFO*, nint*, int>)Vt(duplication)[8])(duplication, timeoutMs, i, r);
    }

    public static int GetFrameDirtyRects(nint duplication, uint size, RECT* rects, out uint used)
    {
        fixed (uint* u = &used) return ((delegate* unmanaged[Stdcall]<nint, uint, RECT*, uint*, int>)Vt(duplication)[9])(duplication, size, rects, u);
    }

    public static int GetFrameMoveRects(nint duplication, uint size, DXGI_OUTDUPL_MOVE_RECT* rects, out uint used)
    {
        fixed (uint* u = &used) return ((delegate* unmanaged[Stdcall]<nint, uint, DXGI_OUTDUPL_MOVE_RECT*, uint*, int>)Vt(duplication)[10])(duplication, size, rects, u);
    }

    public static int ReleaseFrame(nint duplication) => ((delegate* unmanaged[Stdcall]<nint, int>)Vt(duplication)[14])(duplication);

    // ID3D11DeviceContext::Map, Unmap, CopyResource
    public static int Map(nint context, nint resource, uint subresource, int mapType, uint flags, out D3D11_MAPPED_SUBRESOURCE mapped)
    {
        fixed (D3D11_MAPPED_SUBRESOURCE* m = &mapped)
            return ((delegate* unmanaged[Stdcall]<nint, nint, uint, int, uint, D3D11_MAPPED_SUBRESOURCE*, int>)Vt(context)[14])(context, resource, subresource, mapType, flags, m);
    }

    public static void Unmap(nint context, nint resource, uint subresource) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)Vt(context)[15])(context, resource, subresource);

    public static void CopyResource(nint context, nint destination, nint source) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)Vt(context)[47])(context, destination, source);

    /// <summary>An HRESULT in words, for a person reading the log.</summary>
    public static string Explain(int hr) => hr switch
    {
        S_OK => "no error",
        DXGI_ERROR_WAIT_TIMEOUT => "no new frame yet (DXGI_ERROR_WAIT_TIMEOUT)",
        DXGI_ERROR_ACCESS_LOST => "the desktop changed and must be duplicated again (DXGI_ERROR_ACCESS_LOST)",
        DXGI_ERROR_NOT_FOUND => "not found (DXGI_ERROR_NOT_FOUND)",
        unchecked((int)0x887A0022) => "the desktop is not available now, e.g. a secure desktop (DXGI_ERROR_NOT_CURRENTLY_AVAILABLE)",
        unchecked((int)0x887A0004) => "not supported by this graphics driver or session (DXGI_ERROR_UNSUPPORTED)",
        unchecked((int)0x887A0005) => "the graphics device was removed (DXGI_ERROR_DEVICE_REMOVED)",
        unchecked((int)0x80070005) => "access denied (E_ACCESSDENIED)",
        unchecked((int)0x80070057) => "invalid argument (E_INVALIDARG)",
        unchecked((int)0x8007000E) => "out of memory (E_OUTOFMEMORY)",
        _ => $"HRESULT 0x{hr:X8}",
    };
}
