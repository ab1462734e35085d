/*
 * Checks the modules `QrCode.EncodeText` lays out and its length limit, and which links
 * `HandoffLink.TryNormalize` accepts.
 */
using GameRunner;

namespace GameRunner.Tests;

public class QrCodeTests
{
    [Fact]
    public void ModulesReadBackAsQrCoderMadeThem()
    {
        const string text = "https://example.org/play?episode=42";
        var qr = QrCode.EncodeText(text);
        // Finder patterns sit in three corners: dark edge, light ring.
        Assert.True(qr.Dark(0, 0) && qr.Dark(qr.Size - 1, 0) && qr.Dark(0, qr.Size - 1));
        // (1, 1) lies on the finder pattern's light ring, and (7, 0) on the light column beside
        // the pattern.
        Assert.False(qr.Dark(1, 1) || qr.Dark(7, 0));
    }

    [Fact]
    public void TooLongTextIsAnArgumentError() =>
        Assert.Throws<ArgumentException>(() => QrCode.EncodeText(new string('a', 3000)));

    [Theory]
    [InlineData("https://example.org/replay", true)]
    [InlineData("http://127.0.0.1:8080/replay", true)]
    [InlineData("http://example.org/replay", false)]
    [InlineData("https://example.org/", false)]
    public void HandoffLinksMustFitAQrCode(string url, bool ok)
    {
        // This case gets 3000 extra characters, so it fails for length rather than for its scheme.
        if (url == "https://example.org/") url += new string('a', 3000);
        Assert.Equal(ok, HandoffLink.TryNormalize(url, out var normalized, out var error));
        // Exactly one of `normalized` and `error` is non-empty, according to the result.
        Assert.Equal(ok, normalized.Length > 0);
        Assert.Equal(ok, error.Length == 0);
    }
}
