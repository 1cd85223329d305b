/*
 * net48 compatibility for the media library: the .NET 5+ members its files call that neither
 * .NET Framework 4.8 nor the Polyfill package has.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RemoteSupport.Media
{
    internal static class Compat
    {
        extension(nint)
        {
            public static nint Zero => 0;
        }

        extension(Environment)
        {
            /// Milliseconds on a monotonic clock that does not wrap (GetTickCount64 counts from boot; only differences matter here).
            public static long TickCount64 => (long)(Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000.0));
        }

        extension(Marshal)
        {
            public static int QueryInterface(nint pUnk, in Guid iid, out nint ppv)
            {
                var copy = iid;
                return Marshal.QueryInterface(pUnk, ref copy, out ppv);
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// The member the compiler calls for a range of an array (<c>array[a..b]</c>), which .NET Framework's own
    /// RuntimeHelpers lacks. The compiler takes this assembly's type first, so the one other member it calls
    /// (for <c>fixed</c> on a string) is handed on to the framework's.
    internal static class RuntimeHelpers
    {
        public static int OffsetToStringData { get; } = (int)typeof(object).Assembly
            .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetProperty("OffsetToStringData")!.GetValue(null)!;

        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var part = new T[length];
            Array.Copy(array, offset, part, 0, length);
            return part;
        }
    }
}
