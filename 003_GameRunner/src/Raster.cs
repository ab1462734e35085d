using System;
using System.Collections.Generic;

namespace GameRunner;

/// <summary>
/// A software renderer writing straight into an in-memory RGBA buffer.
///
/// The buffer is stored as R,G,B,A bytes per pixel, row 0 at the top. Renders
/// are rebuilt from scratch each frame.
/// </summary>
public sealed class Raster
{
    private Rect _clip;

    /// <summary>The current render target's pixels: width × height × 4 bytes.</summary>
    public byte[] Pixels { get; private set; } = Array.Empty<byte>();
    /// <summary>Surface width in pixels.</summary>
    public int W { get; private set; }
    /// <summary>Surface height in pixels.</summary>
    public int H { get; private set; }

    /// <summary>Size the target (reusing the allocation across frames) and clear it.</summary>
    public void Begin(int w, int h)
    {
        // A zero or negative size still yields a one-pixel surface, so indexing below never sees
        // an empty buffer.
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        int size = w * h * 4;
        // The buffer is only reallocated when the byte count changes; a 100×50 and a 50×100 target
        // share one allocation.
        if (Pixels.Length != size)
        {
            Pixels = new byte[size];
        }
        else
        {
            Array.Clear(Pixels, 0, size);
        }

        W = w;
        H = h;
        // Each frame starts with the clip reset to the full surface, so clips pushed in an earlier
        // frame never carry over.
        _clip = new Rect(0, 0, w, h);
    }

    /// <summary>Narrow the clip to its intersection with <paramref name="clip" />;
    /// returns the previous clip for <see cref="PopClip" />.</summary>
    public Rect PushClip(Rect clip)
    {
        Rect previous = _clip;
        // Clips only narrow: a pushed rectangle larger than the current clip cannot widen it.
        _clip = _clip.Intersect(clip);
        return previous;
    }

    /// <summary>Restore a clip returned by <see cref="PushClip" />.</summary>
    public void PopClip(Rect clip)
    {
        // Restores whatever is passed, so pops must be made in reverse order of the pushes to
        // restore the right clip.
        _clip = clip;
    }

    // ---------------------------------------------------------- primitives

    /// <summary>Fill a rectangle, alpha-blended where the colour is translucent.</summary>
    public void Fill(Rect r, Rgba c) => Fill(r.X, r.Y, r.W, r.H, c);

    /// <summary>Fill a rectangle, alpha-blended where the colour is translucent.</summary>
    public void Fill(int x, int y, int w, int h, Rgba c)
    {
        if (c.A == 0)
        {
            return;
        }

        // Clamping to the clip also keeps writes inside the buffer, because the clip never exceeds
        // the surface; a rectangle that is empty after clamping skips both loops.
        int x0 = Math.Max(_clip.X, x);
        int y0 = Math.Max(_clip.Y, y);
        int x1 = Math.Min(_clip.Right, x + w);
        int y1 = Math.Min(_clip.Bottom, y + h);
        for (int yy = y0; yy < y1; yy++)
        {
            // Byte offset of the first pixel in the row: four bytes per pixel, rows W pixels
            // apart.
            int i = (yy * W + x0) * 4;
            for (int xx = x0; xx < x1; xx++, i += 4)
            {
                Blend(i, c);
            }
        }
    }

    /// <summary>Fill a closed polygon by even-odd scanline.</summary>
    public void FillPoly(IReadOnlyList<(double X, double Y)> pts, Rgba c)
        => FillPoly(new[] { pts }, c);

    /// <summary>Even-odd fill of a polygon with a hole: both outlines are
    /// scanned together, so the hole stays unfilled.</summary>
    public void FillPoly(IReadOnlyList<(double X, double Y)> outer, IReadOnlyList<(double X, double Y)> hole, Rgba c)
        => FillPoly(new[] { outer, hole }, c);

