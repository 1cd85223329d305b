/*
 * Checks the viewer's requested resolution and image quality from a JSON start message and derives
 * capture size limits from them. Read validates the optional viewerSettings object and builds a
 * CaptureSettings, whose Fit then scales each source size to those limits.
 */
using System.Drawing;
using System.Text.Json;

namespace RemoteSupport.Agent;

internal sealed record CaptureSettings(int MaximumWidth, int MaximumHeight, long Quality)
{
    internal static CaptureSettings Legacy { get; } = new(1280, 800, 55);

    internal Size Fit(Size source)
    {
        if (source.Width <= 0 || source.Height <= 0) throw new InvalidDataException();
        // Scale is capped at 1, so sizes only shrink and keep their aspect ratio. For example,
        // 2560x1600 with limits 1280x800 gives min(0.5, 0.5) = 0.5, so 1280x800; Max(1, ...) stops
        // a very thin source from rounding to zero.
        double scale = Math.Min(1, Math.Min((double)MaximumWidth / source.Width, (double)MaximumHeight / source.Height));
        return new Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
    }
}

internal sealed record ViewerSettings(string Resolution, CaptureSettings Capture)
{
    internal static Size? ResolutionSize(string resolution)
    {
        if (resolution == "current") return null;
        var parts = resolution.Split('x');
        if (parts.Length == 2 && int.TryParse(parts[0], out int width) && int.TryParse(parts[1], out int height) &&
            width is >= 640 and <= 3840 && height is >= 480 and <= 2160 && resolution == $"{width}x{height}") return new Size(width, height);
        throw new InvalidDataException("Unsupported resolution.");
    }

    internal static ViewerSettings Read(JsonElement start)
    {
        // With no viewerSettings, the result is the current resolution and Legacy limits.
        // Otherwise the object must have exactly two properties.
        if (!start.TryGetProperty("viewerSettings", out var value)) return new("current", CaptureSettings.Legacy);
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != 2)
            throw new InvalidDataException("Invalid viewer settings.");
        var resolution = value.GetProperty("resolution").GetString() ?? "";
        ResolutionSize(resolution);
        var quality = value.GetProperty("quality").GetString() switch
        {
            "balanced" => 55L,
            "sharp" => 75L,
            _ => throw new InvalidDataException("Invalid image quality.")
        };
        var size = ResolutionSize(resolution);
        // Limits never fall below 1920x1080. "current" gives 1920x1080, and "2560x1440" gives
        // 2560x1440.
        return new(resolution, new(Math.Max(1920, size?.Width ?? 0), Math.Max(1080, size?.Height ?? 0), quality));
    }
}
