/*
 * Checks that `--size` takes WIDTHxHEIGHT with either case of x; zero, missing or negative sizes
 * leave `Size` null.
 */
using GameRunner;

namespace GameRunner.Tests;

public class LaunchTests
{
    [Theory]
    [InlineData("640x360", 640, 360)]
    [InlineData("1920X1080", 1920, 1080)]
    [InlineData("0x360", 0, 0)]
    [InlineData("640", 0, 0)]
    [InlineData("-640x360", 0, 0)]
    public void SizeTakesWidthByHeight(string arg, int w, int h)
    {
        var size = Launch.Parse(new[] { "--size", arg, "scene.json" }).Size;
        // An expected width of 0 marks the inputs that should produce no size.
        Assert.Equal(w == 0 ? null : new ViewportSize(w, h), size);
    }
}
