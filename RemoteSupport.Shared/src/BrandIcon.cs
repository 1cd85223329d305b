using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace RemoteSupport.Shared;

/// The program's icon in a company's colours: its logo, or the company's first letter when it has none.
public static class BrandIcon
{
    private static readonly int[] Sizes = [16, 24, 32, 48, 64, 256];

    /// Writes the icon as an .ico file with every size Windows asks for; false when it could not.
    public static bool WriteIcoFile(Branding brand, string icoPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(icoPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(icoPath, Ico(brand));
            return true;
        }
        catch { return false; }
    }

    public static Icon? Load(Branding brand)
    {
        try { return new Icon(new MemoryStream(Ico(brand))); }
        catch { return null; }
    }

    private static byte[] Ico(Branding brand)
    {
        using var logo = brand.HasLogo ? Image.FromFile(brand.LogoPath) : null;
        var images = Sizes.Select(s => Entry(Draw(logo, brand.CompanyName, s), s)).ToList();
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((short)0); w.Write((short)1); w.Write((short)images.Count);
        int offset = 6 + 16 * images.Count;
        for (int i = 0; i < images.Count; i++)
        {
            int s = Sizes[i];
            w.Write((byte)(s >= 256 ? 0 : s)); w.Write((byte)(s >= 256 ? 0 : s));
            w.Write((byte)0); w.Write((byte)0); w.Write((short)1); w.Write((short)32);
            w.Write(images[i].Length); w.Write(offset);
            offset += images[i].Length;
        }
        foreach (var img in images) w.Write(img);
        w.Flush();
        return ms.ToArray();
    }

    private static Bitmap Draw(Image? logo, string company, int size)
    {
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.Clear(Color.Transparent);
        if (logo is not null)
        {
            // The logo keeps its proportions, centred in the square.
            float k = Math.Min((float)size / logo.Width, (float)size / logo.Height);
            float w = logo.Width * k, h = logo.Height * k;
            g.DrawImage(logo, (size - w) / 2, (size - h) / 2, w, h);
            return bmp;
        }
        using (var path = new GraphicsPath())
        {
            int d = Math.Max(2, size / 3);
            path.AddArc(0, 0, d, d, 180, 90); path.AddArc(size - d - 1, 0, d, d, 270, 90);
            path.AddArc(size - d - 1, size - d - 1, d, d, 0, 90); path.AddArc(0, size - d - 1, d, d, 90, 90);
            path.CloseFigure();
            using var fill = new SolidBrush(Color.FromArgb(112, 72, 232));
            g.FillPath(fill, path);
        }
        var letter = (company ?? "").Trim().FirstOrDefault(char.IsLetterOrDigit);
        using var font = new Font(FontFamily.GenericSansSerif, size * 0.55f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(Color.White);
        using var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.DrawString(char.ToUpperInvariant(letter == default ? 'R' : letter).ToString(), font, ink, new RectangleF(0, 0, size, size), centred);
        return bmp;
    }

    /// One icon image: PNG for the 256 size, a 32-bit DIB with its mask for the others.
    private static byte[] Entry(Bitmap bmp, int size)
    {
        using (bmp)
        using (var ms = new MemoryStream())
        {
            if (size >= 256) { bmp.Save(ms, ImageFormat.Png); return ms.ToArray(); }
            var w = new BinaryWriter(ms);
            w.Write(40); w.Write(size); w.Write(size * 2); w.Write((short)1); w.Write((short)32);
            w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            for (int y = size - 1; y >= 0; y--)
                for (int x = 0; x < size; x++) w.Write(bmp.GetPixel(x, y).ToArgb());
            int maskRow = (size + 31) / 32 * 4;
            w.Write(new byte[maskRow * size]);   // alpha decides; the mask lets every pixel through
            w.Flush();
            return ms.ToArray();
        }
    }
}
