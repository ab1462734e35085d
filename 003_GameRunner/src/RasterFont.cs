using System;
using System.Collections.Generic;

namespace GameRunner;

/// <summary>
/// Unifont drawn at an arbitrary pixel height as filtered coverage.
///
/// Each glyph is rasterised once per (character, sub-pixel phase) and kept as
/// 8-bit alpha, so drawing is a cache lookup and one blend per covered pixel.
/// </summary>
public sealed class RasterFont
{
    /// <summary>
    /// Sub-pixel phases per pixel at which a glyph's origin is snapped.
    /// </summary>
    private const int Phases = 64;

    /// <summary>
    /// Scale from the 16-pixel Unifont em to the requested height; 24 px gives 1.5.
    /// </summary>
    private readonly double _zoom;

    /// <param name="height">The font em in pixels; must be finite and positive.</param>
    public RasterFont(double height)
    {
        if (!double.IsFinite(height) || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        Height = height;
        _zoom = height / 16;
    }

    /// <summary>
    /// Cache grows with each new character and phase; it is never trimmed.
    /// </summary>
    private readonly Dictionary<(char Ch, int Phase), Glyph> _glyphs = new();

    /// <summary>
    /// The font em, in pixels.
    /// </summary>
    public double Height { get; }

    /// <summary>A cell wide — unifont is fixed-pitch, so this is the whole advance.</summary>
    public double CellWidth => 8 * _zoom;

    /// <summary>Line height: 18/16 of the em, rounded up.</summary>
    public int LineHeight => (int)Math.Ceiling(18 * _zoom);

    /// <summary>Advance width of a string, in whole pixels.</summary>
    public int Measure(string text) => (int)Math.Ceiling(Unifont.Cells(text) * CellWidth);

    /// <summary>How many cells fit in a width.</summary>
    public int Columns(int width) => Math.Max(0, (int)Math.Floor(width / CellWidth));

    /// <summary>
    /// Draw a string with its left edge at <paramref name="x" /> and its top edge
    /// at <paramref name="y" />.
    /// </summary>
    public void Draw(Raster raster, string text, int x, int y, Rgba color)
    {
        // Fully transparent: nothing to draw.
        if (color.A == 0)
        {
            return;
        }

        int cell = 0;
        foreach (var ch in text)
        {
            double origin = cell * CellWidth;
            // The pen position splits into a whole pixel and a fraction; the fraction is quantised
            // to one of 64 phases, e.g. 13.3 gives pixel 13 and phase 19.
            int ox = (int)Math.Floor(origin);
            // A fraction close to 1 rounds to phase 64, a separate cache entry shifted a whole
            // pixel right.
            int phase = (int)Math.Round((origin - ox) * Phases);
            if (!_glyphs.TryGetValue((ch, phase), out var glyph))
            {
                _glyphs[(ch, phase)] = glyph = Render(Unifont.Of(ch), phase / (double)Phases);
            }

            for (int row = 0; row < glyph.H; row++)
            {
                for (int col = 0; col < glyph.W; col++)
                {
                    // Coverage is scaled by the colour's alpha with rounding; zero results are
                    // skipped.
                    byte coverage = (byte)((glyph.Alpha[row * glyph.W + col] * color.A + 127) / 255);
                    if (coverage > 0)
                    {
                        raster.Fill(x + ox + col, y + row, 1, 1, color with { A = coverage });
                    }
                }
            }

            // Wide characters advance two cells, so later origins stay on the fixed grid.
            cell += Unifont.Cells(ch);
        }
    }

    /// <summary>
    /// Rasterise a glyph at the font's zoom, shifted right by a sub-pixel phase:
    /// each inked source pixel adds its exact area overlap to the destination
    /// pixels it covers.
    /// </summary>
    private Glyph Render(Unifont.Glyph src, double phase)
    {
        // Wide enough for the scaled glyph plus its sub-pixel offset; one em tall.
        int w = (int)Math.Ceiling(src.W * _zoom + phase);
        // One em tall; 16 source rows times the zoom fill exactly this height.
        int h = (int)Math.Ceiling(Height);
        var A = new double[w * h];
        for (int k = 0; k < src.Rows.Length; k++)
        {
            for (int j = 0; j < src.W; j++)
            {
                if ((src.Rows[k] & (1 << (src.W - 1 - j))) == 0)
                {
                    continue;
                }

                double x0 = j * _zoom + phase, x1 = (j + 1) * _zoom + phase, y0 = k * _zoom, y1 = (k + 1) * _zoom;
                // Loops span every destination pixel the scaled source square touches, partly or
                // fully.
                for (int y = (int)Math.Floor(y0); y < Math.Ceiling(y1); y++)
                {
                    for (int x = (int)Math.Floor(x0); x < Math.Ceiling(x1); x++)
                    {
                        // Area of overlap between the pixel and the scaled square; overlaps from
                        // neighbouring inked pixels add up.
                        A[y * w + x] += (Math.Min(x1, x + 1) - Math.Max(x0, x)) * (Math.Min(y1, y + 1) - Math.Max(y0, y));
                    }
                }
            }
        }

        var alpha = new byte[A.Length];
        for (int i = 0; i < alpha.Length; i++)
        {
            double a = A[i];
            // Summed coverage can exceed 1 through rounding, so it is clamped to 255.
            alpha[i] = (byte)Math.Clamp((int)Math.Round(a * 255), 0, 255);
        }

        return new Glyph(w, h, alpha);
    }

    /// <summary>A rasterised glyph: coverage, one byte per pixel, row 0 at the top.</summary>
    private sealed record Glyph(int W, int H, byte[] Alpha);
}
