using System.Runtime.InteropServices;

namespace RemoteSupport.Media;

/// The other half of <see cref="Mp4Reader"/>: the IMFSourceReader methods it calls, through their vtable slots.
public static partial class Mp4Reader
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetCurrentMediaTypeFn(nint self, uint stream, out nint type);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetCurrentMediaTypeFn(nint self, uint stream, nint reserved, nint type);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReadSampleFn(nint self, uint stream, uint control, out uint actualStream, out uint flags, out long time, out nint sample);

    private static unsafe T Slot<T>(nint reader, int index) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>((nint)V(reader)[index]);

    private static int GetCurrentMediaType(nint reader, uint stream, out nint type) => Slot<GetCurrentMediaTypeFn>(reader, 6)(reader, stream, out type);
    private static int SetCurrentMediaType(nint reader, uint stream, nint type) => Slot<SetCurrentMediaTypeFn>(reader, 7)(reader, stream, 0, type);
    // Synchronous: blocks until the next frame is decoded or the stream ends.
    private static int ReadSample(nint reader, uint stream, out uint flags, out long time, out nint sample)
        => Slot<ReadSampleFn>(reader, 9)(reader, stream, 0, out _, out flags, out time, out sample);
}
