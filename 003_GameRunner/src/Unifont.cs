using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace GameRunner;

/// <summary>
/// GNU Unifont, the embedded <c>unifont.hex.gz</c>: every glyph 16 pixels high and 8 pixels
/// wide, or 16 for a double-width character, which takes two text cells.
/// </summary>
public static class Unifont
{
    /// <summary>One glyph: its width in pixels and its 16 rows as bit masks, the leftmost pixel in
    /// bit <c>W - 1</c>.</summary>
    public sealed record Glyph(int W, int[] Rows);

    static readonly Glyph?[] Glyphs = Load();

    /// <summary>Drawn for a character the font has no glyph for.</summary>
    static readonly Glyph Replacement = Glyphs['\uFFFD']!;

    public static Glyph Of(char c) => Glyphs[c] ?? Replacement;

    /// <summary>Text cells the character takes: 1, or 2 when it is double-width.</summary>
    public static int Cells(char c) => Of(c).W / 8;

    public static int Cells(string text)
    {
        int cells = 0;
        foreach (char c in text) cells += Cells(c);
        return cells;
    }

    /// <summary>
    /// Breaks text into lines of at most <paramref name="cols"/> cells: at each newline, and at
    /// the last space that fits, the space itself dropped; a word longer than a line is cut
    /// between characters. Always at least one line, an empty one for empty text.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text, int cols)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            line.Clear();
            int used = 0;
            // True while the line holds no word, so the next word needs no space before it.
            bool fresh = true;
            foreach (string word in paragraph.Split(' '))
            {
                int cells = Cells(word);
                if (!fresh && used + 1 + cells <= cols)
                {
                    line.Append(' ').Append(word);
                    used += 1 + cells;
                    continue;
                }
                if (!fresh)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                    used = 0;
                }
                foreach (char c in word)
                {
                    int w = Cells(c);
                    // A character that would pass the end starts a new line, unless the line is
                    // still empty: one wide character on a one-cell line stays.
                    if (used > 0 && used + w > cols)
                    {
                        lines.Add(line.ToString());
                        line.Clear();
                        used = 0;
                    }
                    line.Append(c);
                    used += w;
                }
                fresh = used == 0;
            }
            lines.Add(line.ToString());
        }
        return lines;
    }

    /// <summary>Reads every line "XXXX:hex" of the font: 32 hex digits for an 8-pixel glyph, 64
    /// for a 16-pixel one, row 0 first.</summary>
    static Glyph?[] Load()
    {
        var glyphs = new Glyph?[0x10000];
        using var stream = typeof(Unifont).Assembly.GetManifestResourceStream("unifont.hex.gz")
            ?? throw new InvalidOperationException("missing unifont.hex.gz resource");
        using var reader = new StreamReader(new GZipStream(stream, CompressionMode.Decompress));
        for (string? entry; (entry = reader.ReadLine()) != null;)
        {
            int colon = entry.IndexOf(':');
            int code = int.Parse(entry.AsSpan(0, colon), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var hex = entry.AsSpan(colon + 1);
            int digits = hex.Length / 16;
            var rows = new int[16];
            for (int row = 0; row < 16; row++)
                rows[row] = int.Parse(hex.Slice(row * digits, digits), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            glyphs[code] = new Glyph(digits * 4, rows);
        }
        return glyphs;
    }
}
