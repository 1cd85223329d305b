namespace RemoteSupport.Shared;

/// The app's two sounds as WAV bytes, made on first use: a short bell-like ding and a two-note ring.
public static class Chimes
{
    private const int Rate = 22050;
    private static byte[]? _ding, _ring;

    public static byte[] Ding() => _ding ??= Wav((880, 0, 0.35));
    public static byte[] Ring() => _ring ??= Wav((660, 0, 0.4), (880, 0.45, 0.6));

    /// Each note: frequency in Hz, start and length in seconds, fading out as a struck bell does.
    private static byte[] Wav(params (double Hz, double At, double Length)[] notes)
    {
        double end = notes.Max(n => n.At + n.Length);
        var samples = new short[(int)(end * Rate)];
        foreach (var (hz, at, length) in notes)
            for (int i = 0; i < (int)(length * Rate); i++)
            {
                double t = (double)i / Rate;
                double v = Math.Sin(2 * Math.PI * hz * t) * Math.Exp(-6 * t / length) * 0.5;
                int at0 = (int)(at * Rate) + i;
                samples[at0] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, samples[at0] + v * short.MaxValue));
            }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}
