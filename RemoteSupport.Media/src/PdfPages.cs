/*
 * Holds a PDF document as raw WinRT COM pointers. Runtime classes are activated, or their
 * factories fetched, by class name through HSTRINGs. Interfaces are obtained with QueryInterface,
 * and methods are reached by indexing each object's vtable with the slot constants. Every HRESULT
 * passes through Check, which turns a negative one into an exception, so callers get plain .NET
 * values or a throw.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace RemoteSupport.Media;

/// <summary>
/// Reads PDF pages through the Windows.Data.Pdf runtime classes, called over their raw WinRT vtables.
/// </summary>
public sealed partial class PdfPages : IDisposable
{
    /// <summary>Vtable slots of the WinRT interfaces used, counting the six slots of IUnknown and IInspectable.</summary>
    const int Statics_LoadFromStreamAsync = 8;
    /// <summary>
    /// A wrong slot number calls a different method with mismatched arguments, so each index must
    /// match the layout of the interface it is used on.
    /// </summary>
    const int Doc_GetPage = 6, Doc_get_PageCount = 7;
    const int Page_RenderWithOptions = 7, Page_get_Size = 10;
    const int Opt_put_DestinationWidth = 9, Opt_put_DestinationHeight = 11;
    const int Async_get_Status = 7, Async_get_ErrorCode = 8, Op_GetResults = 8;
    const int Closable_Close = 6;

    static readonly Guid IID_IPdfDocumentStatics   = new("433A0B5F-C007-4788-90F2-08143D922599");
    static readonly Guid IID_IPdfPageRenderOptions = new("3C98056F-B7CF-4C29-9A04-52D90267F425");
    static readonly Guid IID_IRandomAccessStream   = new("905A0FE1-BC53-11DF-8C49-001E4FC686DA");
    static readonly Guid IID_IAsyncInfo            = new("00000036-0000-0000-C000-000000000046");
    static readonly Guid IID_IClosable             = new("30D5A829-7FA4-4026-83BB-D75BAE4EA99E");
    static readonly Guid IID_IStream               = new("0000000C-0000-0000-C000-000000000046");

    [DllImport("combase.dll", CharSet = CharSet.Unicode)] static extern int WindowsCreateString(string s, uint len, out nint hstring);
    [DllImport("combase.dll")] static extern int WindowsDeleteString(nint hstring);
    [DllImport("combase.dll")] static extern int RoGetActivationFactory(nint classId, ref Guid iid, out nint factory);
    [DllImport("combase.dll")] static extern int RoActivateInstance(nint classId, out nint instance);
    [DllImport("shcore.dll", CharSet = CharSet.Unicode)] static extern int CreateRandomAccessStreamOnFile(string path, uint mode, in Guid riid, out nint stream);
    [DllImport("shcore.dll")] static extern int CreateStreamOverRandomAccessStream(nint randomAccessStream, in Guid riid, out nint stream);

    nint _doc, _file;
    static double _zoom = 1.0;

    public int Count { get; }

    /// <summary>
    /// The first pointer-sized field of a COM object points at its vtable, and this reads entry i
    /// of that table as a raw function pointer, to be called with the object itself as its first
    /// argument.
    /// </summary>
    static unsafe nint Slot(nint obj, int i) => ((nint*)*(nint*)obj)[i];

    static void Check(int hr, string what)
    {
        // Only negative HRESULTs fail; zero and positive success codes pass. The message shows the
        // code as eight hex digits, e.g. 0x80004005, and the inner exception is the framework's
        // mapping of the same code.
        if (hr < 0) throw new InvalidOperationException($"Windows could not {what} (0x{hr:X8}).", Marshal.GetExceptionForHR(hr));
    }

    static nint Query(nint obj, Guid iid)
    {
        // The interface pointer QueryInterface returns carries its own reference, which the caller
        // must release.
        Check(Marshal.QueryInterface(obj, in iid, out var p), "use the PDF reader");
        return p;
    }

    static nint Factory(string runtimeClass, Guid iid)
    {
        // The HSTRING is built from the name's UTF-16 length and deleted in finally, whether the
        // factory lookup succeeds or throws.
        Check(WindowsCreateString(runtimeClass, (uint)runtimeClass.Length, out var s), "name the PDF reader");
        try
        {
            Check(RoGetActivationFactory(s, ref iid, out var f), "start the PDF reader");
            return f;
        }
        finally { WindowsDeleteString(s); }
    }

    static nint Activate(string runtimeClass)
    {
        Check(WindowsCreateString(runtimeClass, (uint)runtimeClass.Length, out var s), $"name {runtimeClass}");
        try
        {
            // Unlike Factory this takes no IID, because RoActivateInstance runs the class's
            // default constructor and hands back its IInspectable.
            Check(RoActivateInstance(s, out var i), $"create {runtimeClass}");
            return i;
        }
        finally { WindowsDeleteString(s); }
    }

    /// <summary>The size of a page.</summary>
    public SizeF PageInches(int index)
    {
        var page = Page(index);
        // The page reference is released even when reading its size throws.
        try { return Size(page); } finally { Marshal.Release(page); }
    }
}
