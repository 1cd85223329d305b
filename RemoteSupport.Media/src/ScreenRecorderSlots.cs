using System.Runtime.InteropServices;

namespace RemoteSupport.Media;

/// <summary>The other half of <see cref="ScreenRecorder"/>: the IMFSinkWriter methods it calls, through their vtable slots.</summary>
public sealed partial class ScreenRecorder
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int AddStreamFn(nint self, nint type, out uint stream);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetInputMediaTypeFn(nint self, uint stream, nint type, nint encodingParameters);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int NoArgFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int WriteSampleFn(nint self, uint stream, nint sample);

    static unsafe T Slot<T>(nint writer, int index) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>((nint)V(writer)[index]);

    static int AddStream(nint writer, nint type, out uint stream) => Slot<AddStreamFn>(writer, 3)(writer, type, out stream);
    static int SetInputMediaType(nint writer, uint stream, nint type) => Slot<SetInputMediaTypeFn>(writer, 4)(writer, stream, type, 0);
    static int BeginWriting(nint writer) => Slot<NoArgFn>(writer, 5)(writer);
    static int WriteSample(nint writer, uint stream, nint sample) => Slot<WriteSampleFn>(writer, 6)(writer, stream, sample);
    static int FinalizeWriter(nint writer) => Slot<NoArgFn>(writer, 11)(writer);
}
