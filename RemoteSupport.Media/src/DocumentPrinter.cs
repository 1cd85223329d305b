using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

namespace RemoteSupport.Media;

/// <summary>
/// Sends a file to this computer's own printer.
///
/// PDFs, pictures and plain text are drawn through GDI onto the printer's
/// surface. Any other kind of file is handed to the program registered to
/// print it, where there is one.
/// </summary>
public static class DocumentPrinter
{
  static readonly string[] Pictures = [ ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" ];
  static readonly string[] Texts    = [ ".txt", ".log", ".csv", ".ini", ".xml", ".json", ".md" ];

  /// <summary>The default printer, or empty when there is none or it is not
  /// valid.</summary>
  public static string DefaultPrinter()
  {
    try
    {
      var s = new PrinterSettings();
      return s.IsDefaultPrinter && s.IsValid ? s.PrinterName : "";
    }
    catch { return ""; }
  }

  public static List<string> Printers()
  {
    try { return PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }
    catch { return new(); }
  }

  /// <param name="printer">empty means the default</param>
  /// <param name="toFile">when set, the job is spooled to this file instead of
  /// being sent to a device.</param>
  public static Result Print(string path, string printer, string jobName, string? toFile = null)
  {
    var target = string.IsNullOrWhiteSpace(printer) ? DefaultPrinter() : printer;
    if (target.Length == 0)
      return new(Ok: false, Printer: "", Pages: 0, Error: "this computer has no printer set up");
    if (!File.Exists(path))
      return new(Ok: false, Printer: target, Pages: 0, Error: "the file is not there");

    var kind = Path.GetExtension(path).ToLowerInvariant();
    try
    {
      if (kind == ".pdf") return PrintPdf(path, target, jobName, toFile);
      if (Pictures.Contains(kind)) return PrintPicture(path, target, jobName, toFile);
      if (Texts.Contains(kind)) return PrintText(path, target, jobName, toFile);
      return PrintWithItsProgram(path, target);
    }
    catch (Exception ex) { return new(Ok: false, Printer: target, Pages: 0, Error: ex.Message); }
  }

  static PrintDocument Document(string printer, string jobName, string? toFile)
  {
    var doc = new PrintDocument
    {
      DocumentName = jobName,
      PrintController = new StandardPrintController(),
    };
    doc.PrinterSettings.PrinterName = printer;
    if (!doc.PrinterSettings.IsValid)
      throw new InvalidOperationException($"there is no printer called \"{printer}\" here");
    if (toFile is not null)
    {
      doc.PrinterSettings.PrintToFile = true;
      doc.PrinterSettings.PrintFileName = toFile;
    }
    return doc;
  }

  /// <summary>Draws an image onto the page, centred and scaled to fit without
  /// distorting it. With <paramref name="wholePage"/> it fills the whole
  /// sheet; otherwise it stays inside the margins and is never enlarged.</summary>
  static void DrawFitted(PrintPageEventArgs e, Image img, SizeF inches, bool wholePage)
  {
    var g = e.Graphics!;
    var bounds = wholePage
      ? new RectangleF(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY,
                       e.PageBounds.Width, e.PageBounds.Height)
      : e.MarginBounds;
    var natural = new SizeF(inches.Width * 100f, inches.Height * 100f); // 100 units to the inch
    var scale = Math.Min(bounds.Width / natural.Width, bounds.Height / natural.Height);
    if (!wholePage) scale = Math.Min(scale, 1f);
    var dest = new RectangleF(bounds.X + (bounds.Width - natural.Width * scale) / 2f,
                              bounds.Y + (bounds.Height - natural.Height * scale) / 2f,
                              natural.Width * scale, natural.Height * scale);
    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
    g.DrawImage(img, dest);
  }

  static Result PrintPdf(string path, string printer, string jobName, string? toFile)
  {
    using var pdf = new PdfPages(path);
    if (pdf.Count == 0)
      return new(Ok: false, Printer: printer, Pages: 0, Error: "the document has no pages");

    using var doc = Document(printer, jobName, toFile);
    var next = 0;
    doc.QueryPageSettings += (_, q) =>
    {
      // each page gets the orientation of its own shape
      var size = pdf.PageInches(next);
      q.PageSettings.Landscape = size.Width > size.Height;
    };
    doc.PrintPage += (_, ev) =>
    {
      using var bmp = pdf.Render(next, dpi: 200);
      DrawFitted(ev, bmp, pdf.PageInches(next), wholePage: true);
      next++;
      ev.HasMorePages = next < pdf.Count;
    };
    doc.Print();
    return new(Ok: true, Printer: printer, Pages: pdf.Count, Error: "");
  }

  static Result PrintPicture(string path, string printer, string jobName, string? toFile)
  {
    using var img = Image.FromFile(path);
    var size = new SizeF(img.Width / Math.Max(1f, img.HorizontalResolution),
                          img.Height / Math.Max(1f, img.VerticalResolution));
    using var doc = Document(printer, jobName, toFile);
    doc.QueryPageSettings += (_, q) => q.PageSettings.Landscape = img.Width > img.Height;
    doc.PrintPage += (_, ev) => { DrawFitted(ev, img, size, wholePage: false); ev.HasMorePages = false; };
    doc.Print();
    return new(Ok: true, Printer: printer, Pages: 1, Error: "");
  }

  static Result PrintText(string path, string printer, string jobName, string? toFile)
  {
    var lines = File.ReadAllLines(path);
    using var font = new Font("Consolas", 10f);
    using var doc = Document(printer, jobName, toFile);
    var line = 0; var pages = 0;
    doc.PrintPage += (_, ev) =>
    {
      var g = ev.Graphics!;
      float y = ev.MarginBounds.Top, lineHeight = font.GetHeight(g);
      var format = new StringFormat(StringFormatFlags.LineLimit);
      while (line < lines.Length)
      {
        var text = lines[line].Length == 0 ? " " : lines[line].Replace("\t", "    ");
        var size = g.MeasureString(text, font, ev.MarginBounds.Width, format);
        if (y + size.Height > ev.MarginBounds.Bottom)
        {
          // a line taller than the page is drawn anyway, or it would loop forever
          if (y > ev.MarginBounds.Top)
            break;
        }
        g.DrawString(text, font, Brushes.Black,
          new RectangleF(ev.MarginBounds.Left, y, ev.MarginBounds.Width, size.Height),
          format);
        y += Math.Max(lineHeight, size.Height);
        line++;
      }
      pages++;
      ev.HasMorePages = line < lines.Length;
    };
    doc.Print();
    return new(Ok: true, Printer: printer, Pages: pages, Error: "");
  }

  /// <summary>Hands the file to the program registered to print it: hidden
  /// through its "printto" verb, or through "print" when the target is the
  /// default printer.</summary>
  static Result PrintWithItsProgram(string path, string printer)
  {
    var verbs = new ProcessStartInfo(path).Verbs;

    var silent = verbs.Contains("printto", StringComparer.OrdinalIgnoreCase);
    if (!silent && !(verbs.Contains("print", StringComparer.OrdinalIgnoreCase) && printer == DefaultPrinter()))
      return new(Ok: false, Printer: printer, Pages: 0,
        Error: $"nothing on this computer prints {Path.GetExtension(path)} files — send it as a PDF");

    var psi = new ProcessStartInfo(path) { UseShellExecute = true };
    psi.Verb = silent ? "printto" : "print";
    psi.Arguments = silent ? $"\"{printer.Replace("\"", "")}\"" : "";
    psi.WindowStyle = ProcessWindowStyle.Hidden;
    using var program = System.Diagnostics.Process.Start(psi);
    program?.WaitForExit(60_000);
    return new(Ok: true, Printer: printer, Pages: 0, Error: "");
  }

  public sealed record Result(bool Ok, string Printer, int Pages, string Error);
}
