using StbImageSharp;

namespace GameRunner;

/// <summary>A decoded image: <see cref="W"/> × <see cref="H"/> pixels of R,G,B,A bytes, row 0 at
/// the top.</summary>
public sealed record UiImage(int W, int H, byte[] Pixels);

/// <summary>Images by asset name, each decoded once on first use.</summary>
public sealed class UiImages(Func<string, Stream?> open)
{
    readonly Dictionary<string, UiImage?> _cache = new(StringComparer.Ordinal);

    /// <summary>The image, or null when the asset is missing or cannot be decoded; either answer
    /// is kept, so a bad asset is not re-read every frame.</summary>
    public UiImage? Get(string name)
    {
        if (_cache.TryGetValue(name, out var image)) return image;
        try
        {
            using var stream = open(name);
            image = stream is null ? null : UiImageDecoder.Read(stream);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
        {
            image = null;
        }
        _cache[name] = image;
        return image;
    }
}

/// <summary>PNG, JPEG, BMP, TGA, GIF... to RGBA pixels, through StbImageSharp.</summary>
public static class UiImageDecoder
{
    /// <summary>Decodes a whole image; an unreadable one throws <see cref="InvalidOperationException"/>
    /// (or the stream's <see cref="IOException"/>).</summary>
    public static UiImage Read(Stream stream)
    {
        ImageResult result;
        try
        {
            result = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
        }
        // stb reports a bad image with a plain Exception.
        catch (Exception ex) when (ex is not IOException and not InvalidOperationException)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
        return new UiImage(result.Width, result.Height, result.Data);
    }
}
