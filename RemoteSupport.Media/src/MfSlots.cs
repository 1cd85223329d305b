namespace RemoteSupport.Media;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// The other half of <see cref="Mf"/>: the COM methods, each called through its vtable slot with a delegate type
/// declared as that slot's signature. Slot numbers count IUnknown's three first, then the interfaces in the order of
/// the Windows SDK headers (IMFAttributes fills 3-32, so IMFActivate, IMFSample and IMFMediaEvent start at 33).
/// </summary>
internal static partial class Mf
{
    unsafe static T Slot<T>(nint obj, int index) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>((nint)V(obj)[index]);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int QueryInterfaceFn(nint self, ref Guid iid, out nint obj);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint ReleaseFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int NoArgFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OutPtrFn(nint self, out nint obj);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int PtrFn(nint self, nint obj);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int UIntFn(nint self, uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int PtrUIntFn(nint self, nint obj, uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int LongFn(nint self, long value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OutUIntFn(nint self, out uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int UIntOutPtrFn(nint self, uint index, out nint obj);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int UIntUIntOutPtrFn(nint self, uint stream, uint index, out nint obj);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int UIntPtrUIntFn(nint self, uint stream, nint obj, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int KeyOutUIntFn(nint self, ref Guid key, out uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int KeyUIntFn(nint self, ref Guid key, uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int KeyOutULongFn(nint self, ref Guid key, out ulong value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int KeyULongFn(nint self, ref Guid key, ulong value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int KeyOutGuidFn(nint self, ref Guid key, out Guid value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int KeyGuidFn(nint self, ref Guid key, ref Guid value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int KeyOutPtrFn(nint self, ref Guid key, out nint obj);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int KeyOutStringFn(nint self, ref Guid key, out nint str, out uint length);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] unsafe delegate int KeyBlobFn(nint self, ref Guid key, byte* buffer, uint size, out uint got);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int MessageFn(nint self, int message, nint param);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int StreamInfoFn(nint self, uint stream, out MFT_OUTPUT_STREAM_INFO info);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] unsafe delegate int ProcessOutputFn(nint self, uint flags, uint count, MFT_OUTPUT_DATA_BUFFER* buffers, out uint status);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int LockFn(nint self, out nint data, out uint max, out uint current);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Lock2DFn(nint self, out nint scan0, out int pitch);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetValueFn(nint self, ref Guid api, ref Variant value);

    /// <summary>A VARIANT holding a VT_UI4 or VT_BOOL, as ICodecAPI::SetValue reads it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Variant
    {
        public ushort Type;
        ushort _r1, _r2, _r3;
        public long Value;
        nint _record;
    }

    // ----- IUnknown -----
    public static int QueryInterface(nint obj, ref Guid iid, out nint result) => Slot<QueryInterfaceFn>(obj, 0)(obj, ref iid, out result);
    public static uint Release(nint obj) => Slot<ReleaseFn>(obj, 2)(obj);

    // ----- IMFAttributes -----
    public static int GetUINT32(nint attrs, ref Guid key, out uint value) => Slot<KeyOutUIntFn>(attrs, 7)(attrs, ref key, out value);
    public static int GetUINT32(nint attrs, Guid key, out uint value) => GetUINT32(attrs, ref key, out value);
    public static int GetUINT64(nint attrs, ref Guid key, out ulong value) => Slot<KeyOutULongFn>(attrs, 8)(attrs, ref key, out value);
    public static int GetGUID(nint attrs, ref Guid key, out Guid value) => Slot<KeyOutGuidFn>(attrs, 10)(attrs, ref key, out value);
    public static int GetAllocatedString(nint attrs, ref Guid key, out nint str, out uint length) => Slot<KeyOutStringFn>(attrs, 13)(attrs, ref key, out str, out length);
    public static int GetBlobSize(nint attrs, ref Guid key, out uint size) => Slot<KeyOutUIntFn>(attrs, 14)(attrs, ref key, out size);
    public static unsafe int GetBlob(nint attrs, ref Guid key, byte* buffer, uint size, out uint got) => Slot<KeyBlobFn>(attrs, 15)(attrs, ref key, buffer, size, out got);
    public static int SetUINT32(nint attrs, ref Guid key, uint value) => Slot<KeyUIntFn>(attrs, 21)(attrs, ref key, value);
    public static int SetUINT32(nint attrs, Guid key, uint value) => SetUINT32(attrs, ref key, value);
    public static int SetUINT64(nint attrs, ref Guid key, ulong value) => Slot<KeyULongFn>(attrs, 22)(attrs, ref key, value);
    public static int SetGUID(nint attrs, ref Guid key, ref Guid value) => Slot<KeyGuidFn>(attrs, 24)(attrs, ref key, ref value);
    public static int SetGUID(nint attrs, Guid key, Guid value) => SetGUID(attrs, ref key, ref value);

    // ----- IMFActivate -----
    public static int ActivateObject(nint activate, ref Guid iid, out nint obj) => Slot<KeyOutPtrFn>(activate, 33)(activate, ref iid, out obj);

    // ----- IMFTransform -----
    public static int GetOutputStreamInfo(nint mft, uint stream, out MFT_OUTPUT_STREAM_INFO info) => Slot<StreamInfoFn>(mft, 7)(mft, stream, out info);
    public static int GetAttributes(nint mft, out nint attrs) => Slot<OutPtrFn>(mft, 8)(mft, out attrs);
    public static int GetOutputAvailableType(nint mft, uint stream, uint index, out nint type) => Slot<UIntUIntOutPtrFn>(mft, 14)(mft, stream, index, out type);
    public static int SetInputType(nint mft, uint stream, nint type, uint flags) => Slot<UIntPtrUIntFn>(mft, 15)(mft, stream, type, flags);
    public static int SetOutputType(nint mft, uint stream, nint type, uint flags) => Slot<UIntPtrUIntFn>(mft, 16)(mft, stream, type, flags);
    public static int GetOutputCurrentType(nint mft, uint stream, out nint type) => Slot<UIntOutPtrFn>(mft, 18)(mft, stream, out type);
    public static int ProcessMessage(nint mft, int message, nint param) => Slot<MessageFn>(mft, 23)(mft, message, param);
    public static int ProcessInput(nint mft, uint stream, nint sample, uint flags) => Slot<UIntPtrUIntFn>(mft, 24)(mft, stream, sample, flags);
    public static unsafe int ProcessOutput(nint mft, uint flags, uint count, MFT_OUTPUT_DATA_BUFFER* buffers, out uint status) => Slot<ProcessOutputFn>(mft, 25)(mft, flags, count, buffers, out status);

    // ----- IMFMediaEventGenerator, IMFMediaEvent -----
    public static int GetEvent(nint generator, uint flags, out nint evt) => Slot<UIntOutPtrFn>(generator, 3)(generator, flags, out evt);
    public static int GetEventType(nint evt, out uint type) => Slot<OutUIntFn>(evt, 33)(evt, out type);

    // ----- IMFSample -----
    public static int SetSampleTime(nint sample, long hns) => Slot<LongFn>(sample, 36)(sample, hns);
    public static int SetSampleDuration(nint sample, long hns) => Slot<LongFn>(sample, 38)(sample, hns);
    public static int GetBufferByIndex(nint sample, uint index, out nint buffer) => Slot<UIntOutPtrFn>(sample, 40)(sample, index, out buffer);
    public static int ConvertToContiguousBuffer(nint sample, out nint buffer) => Slot<OutPtrFn>(sample, 41)(sample, out buffer);
    public static int AddBuffer(nint sample, nint buffer) => Slot<PtrFn>(sample, 42)(sample, buffer);

    // ----- IMFMediaBuffer, IMF2DBuffer -----
    public static int Lock(nint buffer, out nint data, out uint max, out uint current) => Slot<LockFn>(buffer, 3)(buffer, out data, out max, out current);
    public static int Unlock(nint buffer) => Slot<NoArgFn>(buffer, 4)(buffer);
    public static int SetCurrentLength(nint buffer, uint length) => Slot<UIntFn>(buffer, 6)(buffer, length);
    public static int Lock2D(nint buffer2d, out nint scan0, out int pitch) => Slot<Lock2DFn>(buffer2d, 3)(buffer2d, out scan0, out pitch);
    public static int Unlock2D(nint buffer2d) => Slot<NoArgFn>(buffer2d, 4)(buffer2d);
    public static int GetContiguousLength(nint buffer2d, out uint length) => Slot<OutUIntFn>(buffer2d, 7)(buffer2d, out length);

    // ----- ICodecAPI::SetValue -----
    public static int CodecSetUInt32(nint api, ref Guid property, uint value)
    {
        var v = new Variant { Type = VT_UI4, Value = value };
        return Slot<SetValueFn>(api, 9)(api, ref property, ref v);
    }

    public static int CodecSetBool(nint api, ref Guid property, bool value)
    {
        var v = new Variant { Type = VT_BOOL, Value = value ? 0xFFFF : 0 };   // VARIANT_TRUE is -1 as a 16-bit value
        return Slot<SetValueFn>(api, 9)(api, ref property, ref v);
    }

    // ----- ID3D10Multithread, IMFDXGIDeviceManager -----
    public static bool SetMultithreadProtected(nint multithread, bool on) => Slot<UIntFn>(multithread, 5)(multithread, on ? 1u : 0u) != 0;
    public static int ResetDevice(nint manager, nint device, uint token) => Slot<PtrUIntFn>(manager, 7)(manager, device, token);
}
