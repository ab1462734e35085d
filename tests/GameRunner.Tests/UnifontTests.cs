/*
 * Checks Unifont glyphs, how text is drawn on a Raster, word wrap by cells, and cell counts.
 * Narrow glyphs are 8 pixels wide and wide ones 16; wide characters take two cells.
 */
using GameRunner;

namespace GameRunner.Tests;

public class UnifontTests
{
    [Fact]
    public void TextIsInkedWhereTheFontsGlyphsAre()
    {
        // U+0041 as unifont.hex draws it: rows 0x00,0x00,0x00,0x00,0x18,0x24,...
        Assert.Equal(new[] { 0x00, 0x00, 0x00, 0x00, 0x18, 0x24, 0x24, 0x42, 0x42, 0x7E, 0x42, 0x42, 0x42, 0x42, 0x00, 0x00 },
            Unifont.Of('A').Rows);
        var raster = new Raster();
        raster.Begin(40, 20);
        // Draws with the text's top-left at (2,1); the loop below checks every pixel of the 40×20
        // canvas against the glyph bits.
        raster.Text("A中", 2, 1, 1, new Rgba(255, 255, 255, 255));
        var a = Unifont.Of('A');
        var zhong = Unifont.Of('中');
        Assert.Equal((8, 16), (a.W, zhong.W));
        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 40; x++)
            {
                int gx = x - 2, gy = y - 1;
                // Columns 0..7 belong to 'A' and columns 8..23 to 中, because 'A' is 8 pixels wide;
                // outside them and outside rows 0..15 nothing may be inked.
                bool ink = gy is >= 0 and < 16 && (gx is >= 0 and < 8 ? Bit(a, gx, gy) : gx is >= 8 and < 24 && Bit(zhong, gx - 8, gy));
                // Ink is judged by alpha alone: 255 for a glyph bit, anything else otherwise.
                Assert.True(ink == (raster.Pixels[(y * 40 + x) * 4 + 3] == 255), $"pixel {x},{y}");
            }
    }

    /// <summary>
    /// Tests bit W-1-x, so the leftmost pixel of a row is that row's highest bit.
    /// </summary>
    static bool Bit(Unifont.Glyph g, int x, int y) => (g.Rows[y] & (1 << (g.W - 1 - x))) != 0;

    [Theory]
    [InlineData("the quick brown fox", 10, new[] { "the quick", "brown fox" })]
    [InlineData("one\n\ntwo three", 20, new[] { "one", "", "two three" })]
    [InlineData("abcdefghij", 4, new[] { "abcd", "efgh", "ij" })]
    [InlineData("中文 ab", 6, new[] { "中文", "ab" })]
    [InlineData("中", 1, new[] { "中" })]
    [InlineData("", 8, new[] { "" })]
    public void WrapsByCells(string text, int cols, string[] lines) => Assert.Equal(lines, Unifont.Wrap(text, cols));

    [Theory]
    [InlineData("abc", 3)]
    [InlineData("中文", 4)]
    [InlineData("\uE000", 1)]
    public void WideCharactersTakeTwoCells(string text, int cells) => Assert.Equal(cells, Unifont.Cells(text));
}
