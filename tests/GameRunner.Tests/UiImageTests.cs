/*
 * Checks that UiImages decodes an image supplied by its stream lookup and returns null for a name
 * the lookup cannot supply. It also checks that Raster.Blit scales and clips an image onto the
 * canvas, and that an unreadable stream is refused.
 */
using GameRunner;

namespace GameRunner.Tests;

public class UiImageTests
{
    /// <summary>A 2×2 24-bit BMP, bottom row first: red, green over blue, white.</summary>
    static byte[] Bmp()
    {
        var pixels = new byte[] { 255, 0, 0, 255, 255, 255, 0, 0, 0, 0, 255, 0, 255, 0, 0, 0 };
        // 54 bytes are the BMP file header (14) plus the info header (40), so the pixel data
        // starts at offset 54, the value written at offset 10.
        var file = new byte[54 + pixels.Length];
        file[0] = (byte)'B'; file[1] = (byte)'M';
        BitConverter.GetBytes(file.Length).CopyTo(file, 2);
        BitConverter.GetBytes(54).CopyTo(file, 10);
        BitConverter.GetBytes(40).CopyTo(file, 14);
        BitConverter.GetBytes(2).CopyTo(file, 18);
        // A positive height means BMP rows are stored bottom row first, so the decoder must flip
        // them to give the top row first.
        BitConverter.GetBytes(2).CopyTo(file, 22);
        BitConverter.GetBytes((short)1).CopyTo(file, 26);
        BitConverter.GetBytes((short)24).CopyTo(file, 28);
        BitConverter.GetBytes(pixels.Length).CopyTo(file, 34);
        pixels.CopyTo(file, 54);
        return file;
    }

    [Fact]
    public void ImagesDecodeTopRowFirstAndBlitScaledAndClipped()
    {
        // The lookup returns a stream only for "mark.bmp" and null for every other name.
        var images = new UiImages(name => name == "mark.bmp" ? new MemoryStream(Bmp()) : null);
        var image = images.Get("mark.bmp")!;
        Assert.Equal((2, 2), (image.W, image.H));
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 255, 0, 255 }, image.Pixels[..8]);
        Assert.Null(images.Get("missing.png"));

        // Drawn twice its size, half off the left edge: only its right column shows.
        var raster = new Raster();
        raster.Begin(4, 4);
        // At 4×4 the 2×2 image is drawn at twice its size from x = -2, so its left column falls at
        // x -2..-1 and is clipped, and its right column covers x 0..1; x 2 and beyond stay zero.
        raster.Blit(image, new Rect(-2, 0, 4, 4));
        // The canvas is row-major with four bytes per pixel, 4 pixels wide.
        byte[] Pixel(int x, int y) => raster.Pixels[((y * 4 + x) * 4)..((y * 4 + x) * 4 + 4)];
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(1, 0));
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(0, 3));
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(2, 0));
    }

    [Fact]
    public void AnUnreadableImageIsAnInvalidOperation() =>
        Assert.Throws<InvalidOperationException>(() => UiImageDecoder.Read(new MemoryStream(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })));
}