    private void FillPoly(IReadOnlyList<IReadOnlyList<(double X, double Y)>> paths, Rgba c)
    {
        if (paths.Count == 0 || c.A == 0)
        {
            return;
        }

        // Vertices of every path, hole included, set the vertical span to scan.
        double minY = double.MaxValue, maxY = double.MinValue;
        int n = 0;
        foreach (var path in paths)
        {
            foreach (var (_, py) in path)
            {
                n++;
                minY = Math.Min(minY, py);
                maxY = Math.Max(maxY, py);
            }
        }

        // Fewer than three vertices in total cannot enclose any area.
        if (n < 3)
        {
            return;
        }

        // Allocated once per fill rather than per scanline.
        var xs = new List<double>(n);
        // Scanlines are limited to the surface's rows; horizontal clipping is left to Fill.
        for (int y = Math.Max(0, (int)Math.Floor(minY)); y <= Math.Min(H - 1, (int)Math.Ceiling(maxY)); y++)
        {
            // Edges are sampled at the pixel centre, so a vertex lying exactly on a row boundary
            // is not counted twice.
            double py = y + 0.5;
            xs.Clear();
            foreach (var path in paths)
            {
                if (path.Count < 3)
                {
                    continue;
                }

                for (int i = 0; i < path.Count; i++)
                {
                    var (ax, ay) = path[i];
                    var (bx, by) = path[(i + 1) % path.Count];
                    // The half-open test counts an edge only when it crosses the sample line,
                    // which also rules out horizontal edges and so a division by zero below.
                    if ((ay <= py) != (by <= py))
                    {
                        xs.Add(ax + (py - ay) / (by - ay) * (bx - ax));
                    }
                }
            }

            // After sorting, crossings pair up as enter/leave; an inside span runs from each even
            // index to the next odd one, and holes fall between pairs.
            xs.Sort();
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                int x0 = (int)Math.Round(xs[i]);
                // Both ends are inclusive, hence the +1: crossings at 2.4 and 5.6 fill x = 2 to 6,
                // five pixels.
                Fill(x0, y, (int)Math.Round(xs[i + 1]) - x0 + 1, 1, c);
            }
        }
    }

    /// <summary>Line of the given stroke width: a filled quad when thick,
    /// Bresenham steps otherwise.</summary>
    public void Line(double x0, double y0, double x1, double y1, Rgba c, double width = 1)
    {
        if (c.A == 0)
        {
            return;
        }

        if (width > 1.5)
        {
            // Thick lines: a quad around the segment, filled convexly.
            double dx = x1 - x0, dy = y1 - y0;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9)
            {
                // A zero-length thick line draws a width × width square centred on the point.
                Fill((int)Math.Round(x0 - width / 2), (int)Math.Round(y0 - width / 2), (int)Math.Round(width), (int)Math.Round(width), c);
                return;
            }

            // Unit normal scaled to half the width: a horizontal segment of width 4 gives an
            // offset of (0, 2).
            double nx = -dy / len * width / 2, ny = dx / len * width / 2;
            FillPoly(new[] { (x0 + nx, y0 + ny), (x1 + nx, y1 + ny), (x1 - nx, y1 - ny), (x0 - nx, y0 - ny) }, c);
            return;
        }

        int a = (int)Math.Round(x0), b = (int)Math.Round(y0), d = (int)Math.Round(x1), e = (int)Math.Round(y1);
        int ex = Math.Abs(d - a), ey = -Math.Abs(e - b);
        int sx = a < d ? 1 : -1, sy = b < e ? 1 : -1;
        // Integer error term of the all-octant Bresenham step; ey is negative, so err starts as
        // |dx| − |dy|.
        int err = ex + ey;
        while (true)
        {
            Fill(a, b, 1, 1, c);
            if (a == d && b == e)
            {
                break;
            }

            int e2 = 2 * err;
            // Either step, or both, may happen in one pass, giving diagonal moves.
            if (e2 >= ey)
            {
                err += ey;
                a += sx;
            }

            if (e2 <= ex)
            {
                err += ex;
                b += sy;
            }
        }
    }

    /// <summary>
    /// Draw an image (RGBA bytes, row 0 at the top) scaled into
    /// <paramref name="dst" />: every destination pixel takes the mean of the
    /// source block it falls in (a single source pixel when enlarging), with the
    /// alpha scaled by <paramref name="opacity" />.
    /// </summary>
    public void Blit(UiImage image, Rect dst, double opacity = 1)
    {
        if (dst.W <= 0 || dst.H <= 0)
        {
            return;
        }

        Rect d = dst.Intersect(_clip);
        for (int y = d.Y; y < d.Bottom; y++)
        {
            // The source row range this destination row covers; the lower clamp on the end ensures
            // at least one row, so enlarging picks one source pixel and n is never zero.
            int sy0 = Math.Clamp((y - dst.Y) * image.H / dst.H, 0, image.H - 1);
            // Shrinking 100 rows into 25 maps destination row 3 to source rows 12–15.
            int sy1 = Math.Clamp((y - dst.Y + 1) * image.H / dst.H, sy0 + 1, image.H);
            for (int x = d.X; x < d.Right; x++)
            {
                int sx0 = Math.Clamp((x - dst.X) * image.W / dst.W, 0, image.W - 1);
                int sx1 = Math.Clamp((x - dst.X + 1) * image.W / dst.W, sx0 + 1, image.W);
                long r = 0, g = 0, b = 0, a = 0;
                for (int sy = sy0; sy < sy1; sy++)
                {
                    for (int sx = sx0; sx < sx1; sx++)
                    {
                        int s = (sy * image.W + sx) * 4;
                        r += image.Pixels[s];
                        g += image.Pixels[s + 1];
                        b += image.Pixels[s + 2];
                        a += image.Pixels[s + 3];
                    }
                }

                // Channels are averaged over the block; only alpha is then scaled by opacity.
                int n = (sx1 - sx0) * (sy1 - sy0);
                Blend((y * W + x) * 4, new Rgba(
                    (byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)Math.Clamp(a / n * opacity, 0, 255)));
            }
        }
    }

    /// <summary>Pixel multiple for a user scale: half the scale, rounded up,
    /// and at least 1.</summary>
    public static int Eff(int scale) => Math.Max(1, (scale + 1) / 2);

    /// <summary>Advance width of one glyph cell at a scale, in pixels.</summary>
    public static int CharWidth(int scale) => 8 * Eff(scale);

    /// <summary>Line height of the fixed-size font at a scale, in pixels.</summary>
    public static int LineHeight(int scale) => 18 * Eff(scale); // 16px glyphs, + leading

    /// <summary>Rendered width of a string, in pixels, at a scale.</summary>
    public static int Measure(string text, int scale, bool bold = false)
    {
        int eff = Eff(scale);
        int width = 0;
        foreach (var c in text)
        {
            width += Unifont.Of(c).W * eff;
        }

        // Bold extends the last glyph by one pixel multiple, matching the extra square Text inks
        // to the right.
        return width + (bold && text.Length > 0 ? eff : 0);
    }

    /// <summary>
    /// Rendered width of a string drawn by <see cref="TextSmall"/>: each glyph
    /// at three quarters of its width, rounded up.
    /// </summary>
    public static int MeasureSmall(string text)
    {
        int width = 0;
        foreach (var c in text)
        {
            // Rounded-up three-quarter width: an 8-pixel glyph measures 6, a 16-pixel one 12.
            width += (Unifont.Of(c).W * 3 + 3) / 4;
        }

        return width;
    }

    /// <summary>
    /// Draw three-quarter-size text: every glyph cell maps to the source block
    /// it came from, and is filled if any source pixel in that block is inked,
    /// so glyph shapes never blend into soft greys.
    /// </summary>
    public void TextSmall(string text, int x, int y, Rgba c)
    {
        int cx = x;
        foreach (var ch in text)
        {
            var g = Unifont.Of(ch);
            // Same rounding as MeasureSmall, so drawn and measured widths agree.
            int cellW = (g.W * 3 + 3) / 4;
            int lines = (g.Rows.Length * 3 + 3) / 4;
            for (int gy = 0; gy < lines; gy++)
            {
                for (int gx = 0; gx < cellW; gx++)
                {
                    // The source span is at least one column, so every destination cell tests some
                    // source pixel.
                    int sx0 = gx * g.W / cellW, sx1 = Math.Max(sx0 + 1, (gx + 1) * g.W / cellW);
                    int sy0 = gy * g.Rows.Length / lines, sy1 = Math.Max(sy0 + 1, (gy + 1) * g.Rows.Length / lines);
                    bool ink = false;
                    for (int sy = sy0; sy < sy1 && !ink; sy++)
                    {
                        for (int sx = sx0; sx < sx1; sx++)
                        {
                            // Rows hold glyph bits with the leftmost column in the highest used
                            // bit.
                            if ((g.Rows[sy] & (1 << (g.W - 1 - sx))) != 0)
                            {
                                ink = true;
                                break;
                            }
                        }
                    }

                    if (ink)
                    {
                        Fill(cx + gx, y + gy, 1, 1, c);
                    }
                }
            }

            cx += cellW;
        }
    }

    /// <summary>
    /// Draw text in the fixed-size font, each glyph pixel an <see cref="Eff"/>
    /// square; bold also inks the square to the right of each inked one.
    /// </summary>
    public void Text(string text, int x, int y, int scale, Rgba c, bool bold = false)
    {
        int eff = Eff(scale);
        int pen = x;
        foreach (char ch in text)
        {
            var g = Unifont.Of(ch);
            for (int row = 0; row < g.Rows.Length; row++)
            {
                for (int col = 0; col < g.W; col++)
                {
                    if ((g.Rows[row] & (1 << (g.W - 1 - col))) != 0)
                    {
                        Fill(pen + col * eff, y + row * eff, eff, eff, c);
                        if (bold)
                        {
                            // The extra square lands one cell right, which can spill into the next
                            // glyph's first column.
                            Fill(pen + (col + 1) * eff, y + row * eff, eff, eff, c);
                        }
                    }
                }
            }

            pen += g.W * eff;
        }
    }

    /// <summary>Composite a colour over the pixel at byte offset <paramref name="i" />.</summary>
    private void Blend(int i, Rgba c)
    {
        // Opaque colours overwrite directly, skipping the division below.
        if (c.A == 255)
        {
            Pixels[i] = c.R;
            Pixels[i + 1] = c.G;
            Pixels[i + 2] = c.B;
            Pixels[i + 3] = 255;
            return;
        }

        int srcA = c.A;
        int dstA = Pixels[i + 3];
        // Source-over in straight (non-premultiplied) alpha: colour is weighted by each alpha and
        // then divided by the combined alpha.
        int outA = srcA + dstA * (255 - srcA) / 255;
        // Both source and destination fully transparent: the pixel is left as it is.
        if (outA == 0)
        {
            return;
        }

        Pixels[i] = (byte)((c.R * srcA + Pixels[i] * dstA * (255 - srcA) / 255) / outA);
        Pixels[i + 1] = (byte)((c.G * srcA + Pixels[i + 1] * dstA * (255 - srcA) / 255) / outA);
        Pixels[i + 2] = (byte)((c.B * srcA + Pixels[i + 2] * dstA * (255 - srcA) / 255) / outA);
        Pixels[i + 3] = (byte)outA;
    }
}
