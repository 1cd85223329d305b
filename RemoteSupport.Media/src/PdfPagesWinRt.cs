using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace RemoteSupport.Media;

/// <summary>
/// The other half of <see cref="PdfPages"/>: opening the document, its pages, their size and their pictures, each
/// WinRT method called through its vtable slot.
/// </summary>
public sealed partial class PdfPages
{
    [StructLayout(LayoutKind.Sequential)] struct WinSize { public float Width, Height; }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int NoArgFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OutPtrFn(nint self, out nint result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OutUIntFn(nint self, out uint result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OutIntFn(nint self, out int result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int UIntFn(nint self, uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int UIntOutPtrFn(nint self, uint index, out nint result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int PtrOutPtrFn(nint self, nint arg, out nint result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int PtrPtrOutPtrFn(nint self, nint arg1, nint arg2, out nint result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OutSizeFn(nint self, out WinSize size);

    static T Call<T>(nint obj, int slot) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(Slot(obj, slot));

    /// <summary>Opens the PDF at <paramref name="path"/> for reading (Windows 10 and later).</summary>
    public PdfPages(string path)
    {
        Check(CreateRandomAccessStreamOnFile(Path.GetFullPath(path), 0 /* FileAccessMode.Read */, in IID_IRandomAccessStream, out _file), "open the file");
        nint statics = 0, op = 0;
        try
        {
            statics = Factory("Windows.Data.Pdf.PdfDocument", IID_IPdfDocumentStatics);
            Check(Call<PtrOutPtrFn>(statics, Statics_LoadFromStreamAsync)(statics, _file, out op), "read the PDF");
            Wait(op, "read the PDF");
            Check(Call<OutPtrFn>(op, Op_GetResults)(op, out _doc), "read the PDF");
            Check(Call<OutUIntFn>(_doc, Doc_get_PageCount)(_doc, out var count), "count the pages");
            Count = (int)count;
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            if (op != 0) Marshal.Release(op);
            if (statics != 0) Marshal.Release(statics);
        }
    }

    /// <summary>The page at <paramref name="index"/>; the caller releases it.</summary>
    nint Page(int index)
    {
        Check(Call<UIntOutPtrFn>(_doc, Doc_GetPage)(_doc, (uint)index, out var page), $"open page {index + 1}");
        return page;
    }

    /// <summary>A page's size in inches (the page gives it in 1/96 inch).</summary>
    static SizeF Size(nint page)
    {
        Check(Call<OutSizeFn>(page, Page_get_Size)(page, out var s), "measure a page");
        return new SizeF(s.Width / 96f, s.Height / 96f);
    }

    /// <summary>Draws page <paramref name="index"/> at <paramref name="dpi"/> dots to the inch.</summary>
    public Bitmap Render(int index, int dpi)
    {
        nint page = Page(index), options = 0, optionsInspectable = 0, stream = 0, streamInspectable = 0, action = 0, com = 0;
        try
        {
            var inches = Size(page);
            optionsInspectable = Activate("Windows.Data.Pdf.PdfPageRenderOptions");
            options = Query(optionsInspectable, IID_IPdfPageRenderOptions);
            Check(Call<UIntFn>(options, Opt_put_DestinationWidth)(options, (uint)Math.Max(1, Math.Round(inches.Width * dpi))), "size the page");
            Check(Call<UIntFn>(options, Opt_put_DestinationHeight)(options, (uint)Math.Max(1, Math.Round(inches.Height * dpi))), "size the page");
            streamInspectable = Activate("Windows.Storage.Streams.InMemoryRandomAccessStream");
            stream = Query(streamInspectable, IID_IRandomAccessStream);
            Check(Call<PtrPtrOutPtrFn>(page, Page_RenderWithOptions)(page, stream, options, out action), $"draw page {index + 1}");
            Wait(action, $"draw page {index + 1}");

            // The page arrives in the stream as an encoded picture (BMP unless told otherwise).
            Check(CreateStreamOverRandomAccessStream(stream, in IID_IStream, out com), "read the drawn page");
            var reader = (IStream)Marshal.GetObjectForIUnknown(com);
            try
            {
                reader.Seek(0, 0 /* STREAM_SEEK_SET */, IntPtr.Zero);
                using var bytes = new MemoryStream();
                var chunk = new byte[81920];
                var read = Marshal.AllocHGlobal(sizeof(int));
                try
                {
                    while (true)
                    {
                        reader.Read(chunk, chunk.Length, read);
                        var n = Marshal.ReadInt32(read);
                        if (n <= 0) break;
                        bytes.Write(chunk, 0, n);
                    }
                }
                finally { Marshal.FreeHGlobal(read); }
                bytes.Position = 0;
                using var picture = Image.FromStream(bytes);
                return new Bitmap(picture);
            }
            finally { Marshal.ReleaseComObject(reader); }
        }
        finally
        {
            foreach (var p in new[] { com, action, stream, streamInspectable, options, optionsInspectable, page })
                if (p != 0) Marshal.Release(p);
        }
    }

    /// <summary>Waits for a WinRT asynchronous operation or action to finish, and throws its error if it failed.</summary>
    static void Wait(nint async, string what)
    {
        var info = Query(async, IID_IAsyncInfo);
        try
        {
            int status;
            while (true)
            {
                Check(Call<OutIntFn>(info, Async_get_Status)(info, out status), what);
                if (status != 0) break;                     // 0 Started, 1 Completed, 2 Canceled, 3 Error
                Thread.Sleep(5);
            }
            if (status == 3)
            {
                Check(Call<OutIntFn>(info, Async_get_ErrorCode)(info, out var error), what);
                Check(error, what);
            }
            if (status == 2) throw new InvalidOperationException($"Windows could not {what}: it was cancelled.");
        }
        finally { Marshal.Release(info); }
    }

    /// <summary>Releases the document and closes the file.</summary>
    public void Dispose()
    {
        if (_doc != 0) { Marshal.Release(_doc); _doc = 0; }
        if (_file == 0) return;
        var closable = Query(_file, IID_IClosable);
        try { Call<NoArgFn>(closable, Closable_Close)(closable); }
        finally
        {
            Marshal.Release(closable);
            Marshal.Release(_file);
            _file = 0;
        }
    }
}
