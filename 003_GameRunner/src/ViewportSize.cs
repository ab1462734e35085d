using System.Globalization;

namespace GameRunner;

/// <summary>A view's size in pixels, as a shell or <c>--size</c> asks for it.</summary>
public readonly record struct ViewportSize(int W, int H)
{
    public static readonly ViewportSize Default = new(1280, 720);

    /// <summary>Reads "WxH", e.g. "1280x720"; both sides must be positive whole numbers.</summary>
    public static bool TryParse(string? text, out ViewportSize size)
    {
        size = default;
        var parts = (text ?? "").Split('x', 'X');
        if (parts.Length != 2
            || !int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var w)
            || !int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            || w <= 0 || h <= 0)
            return false;
        size = new(w, h);
        return true;
    }
}
