// The media library's one short example: each job that needs no graphics card in turn, printing what it did
// or the error that stopped it. Optional arguments: a folder for its files, and a printer's name.
using System.Drawing.Imaging;
using RemoteSupport.Media;

static class Example
{
    static void Main(string[] args)
    {
        var dir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "media-example");
        Directory.CreateDirectory(dir);
        var mp4 = Path.Combine(dir, "recording.mp4");

        Step("codec inventory", () => string.Join(Environment.NewLine + "    ",
            MediaInventory.Take().Select(l => $"{l.Category}, {l.Filter}: {l.Name}")));

        Step("record 16 generated frames", () =>
        {
            using var recorder = ScreenRecorder.Create(mp4, 320, 240);
            using var frame = new Bitmap(recorder.Width, recorder.Height, PixelFormat.Format32bppRgb);
            var step = TimeSpan.FromSeconds(1.0 / 8);
            for (int i = 0; i < 16; i++)
            {
                using (var g = Graphics.FromImage(frame))
                {
                    g.Clear(Color.MidnightBlue);
                    g.FillEllipse(Brushes.Orange, 10 + i * 16, 90, 60, 60);
                }
                recorder.AddFrame(frame, TimeSpan.FromTicks(step.Ticks * i), step);
            }
            recorder.Finish();
            return $"{recorder.Frames} frames of {recorder.Width}x{recorder.Height} written to {mp4}";
        });

        Step("read the recording back", () =>
        {
            var info = Mp4Reader.Read(mp4);
            return $"{info.Width}x{info.Height}, {info.Frames} frames, the last at {info.Length.TotalSeconds:0.00} s";
        });

        Step("print a text file", () =>
        {
            var text = Path.Combine(dir, "note.txt");
            File.WriteAllLines(text, new[] { "Remote support", "A page printed by the media library's example." });
            var printer = args.Length > 1 ? args[1]
                : DocumentPrinter.Printers().FirstOrDefault(p => p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0) ?? "";
            var r = DocumentPrinter.Print(text, printer, "Media example", toFile: Path.Combine(dir, "note.prn"));
            return r.Ok ? $"{r.Pages} page(s) to \"{r.Printer}\", spooled to {Path.Combine(dir, "note.prn")}"
                        : $"not printed (printer \"{r.Printer}\"): {r.Error}";
        });

        Step("play a short tone", () =>
        {
            using var player = new PcmPlayer(16000, 20, 4, 2, 1000, false, Console.WriteLine, "tone");
            if (!player.Start()) return "not played: " + player.Error;
            var packet = new byte[640];                          // 20 ms of 16-bit mono at 16 kHz
            for (int n = 0, t = 0; n < 25; n++)
            {
                for (int i = 0; i < 320; i++, t++)
                {
                    var s = (short)(8000 * Math.Sin(2 * Math.PI * 440 * t / 16000.0));
                    packet[2 * i] = (byte)s; packet[2 * i + 1] = (byte)(s >> 8);
                }
                player.Feed(packet);
            }
            for (int wait = 0; wait < 300 && player.PacketsPlayed < 25 && player.Running; wait++) Thread.Sleep(10);
            player.Stop();
            return player.DiagnosticSummary();
        });

        Step("convert an NV12 frame", () =>
        {
            // A 4x2 frame, black and white on the left, red (as BT.601 codes it) on the right; each 2x2 block shares its chroma.
            var nv12 = new byte[] { 16, 235, 81, 81, 16, 235, 81, 81, 128, 128, 90, 240 };
            var bgra = new byte[4 * 2 * 4];
            var lines = new List<string>();
            foreach (var bt709 in new[] { false, true })
            {
                unsafe
                {
                    fixed (byte* src = nv12) fixed (byte* dst = bgra)
                        Nv12.ToBgra(src, 4, src + 8, 4, dst, 16, 4, 2, bt709);
                }
                lines.Add((bt709 ? "BT.709" : "BT.601") + ": " + string.Join("  ",
                    Enumerable.Range(0, 4).Select(p => $"({bgra[p * 4 + 2]},{bgra[p * 4 + 1]},{bgra[p * 4]})")));
            }
            return "first row as RGB, " + string.Join("; ", lines);
        });
    }

    static void Step(string name, Func<string> run)
    {
        Console.WriteLine(name + ":");
        try { Console.WriteLine("    " + run()); }
        catch (Exception ex) { Console.WriteLine($"    stopped: {ex.GetType().Name}: {ex.Message}"); }
    }
}
