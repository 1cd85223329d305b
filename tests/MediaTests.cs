using System.Drawing.Imaging;
using RemoteSupport.Media;
using Xunit;

namespace RemoteSupport.Tests;

/// The media library's jobs that run off Windows: NV12 to BGRA, and which way DocumentPrinter sends a file.
public class MediaTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "media-tests-" + Guid.NewGuid().ToString("N"));

    public MediaTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// Converts one NV12 frame; the destination rows are 4 bytes wider than the picture, filled with 7s.
    private static unsafe byte[] ToBgra(byte[] y, int yStride, byte[] uv, int uvStride, int width, int height, bool bt709)
    {
        var dstStride = width * 4 + 4;
        var dst = Enumerable.Repeat((byte)7, dstStride * height).ToArray();
        fixed (byte* py = y) fixed (byte* puv = uv) fixed (byte* pd = dst)
            Nv12.ToBgra(py, yStride, puv, uvStride, pd, dstStride, width, height, bt709);
        return dst;
    }

    /// The limited-range conversion in floating point, from the standards' coefficients.
    private static (int R, int G, int B) Reference(int y, int u, int v, bool bt709)
    {
        double l = 1.164383 * (y - 16), cb = u - 128, cr = v - 128;
        double r = l + (bt709 ? 1.792741 : 1.596027) * cr;
        double g = l - (bt709 ? 0.213249 : 0.391762) * cb - (bt709 ? 0.532909 : 0.812968) * cr;
        double b = l + (bt709 ? 2.112402 : 2.017232) * cb;
        static int C(double x) => (int)Math.Round(Math.Min(255, Math.Max(0, x)));
        return (C(r), C(g), C(b));
    }

    private static void AssertPixel(byte[] bgra, int offset, (int R, int G, int B) want)
    {
        Assert.InRange(bgra[offset + 2], want.R - 1, want.R + 1);
        Assert.InRange(bgra[offset + 1], want.G - 1, want.G + 1);
        Assert.InRange(bgra[offset], want.B - 1, want.B + 1);
        Assert.Equal(255, bgra[offset + 3]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Nv12ConvertsKnownPixelsWithEitherMatrix(bool bt709)
    {
        // Pairs of pixels sharing chroma: black, white, grey, BT.601 red, green, blue.
        (byte Y, byte U, byte V)[] colours = { (16, 128, 128), (235, 128, 128), (126, 128, 128), (81, 90, 240), (145, 54, 34), (41, 240, 110) };
        int width = colours.Length * 2;
        var y = colours.SelectMany(c => new[] { c.Y, c.Y }).ToArray();
        var uv = colours.SelectMany(c => new[] { c.U, c.V }).ToArray();

        var bgra = ToBgra(y.Concat(y).ToArray(), width, uv, width, width, 2, bt709);

        for (int x = 0; x < width; x++)
            for (int row = 0; row < 2; row++)
                AssertPixel(bgra, row * (width * 4 + 4) + x * 4, Reference(colours[x / 2].Y, colours[x / 2].U, colours[x / 2].V, bt709));
        Assert.Equal(new byte[] { 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255, 255 }, bgra.Take(12).ToArray());
        // BT.601's red is red only under BT.601: BT.709 reads the same bytes with green in them.
        Assert.InRange(bgra[6 * 4 + 1], bt709 ? 23 : 0, bt709 ? 25 : 1);
    }

    [Fact]
    public void Nv12MatrixFollowsTheFrameSize()
    {
        Assert.False(Nv12.Is709(1024, 576));
        Assert.True(Nv12.Is709(1280, 600));
        Assert.True(Nv12.Is709(960, 720));
    }

    [Fact]
    public void Nv12OddSizesTakeTheirOwnChromaAndStayInTheirRows()
    {
        // 3x3: the third column has a chroma pair of its own (plane rows 4 bytes wide), the third row reads chroma row 2.
        var y = new byte[] { 81, 81, 41, 0, 81, 81, 41, 0, 145, 145, 145, 0 };
        var uv = new byte[] { 90, 240, 240, 110, 54, 34, 54, 34 };

        var bgra = ToBgra(y, 4, uv, 4, 3, 3, false);

        int stride = 3 * 4 + 4;
        AssertPixel(bgra, 0, Reference(81, 90, 240, false));
        AssertPixel(bgra, 2 * 4, Reference(41, 240, 110, false));
        AssertPixel(bgra, stride + 2 * 4, Reference(41, 240, 110, false));
        AssertPixel(bgra, 2 * stride + 2 * 4, Reference(145, 54, 34, false));
        for (int row = 0; row < 3; row++)
            Assert.Equal(new byte[] { 7, 7, 7, 7 }, bgra.Skip(row * stride + 12).Take(4).ToArray());

        // Chroma rows exactly as wide as the picture hold no Cr for the last column: it is taken as neutral.
        var packed = ToBgra(new byte[] { 16, 16, 41 }, 3, new byte[] { 128, 128, 240 }, 3, 3, 1, false);
        AssertPixel(packed, 2 * 4, Reference(41, 240, 128, false));
    }

    [Fact]
    public void DocumentPrinterChoosesTheWayByFileType()
    {
        const string printer = "No Such Printer 7";
        var text = Path.Combine(_dir, "notes.TXT");
        File.WriteAllText(text, "line one\nline two");
        var picture = Path.Combine(_dir, "screen.png");
        using (var bmp = new Bitmap(4, 3)) bmp.Save(picture, ImageFormat.Png);
        var notPicture = Path.Combine(_dir, "fake.jpg");
        File.WriteAllText(notPicture, "not a picture");
        var other = Path.Combine(_dir, "report.docx");
        File.WriteAllText(other, "PK");

        // Text and pictures are drawn by the library itself, so the printer is looked up (Windows says there is no
        // such printer; Mono's printing fails on a name CUPS does not know)...
        var lookup = DocumentPrinter.Print(text, printer, "job");
        Assert.False(lookup.Ok);
        Assert.Equal(lookup, DocumentPrinter.Print(picture, printer, "job"));
        // ...after a picture has been opened as one;
        var broken = DocumentPrinter.Print(notPicture, printer, "job");
        Assert.False(broken.Ok);
        Assert.NotEqual(lookup.Error, broken.Error);
        // any other kind goes to the program registered to print it, and here there is none.
        Assert.Equal(new DocumentPrinter.Result(false, printer, 0, "nothing on this computer prints .docx files — send it as a PDF"),
            DocumentPrinter.Print(other, printer, "job"));
    }

    [Fact]
    public void DocumentPrinterSaysWhyNothingPrinted()
    {
        Assert.Equal(new DocumentPrinter.Result(false, "Office", 0, "the file is not there"),
            DocumentPrinter.Print(Path.Combine(_dir, "gone.txt"), "Office", "job"));
        if (DocumentPrinter.DefaultPrinter().Length == 0)
            Assert.Equal(new DocumentPrinter.Result(false, "", 0, "this computer has no printer set up"),
                DocumentPrinter.Print(Path.Combine(_dir, "gone.txt"), " ", "job"));
    }
}
