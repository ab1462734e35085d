using System;
using System.Collections.Generic;
using System.Linq;

namespace GameRunner;

/// <summary>
/// Speech bubbles laid over the live stage.
///
/// Placement is a small cost solver over the speakers' face blocks, the reserved rectangles,
/// the earlier bubbles, and a continuity prior on each bubble's previous rect.
/// </summary>
public static class Bubbles
{
    const int Radius = 4;
    public const int Pad = 4;
    public const int Gap = 3;
    public const int TailH = 5;
    public const int Border = 1;
    public const int LegendPad = 3;
    /// <summary>Default wrap width of a bubble body, in columns.</summary>
    public const int WrapCols = 36;
    const int AudioW = 12, AudioH = 9, AudioFooter = 8;
    public const int MouthClear = 10;
    /// <summary>Half the width of a tail at its tip.</summary>
    public const double TipHalf = 1.5;
    public const int EdgeMargin = 40;
    public const int Ephemeral = int.MaxValue - 1;
    /// <summary>Cost per pixel of overlap with a reserved rectangle.</summary>
    public const double KeepW = 1e10;
    /// <summary>Cost per pixel of overlap with a speaker's face block.</summary>
    public const double FaceW = 1e9;
    /// <summary>Cost per pixel of overlap with an already placed bubble or its tail.</summary>
    public const double BubbleW = 1e8;
    public const double BodyW = 0.008;
    const int RouteGap = 6;

    public static readonly RasterFont Font = new(10.4);
    /// <summary>Headroom above a bubble's body that holds its name line.</summary>
    public static int Lift => Font.LineHeight / 2 + 1;
    static readonly Rgba[] AudioColors = { Palette.Accent, Palette.Good, Palette.Amber };

    /// <summary>
    /// Empty name gives an empty suffix. Otherwise it yields, for example, " (to Ann)".
    /// </summary>
    public static string Addressee(string name)
        => name.Length == 0 ? "" : " (to " + name + ")";

    /// <summary>Viewport-level presentation policy passed to <see cref="Plan"/> alongside reservations.</summary>
    public static BubbleLayout Layout(int vw, int vh, bool film = false)
    {
        var portrait = vw < vh;
        var side = portrait ? 14 : EdgeMargin;
        // Layout always reaches MouthClear columns, even on a very narrow viewport.
        var column = Math.Max(MouthClear, Font.Columns(vw - side * 2 - 8));
        // The wrap width always lands between MouthClear and WrapCols columns.
        var capacity = Math.Clamp(Math.Min(WrapCols, column), MouthClear, WrapCols);
        var visible = film ? (portrait ? 2 : 3) : (portrait ? 3 : 5);
        // Portrait views show fewer bubbles and use narrower side margins. Film mode keeps a
        // bottom band of at least 24px, or one eighth of the height.
        return new BubbleLayout(visible, capacity, side, portrait ? 44 : 34, film ? Math.Max(24, vh / 8) : 16, true);
    }

    /// <summary>Pixel size of a bubble: the widest wrapped line of its measure text, its body or
    /// its name label, plus padding, the name headroom and the audio footer.</summary>
    public static (int W, int H) Size(string text, string measure, string name, int wrapCols = WrapCols,
        bool compact = false, double? audio = null, string toName = "")
    {
        // A compact bubble is only its name, with the border on each side.
        if (compact) return (Font.Measure(name) + Border * 2, Font.LineHeight + Border * 2);
        var width = 0;
        // Width is taken from the measure text as well as the shown text, so the bubble does not
        // grow while a typewriter reveal runs.
        foreach (var line in Unifont.Wrap(measure ?? text, wrapCols)) width = Math.Max(width, Font.Measure(line));
        var lines = Unifont.Wrap(text, wrapCols);
        foreach (var line in lines) width = Math.Max(width, Font.Measure(line));
        var label = name + Addressee(toName);
        // The name label gets 14px of slack beyond its measured width.
        width = Math.Max(width, Font.Measure(label) + 14);
        // Height is the wrapped lines plus padding, the name headroom, and the audio footer when
        // audio is given.
        return (width + Pad * 2, lines.Count * Font.LineHeight + Pad * 2 + Lift + (audio.HasValue ? AudioFooter : 0));
    }

    /// <summary>Deterministic layout over an explicit spec order. Each bubble starts centred above
    /// its speaker; the solver then picks the cheapest candidate rect by displacement, continuity
    /// with its previous rect, and weighted overlap with faces, reserved rects and earlier bubbles.
    /// Returns the plans in spec order and the stamp of a dropped bubble, or -1.</summary>
    public static (IReadOnlyList<BubblePlan> Plans, int Stamp) Plan(
        IReadOnlyList<BubbleSpec> specs, int vw, int vh, int topMargin,
        IReadOnlyList<Rect> reserved)
            => Plan(specs, vw, vh, topMargin, reserved, Layout(vw, vh));

    public static (IReadOnlyList<BubblePlan> Plans, int Stamp) Plan(
        IReadOnlyList<BubbleSpec> specs, int vw, int vh, int topMargin,
        IReadOnlyList<Rect> reserved, BubbleLayout layout, IReadOnlyList<Zone>? zones = null,
        IReadOnlyDictionary<int, Rect>? prev = null, IReadOnlyDictionary<string, Rect>? carry = null)
    {
        // Budget: the visible page caps at layout.MaxVisible non-compact bubbles; compacts never
        // consume the page. When over budget the oldest non-pinned bubbles are dropped, and the
        // returned stamp tells the caller which ones to retire.
        var excess = Math.Max(0, specs.Count(s => !s.Compact) - Math.Max(1, layout.MaxVisible));
        var live = new List<BubbleSpec>(specs.Count - excess);
        var stamp = -1;
        foreach (var q in specs)
        {
            // Specs run oldest to newest, so the first unpinned non-compact specs are the ones
            // dropped until the page fits. Stamp keeps the last one dropped, which is the newest
            // retired.
            if (!q.Compact && !q.Pinned && excess > 0) { stamp = q.Stamp; excess--; continue; }
            live.Add(q);
        }
        // Plans are solved pinned-first, then newest-first, and stored by spec index.
        var results = new BubblePlan?[live.Count];
        var solid = new List<Zone>();
        var done = new List<Rect>();
        foreach (var r in reserved ?? Array.Empty<Rect>())
        {
            // Reserved rects both cost the most in placement and act as obstacles for the tails of
            // placed bubbles.
            solid.Add(new(Grown(r), KeepW));
            done.Add(Grown(r));
        }
        // Costs: the caller's zones and the speakers' face blocks are soft; they bend a bubble
        // toward the least costly spot but never forbid one.
        var soft = new List<Zone>(zones ?? Array.Empty<Zone>());
        // Every live speaker's face block is added, including speakers whose bubble is solved
        // later.
        foreach (var s in live)
            soft.Add(new(FaceBlock(s, layout, vw, vh), FaceW));

        double BlockCost(Rect r, BubbleSpec spec, int homeX, int homeY)
        {
            // Overlap is measured on the footprint with its name headroom plus 3px all round, so
            // bubbles keep a small clearance.
            var grown = Grown(r).Inflate(3, 3);
            var dy = r.Y - homeY;
            // Sideways and downward moves cost twice as much as rising.
            var cost = 2.0 * Math.Abs(r.X - homeX) + (dy > 0 ? 2.0 * dy : -dy);
            // The previous rect is looked up by stamp first and then by speaker id. Either one
            // pulls the bubble toward where it was, so it does not jump between frames.
            Rect? last = prev != null && prev.TryGetValue(spec.Stamp, out var before) ? before
                : carry != null && carry.TryGetValue(spec.Id, out var carried) ? carried : (Rect?)null;
            // Continuity weighs half a point per pixel moved from that prior rect.
            if (last is { } g) cost += 0.5 * (Math.Abs(r.X - g.X) + Math.Abs(r.Y - g.Y));
            foreach (var z in soft) cost += Area(grown, z.Rect) * z.Weight;
            foreach (var z in solid) cost += Area(grown, z.Rect) * z.Weight;
            return cost;
        }

        // Pinned specs claim space first. After them, higher indices (newer specs) go first, so
        // older bubbles have to work around newer ones.
        foreach (var idx in Enumerable.Range(0, live.Count).OrderByDescending(i => live[i].Pinned).ThenByDescending(i => i))
        {
            var s = live[idx];
            var top = topMargin + Lift;
            var wrap = WrapFor(s, vw, top, layout);
            var (w, h) = Size(s.Text, s.Measure, s.Name, wrap, s.Compact, s.Audio, s.ToName);
            // Only the newest non-compact spec counts as the body. Only it may take candidates
            // below its home height, and only it is exempt from being dropped for overlap.
            var body = !s.Compact && !live.Skip(idx + 1).Any(q => !q.Compact);
            // On a viewport too short for the bubble, maxY falls back to top, so home is pinned at
            // the top margin.
            var maxY = Math.Max(top, vh - layout.Bottom - h);
            var homeX = Math.Clamp(s.X - w / 2, layout.EdgeMargin, Math.Max(layout.EdgeMargin, vw - w - layout.EdgeMargin));
            // A compact label sits just above its anchor. A full bubble also leaves room for its
            // tail and a 2px gap.
            var homeY = Math.Clamp(s.Compact ? s.Y - h + 2 : s.Y - h - TailH - 2, top, maxY);
            var fit = new Rect(homeX, homeY, w, h);
            double bestCost = double.MaxValue;
            foreach (var r in s.Compact ? new[] { new Rect(homeX, homeY, w, h) } : Candidates(s, homeX, homeY, w, h, top, maxY, vw, layout, body))
            {
                var cost = BlockCost(r, s, homeX, homeY);
                // The home rect is tried first. A zero cost can only come from home with no
                // overlap and no prior rect, so nothing later can beat it.
                if (cost < bestCost) { bestCost = cost; fit = r; if (cost <= 0) break; }
            }
            // An older bubble that cannot avoid an already placed one ends the page here.
            if (bestCost >= BubbleW && !body && !s.Compact && !s.Pinned) { stamp = s.Stamp; break; }
            solid.Add(new(Grown(fit), BubbleW));
            // Tails are reserved too, so later bubbles are charged for covering them, not just the
            // body.
            if (layout.SolidTails) foreach (var bite in TailBites(fit, s, vw, vh, done)) solid.Add(new(bite, BubbleW));
            done.Add(Grown(fit));
            var behind = live.Skip(idx + 1).Count(q => !q.Compact);
            // Older bubbles fade with every newer one in front of them.
            var visible = s.Opaque ? 1.0 : s.Compact ? (s.Targeted ? 1.0 : 0.78) : Math.Max(0.35, Math.Pow(0.75, behind));
            results[idx] = new BubblePlan(s, fit, visible, wrap);
        }
        var plans = new List<BubblePlan>(results.Length);
        foreach (var p in results) if (p is { } plan) plans.Add(plan);
        return (plans, stamp);
    }

    /// <summary>Footprint of a bubble including its name headroom above.</summary>
    public static Rect Grown(Rect q)
    {
        q.Y -= Lift;
        q.H += Lift;
        return q;
    }

    static double Area(Rect a, Rect b)
    {
        var w = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
        var h = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
        // Returns the overlap area in pixels, or 0 when the rects only touch or are apart.
        return w <= 0 || h <= 0 ? 0 : (double)w * h;
    }

    /// <summary>Candidate rects around the home position: slides of 28 and 64 pixels to either
    /// side and beside the face, first at the home height, then raised in 8-pixel steps, and
    /// lowered too when <paramref name="below"/> allows it.</summary>
    static IEnumerable<Rect> Candidates(BubbleSpec s, int homeX, int homeY, int bw, int bh,
        int top, int maxY, int vw, BubbleLayout layout, bool below)
    {
        var hiX = Math.Max(layout.EdgeMargin, vw - bw - layout.EdgeMargin);
        var xs = new List<int>(7) { homeX };
        // Each x is clamped to the stage margins, and duplicates from clamping are skipped.
        void Place(int x)
        {
            x = Math.Clamp(x, layout.EdgeMargin, hiX);
            if (!xs.Contains(x)) xs.Add(x);
        }

        foreach (var d in new[] { 28, 64 })
        {
            Place(homeX - d);
            Place(homeX + d);
        }
        // These two x positions put the bubble just left or just right of the face with a 3px gap.
        if (s.Face.W > 0) { Place(s.Face.X - Gap - bw); Place(s.Face.Right + Gap); }

        // The loop grows by 8px per round and ends once neither the raised nor the lowered row
        // fits between top and maxY.
        for (var lift = 0; ; lift += 8)
        {
            var first = homeY - lift;
            var sinkable = false;
            if (first >= top)
            {
                sinkable = true;
                foreach (var x in xs) yield return new Rect(x, homeY - lift, bw, bh);
            }
            if (lift > 0 && below && homeY + lift <= maxY)
            {
                sinkable = true;
                foreach (var x in xs) yield return new Rect(x, homeY + lift, bw, bh);
            }
            if (!sinkable) break;
        }
    }
    /// <summary>Wrap width for a bubble: a head bubble near the top widens to the wider slot
    /// beside its face, capped by the layout's wrap width.</summary>
    static int WrapFor(BubbleSpec s, int vw, int top, BubbleLayout layout)
    {
        // Compacts, faceless speakers and anchors more than 5px below the top keep the layout
        // wrap.
        if (s.Compact || s.Face.W <= 0 || s.Y > top + 5) return layout.WrapCols;
        var f = s.Face.Inflate(3, 3);
        var slot = Math.Max(f.X - layout.EdgeMargin, vw - layout.EdgeMargin - f.Right);
        var wide = Font.Columns(slot - 8);
        // A side slot narrower than 14 columns is ignored.
        return wide >= 14 ? Math.Min(layout.WrapCols, wide) : layout.WrapCols;
    }
    /// <summary>Block spanning the speaker's anchor and mouth, grown by the layout's face clearance.</summary>
    static Rect FaceBlock(BubbleSpec s, BubbleLayout layout, int vw, int vh)
    {
        // The mouth is clamped to the stage, so an off-screen mouth still yields a block at the
        // edge.
        var mx = Math.Clamp(s.MouthX, 0, vw);
        var my = Math.Clamp(s.MouthY, 0, vh);
        var l = Math.Min(s.X, mx) - layout.FaceClear;
        var r = Math.Max(s.X, mx) + layout.FaceClear;
        // The block reaches 2px above the higher of anchor and mouth, and half the face clearance
        // below the lower one.
        var t = Math.Min(s.Y, my) - 2;
        var b = Math.Max(s.Y, my) + layout.FaceClear / 2;
        return new Rect(l, t, Math.Max(1, r - l), Math.Max(1, b - t));
    }

    /// <summary>
    /// Draws one bubble. <paramref name="s"/>.<see cref="BubbleSpec.Visible"/> in [0,1] is the
    /// fraction of body glyphs shown; name, tail and border stay whole. Compacts draw only
    /// their haloed name, centred in the rect.
    /// </summary>
    public static void Draw(Raster raster, BubbleSpec s, Rect rect, double fade,
        Rgba? ink = null, int wrapCols = WrapCols, IReadOnlyList<Rect>? avoid = null,
        Rgba? nameInk = null, Rgba? toInk = null, double tailExtent = 1,
        Rgba? background = null, Rgba? border = null)
    {
        var nameC = Palette.Fade(nameInk ?? Palette.Cast(s.Id), fade);
        var toC = Palette.Fade(toInk ?? Palette.Cast(s.ToId), fade);
        var halo = Palette.Fade(Palette.Outline, fade);
        // The name sits in the headroom above the body.
        var nameX = s.Compact ? rect.CenterX - Font.Measure(s.Name) / 2 : rect.X + Radius + 3;
        var nameY = s.Compact ? rect.CenterY - Font.LineHeight / 2 : rect.Y - Lift;
        if (s.Compact)
        {
            DrawText(raster, s.Name, nameX, nameY, nameC, halo);
            return;
        }
        var fill = Palette.Fade(background ?? Palette.BubbleBg, fade);
        var edge = ink ?? Palette.Ink;
        var strokeC = Palette.Fade(border ?? edge, fade);
        var bodyC = Palette.Fade(edge, fade);
        var lines = Unifont.Wrap(s.Text, wrapCols);
        FillBubble(raster, rect, fill);
        var shown = int.MaxValue;
        if (s.Visible < 1)
        {
            var total = 0;
            foreach (var line in lines) total += line.Length;
            // Example: Visible 0.5 over 40 wrapped glyphs shows 20, counted across lines in order.
            shown = (int)Math.Round(s.Visible * total);
        }
        // shown goes down by each full line. The last line drawn is cut to what is left.
        for (var i = 0; !s.Compact && i < lines.Count && shown > 0; shown -= lines[i].Length, i++)
        {
            var n = Math.Min(shown, lines[i].Length);
            Font.Draw(raster, n == lines[i].Length ? lines[i] : lines[i].Substring(0, n),
                rect.X + Pad, rect.Y + Pad + Lift + i * Font.LineHeight, bodyC);
        }
        // The border leaves a gap for the tail base; the tail is filled over it afterwards.
        var tail = Tail(rect, s, raster.W, raster.H, avoid, tailExtent);
        // The tail span is cut from the border, and targeted bubbles get a 2px stroke.
        DrawBorder(raster, rect, s.Legend, strokeC, tail, s.Targeted ? 2 : Border);
        DrawText(raster, s.Name, nameX, nameY, nameC, halo);
        if (s.ToName.Length > 0) DrawText(raster, s.Addressee, nameX + Font.Measure(s.Name), nameY, toC, halo);
        if (!s.Compact && s.Audio is > 0.0)
            DrawAudio(raster, rect.Right - Pad - AudioW, rect.Bottom - Pad - AudioH,
                Palette.Fade(AudioInk(ink ?? Palette.Ink, background ?? Palette.BubbleBg), fade * s.Audio.Value));
        if (tail is { } shape)
        {
            // Order matters. The tail ring in the stroke colour goes first, then the inset fill
            // covers the border gap so the tail joins the body.
            raster.FillPoly(shape.Pts, shape.Inner, strokeC);
            raster.FillPoly(shape.Inner, fill);
        }
        if (s.Turn != 0)
        {
            // The turn marker sits at the mouth height, kept 6px from the stage edges, at the side
            // Turn points to. Its length scales with Turn.
            var y = Math.Clamp(s.MouthY, 6, raster.H - 6);
            var x0 = s.Turn < 0 ? 2 : raster.W - 2;
            var x1 = x0 - s.Turn * 8;
            raster.FillPoly(new[] { ((double)x0, (double)y), ((double)x1, y - 5.0), ((double)x1, y + 5.0) }, strokeC);
        }
    }

    static void DrawText(Raster raster, string text, int x, int y, Rgba ink, Rgba halo)
    {
        // Eight offset copies in the halo colour outline the text so it reads over any scene.
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
                if (dx != 0 || dy != 0) Font.Draw(raster, text, x + dx, y + dy, halo);
        Font.Draw(raster, text, x, y, ink);
    }

    /// <summary>Chamfered cut-corner capsule, clamped so chamfers don't eat small bubbles.</summary>
    static void FillBubble(Raster r, Rect q, Rgba c)
    {
        // Example: a 6x6 rect gets 3px chamfers instead of Radius 4.
        var ch = Math.Min(Radius, Math.Min(q.W, q.H) / 2);
        r.FillPoly(new (double X, double Y)[]
        {
            (q.X + ch, (double)q.Y), (q.Right - ch, (double)q.Y), (q.Right - 1.0, q.Y + ch),
            (q.Right - 1.0, q.Bottom - ch), (q.Right - ch, q.Bottom - 1.0),
            (q.X + ch, q.Bottom - 1.0), (q.X, q.Bottom - ch), (q.X, q.Y + ch),
        }, c);
    }

    /// <summary>Small speaker icon with two sound waves.</summary>
    static void DrawAudio(Raster r, int x, int y, Rgba c)
    {
        r.Fill(x, y + 3, 3, 4, c);
        r.FillPoly(new[] { (x + 2.0, y + 3.0), (x + 6.0, (double)y), (x + 6.0, y + 9.0), (x + 2.0, (double)(y + 6)) }, c);
        r.Line(x + 8, y + 2, x + 9, y + 4, c);
        r.Line(x + 9, y + 4, x + 8, y + 6, c);
        r.Line(x + MouthClear, y, x + AudioW, y + 4, c);
        r.Line(x + AudioW, y + 4, x + MouthClear, y + 8, c);
    }
    /// <summary>The audio colour farthest from both the text and the bubble background.</summary>
    static Rgba AudioInk(Rgba text, Rgba bg)
    {
        var best = AudioColors[0];
        // Each colour scores its distance to the nearer of text and background, and the highest
        // score wins. Ties keep the earlier colour.
        var score = Math.Min(Distance(best, text), Distance(best, bg));
        for (var i = 1; i < AudioColors.Length; i++)
        {
            var s = Math.Min(Distance(AudioColors[i], text), Distance(AudioColors[i], bg));
            if (s > score) (best, score) = (AudioColors[i], s);
        }
        return best;
    }

    /// <summary>Squared RGB distance; close enough at this size.</summary>
    static int Distance(Rgba a, Rgba b)
    {
        var r = a.R - b.R; var g = a.G - b.G; var bl = a.B - b.B;
        return r * r + g * g + bl * bl;
    }

    /// <summary>
    /// Bubble outline with gaps for the name, the tail base and the corners; the chamfered
    /// corners are drawn as diagonals.
    /// </summary>
    static void DrawBorder(Raster raster, Rect rect, string name, Rgba edge,
        TailShape? tail, int border)
    {
        // Example: a 20x10 rect gives w 19, h 9 and a path length of 56.
        var w = rect.W - 1; var h = rect.H - 1; var L = 2 * (w + h);
        if (L <= 0) return; // degenerate rect: nothing to stroke
        var cut = new bool[L];
        void CutSpan(double t0, double t1)
        {
            // Indices wrap modulo L, so a span around the top-left corner (t below 0) cuts the end
            // of the left side.
            for (var i = (int)Math.Floor(t0) + 1; i < t1; i++) cut[((i % L) + L) % L] = true;
        }
        // Path coordinate: clockwise from the top-left corner, one unit per pixel.
        if (name.Length > 0) CutSpan(3, 4 + Font.Measure(name) + 6);
        if (tail is { } shape) CutSpan(shape.T0, shape.T1);
        // 4px either side of each corner is cut, and the diagonals below bridge it.
        foreach (var c in new[] { 0.0, w, w + h, 2.0 * w + h }) CutSpan(c - 4, c + 4);
        var t = 0;
        while (t < L)
        {
            if (cut[t]) { t++; continue; }
            // A run never passes the end of its side, so each Fill stays axis-aligned.
            var arm = t < w ? w : t < w + h ? w + h : t < 2 * w + h ? 2 * w + h : L;
            var u = t; while (u < arm && !cut[u]) u++;
            var len = u - t;
            if (t < w) raster.Fill(rect.X + t, rect.Y, len, border, edge);
            else if (t < w + h) raster.Fill(rect.Right - border, rect.Y + (t - w), border, len, edge);
            else if (t < 2 * w + h) raster.Fill(rect.X + w - (u - 1 - w - h), rect.Bottom - border, len, border, edge);
            else raster.Fill(rect.X, rect.Y + h - (u - 1 - 2 * w - h), border, len, edge);
            t = u;
        }
        raster.Line(rect.X + Radius, rect.Y, rect.X, rect.Y + Radius, edge, border);
        raster.Line(rect.Right - Radius - Border, rect.Y, rect.Right - Border, rect.Y + Radius, edge, border);
        raster.Line(rect.Right - Border, rect.Bottom - Radius - Border, rect.Right - Radius - Border, rect.Bottom - Border, edge, border);
        raster.Line(rect.X + Radius, rect.Bottom - Border, rect.X, rect.Bottom - Radius - Border, edge, border);
    }
    /// <summary>
    /// One bubble's tail: its outline, the inset fill outline, the number of base points, the
    /// base span on the border's clockwise path, and the spine from the bubble toward the mouth.
    /// </summary>
    public readonly record struct TailShape(IReadOnlyList<(double X, double Y)> Pts,
        IReadOnlyList<(double X, double Y)> Inner, int BaseN,
        double T0, double T1, IReadOnlyList<(double X, double Y)> Spine);

    /// <summary>Ellipse around a speaker's face: centre, unit axis and the two semi-axes.</summary>
    readonly record struct FaceZone(double Cx, double Cy, double AxX, double AxY, double A, double B);

    /// <summary>Tail shape of bubble <paramref name="r"/> toward <paramref name="s"/>'s mouth,
    /// stopping outside the speaker's face; routed around <paramref name="avoid"/> when the
    /// straight spine is blocked. Null when there is no drawable tail.</summary>
    public static TailShape? Tail(Rect r, BubbleSpec s, int vw, int vh, IReadOnlyList<Rect>? avoid = null,
        double extent = 1)
    {
        // Tailless, lens-hidden or compact bubbles, and a zero extent, have no tail.
        if (s.Tailless || s.BehindLens || s.Compact || extent <= 0) return null;
        var bw = r.W - 1; var bh = r.H - 1;
        // Bubbles under 10px on a side are too small to carry a tail base.
        if (bw < 10 || bh < 10) return null;
        FaceZone zone;
        if (s.Face.W > 0)
        {
            var face = s.Face.Inflate(3, 3);
            // The axis points up, so A is the half height and B the half width, each at least 10.
            zone = new(face.X + face.W / 2.0, face.Y + face.H / 2.0, 0, -1,
                Math.Max(10, face.H / 2.0), Math.Max(10, face.W / 2.0));
        }
        else
        {
            var dx = s.X - s.MouthX; var dy = s.Y - s.MouthY; // points away from the voice
            var len = Math.Sqrt(dx * (double)dx + dy * dy);
            var ax = len > 1e-6 ? dx / len : 0; var ay = len > 1e-6 ? dy / len : -1;
            // Without a face rect, estimate one just beyond the mouth, away from the bubble.
            zone = new(s.MouthX + dx * 0.20, s.MouthY + dy * 0.20, ax, ay,
                Math.Max(10, 0.45 * len), Math.Max(10, 0.34 * len));
        }
        // No tail when the mouth lies inside the bubble.
        if (Exit(r, s.MouthX, s.MouthY) is not { } exit) return null;
        var (fx, fy) = exit; double tx = fx, ty = fy;
        var control = Toward(tx, ty, s.MouthX, s.MouthY, zone, vw, vh);
        if (control is null) return null;
        var spine = new List<(double X, double Y)> { (tx, ty), control.Value };
        // If the straight spine crosses a rect to avoid, route around that rect's corners instead.
        if (avoid is not null && FirstHit(spine[0], spine[1], avoid) is { } committed)
        {
            var obstacles = new List<Rect>(avoid.Count + 1);
            foreach (var o in avoid) obstacles.Add(o.Inflate(RouteGap, RouteGap));
            // The bubble itself is shrunk by 1px, so routes that start on its border are not
            // counted as hits.
            obstacles.Add(r.Inflate(-1, -1)); // never route back through the bubble itself
            var best = double.MaxValue; var bestSpine = spine;
            foreach (var c in Corners(committed))
            {
                // Each corner route starts where the line from the bubble centre to that corner
                // leaves the border, and it must reach the corner unobstructed.
                if (Exit(r, c.X, c.Y) is not { } ex) continue;
                if (FirstHit((ex.X, ex.Y), c, obstacles) is not null) continue;
                var route = Route(c, s.MouthX, s.MouthY, zone, vw, vh, obstacles, 1);
                if (route is null) continue;
                var cost = Dist((ex.X, ex.Y), c); var p = c;
                foreach (var q in route) { cost += Dist(p, q); p = q; }
                if (cost < best) { best = cost; bestSpine = new() { (ex.X, ex.Y), c }; bestSpine.AddRange(route); }
            }
            spine = bestSpine;
        }
        // Extent below 1 draws only the first part of the path, so a tail can grow in.
        spine = Prefix(spine, Math.Clamp(extent, 0, 1));
        (tx, ty) = spine[0];
        double len2 = 0;
        for (var k = 0; k + 1 < spine.Count; k++) len2 += Dist(spine[k], spine[k + 1]);
        // Example: extent 0.05 of a 40px spine gives 2px, which is dropped.
        if (len2 < 3) return null;  // extent can push a tail below the 3px floor
        var perim = 2.0 * (bw + bh); var tP = TOf(r, tx, ty);
        // Example: a 48px spine gives a half-base of 8px. From 96px on it stays at 11.
        var half = 5 + Math.Min(len2, 96) / 16.0;  // wider over longer runs
        var b0 = tP - half; var b1 = tP + half;
        // Push the base off the top-left chamfer and the name gap in the border.
        if (!s.Compact)
        {
            // The base must stay out of the top-left chamfer and the name gap, which ends at
            // MouthClear plus the legend width.
            double lo = Radius, hi = Math.Min(bw, (double)(MouthClear + Font.Measure(s.Legend)));
            // The base is also tested one perimeter either way, so spans wrapping past t = 0 are
            // caught.
            foreach (var sh in new double[] { 0, -perim, perim })
            {
                var l0 = b0 + sh; var r1 = b1 + sh;
                if (r1 <= lo || l0 >= hi) continue;
                // The base slides to whichever end of the blocked range is nearer its midpoint.
                var push = (b0 + b1) / 2 + sh < (lo + hi) / 2 ? lo - r1 : hi - l0;
                b0 += push; b1 += push;
            }
        }
        // The fill is inset by about the stroke width, so the outline shows as thick as the
        // border.
        var offset = s.Targeted ? 2.3 : 1.3;
        var pts = Wedge(r, spine, b0, b1, half, len2, 0, out var baseN);
        var inner = Wedge(r, spine, b0 + offset, b1 - offset, half, len2, offset, out _);
        return new TailShape(pts, inner, baseN, b0, b1, spine);
    }

    /// <summary>The spine cut to the given fraction of its length.</summary>
    static List<(double X, double Y)> Prefix(List<(double X, double Y)> spine, double extent)
    {
        double full = 0; for (var i = 0; i + 1 < spine.Count; i++) full += Dist(spine[i], spine[i + 1]);
        var left = full * extent;
        var rendered = new List<(double X, double Y)> { spine[0] };
        for (var i = 0; i + 1 < spine.Count && left > 0; i++)
        {
            var len = Dist(spine[i], spine[i + 1]);
            if (left >= len) { rendered.Add(spine[i + 1]); left -= len; }
            else
            {
                var u = len <= 0 ? 0 : left / len;
                rendered.Add((spine[i].X + (spine[i + 1].X - spine[i].X) * u, spine[i].Y + (spine[i + 1].Y - spine[i].Y) * u));
                break;
            }
        }
        return rendered;
    }
    /// <summary>
    /// Wedge along <paramref name="spine"/>: the base run b0-b1 on the border with every corner
    /// between them, then one side of the spine out to the tip and the other side back, its
    /// half width tapering from the base to <see cref="TipHalf"/>. <paramref name="inset"/>
    /// shrinks it for the fill drawn inside the outline.
    /// </summary>
    static List<(double X, double Y)> Wedge(Rect r, List<(double X, double Y)> spine,
        double b0, double b1, double half, double reach, double inset, out int baseN)
    {
        var w = r.W - 1; var h = r.H - 1; var perim = 2.0 * (w + h);
        var corners = new List<double>();
        foreach (var c in new[] { 0.0, w, w + h, 2.0 * w + h })
            foreach (var cc in new[] { c - perim, c, c + perim })
                if (cc > b0 + 1e-9 && cc < b1 - 1e-9) corners.Add(cc);
        corners.Sort();
        var pts = new List<(double X, double Y)> { PAt(r, b0) };
        foreach (var c in corners) pts.Add(PAt(r, c));
        pts.Add(PAt(r, b1));
        baseN = pts.Count;
        // Normal and direction of the last spine segment, for the tip.
        var (dx0, dy0) = Norm(spine[^2].Y - spine[^1].Y, spine[^1].X - spine[^2].X);
        var (ux, uy) = Norm(spine[^1].X - spine[^2].X, spine[^1].Y - spine[^2].Y);
        // For the inner wedge the tip is pulled back along the last segment by the inset.
        var root = (spine[^1].X - ux * inset, spine[^1].Y - uy * inset);
        var baseHalf = Math.Max(0.4, half - inset);
        var tipHalf = Math.Max(0.4, TipHalf - inset * 0.6);
        // Offsets at each bend: the averaged normal and the tapered half width.
        var offs = new List<(double X, double Y, double S)>();
        double drawn = 0;
        for (var i = 1; i + 1 < spine.Count; i++)
        {
            drawn += Dist(spine[i - 1], spine[i]);
            var (pAx, pAy) = spine[i - 1]; var (cx, cy) = spine[i]; var (nBx, nBy) = spine[i + 1];
            var (ax, ay) = Norm(pAy - cy, cx - pAx);
            var (bx, by) = Norm(cy - nBy, nBx - cx);
            // When the two normals cancel at a full reversal, the incoming normal is used.
            var (tx, ty) = Math.Abs(ax + bx) + Math.Abs(ay + by) < 1e-6 ? (ax, ay) : Norm(ax + bx, ay + by);
            // The half width shrinks linearly with the distance drawn, from the base half to the
            // tip half.
            offs.Add((tx, ty, tipHalf + (baseHalf - tipHalf) * (1 - drawn / reach)));
        }
        var (oxU, oyU) = Norm(spine[0].Y - spine[1].Y, spine[1].X - spine[0].X);
        // dip picks the side of the spine that matches the base's last point, so the two sides do
        // not cross.
        var dip = Math.Sign((pts[baseN - 1].X - spine[0].X) * oxU + (pts[baseN - 1].Y - spine[0].Y) * oyU);
        if (dip == 0) dip = 1;
        for (var i = 0; i < offs.Count; i++)
            pts.Add((spine[i + 1].X + dip * offs[i].S * offs[i].X, spine[i + 1].Y + dip * offs[i].S * offs[i].Y));
        pts.Add((root.Item1 + dip * tipHalf * dx0, root.Item2 + dip * tipHalf * dy0));
        pts.Add((root.Item1 - dip * tipHalf * dx0, root.Item2 - dip * tipHalf * dy0));
        for (var i = offs.Count - 1; i >= 0; i--)
            pts.Add((spine[i + 1].X - dip * offs[i].S * offs[i].X, spine[i + 1].Y - dip * offs[i].S * offs[i].Y));
        return pts;
    }

    /// <summary>The four corners of a block grown by 12 pixels, for routing around it.</summary>
    static (double X, double Y)[] Corners(Rect block)
    {
        var q = block.Inflate(AudioW, AudioW);
        return new[] { (double)q.X, q.Right, q.X, q.Right }.Zip(new[] { (double)q.Y, q.Y, q.Bottom, q.Bottom })
            .Select(t => (t.First, t.Second)).ToArray();
    }

    /// <summary>Path from <paramref name="p"/> toward the mouth that avoids every rect, bending
    /// at the corners of a blocking rect, at most <paramref name="depth"/> times; null when every
    /// such path is blocked.</summary>
    static List<(double X, double Y)>? Route((double X, double Y) p, int mx, int my, FaceZone face,
        int vw, int vh, IReadOnlyList<Rect> avoid, int depth)
    {
        if (Toward(p.X, p.Y, mx, my, face, vw, vh) is not { } aim) return null;
        // A clear straight run ends the route at its aim point.
        if (FirstHit(p, aim, avoid) is not { } hit) return new List<(double X, double Y)> { aim };
        // Bends are counted down, so the search stays bounded.
        if (depth <= 0) return null;
        List<(double X, double Y)>? best = null; var bestCost = double.MaxValue;
        foreach (var c in Corners(hit))
        {
            if (FirstHit(p, c, avoid) is not null) continue;
            var route = Route(c, mx, my, face, vw, vh, avoid, depth - 1);
            if (route is null) continue;
            var cost = Dist(p, c); var q = c;
            foreach (var k in route) { cost += Dist(q, k); q = k; }
            if (cost < bestCost) { bestCost = cost; best = new() { c }; best.AddRange(route); }
        }
        return best;
    }

    static (double X, double Y)? Exit(Rect r, double x, double y)
    {
        var bw = r.W - 1; var bh = r.H - 1;
        double cx = r.X + bw / 2.0, cy = r.Y + bh / 2.0;
        var dx = x - cx; var dy = y - cy;
        // A target at the bubble centre has no direction.
        if (Math.Sqrt(dx * dx + dy * dy) < 1e-6) return null;
        // k scales the offset from the centre out to the nearest side. Example: with a half width
        // of 20 and dx 40, k is 0.5.
        var k = Math.Min(Math.Abs(dx) > 1e-9 ? bw / 2.0 / Math.Abs(dx) : double.MaxValue,
                         Math.Abs(dy) > 1e-9 ? bh / 2.0 / Math.Abs(dy) : double.MaxValue);
        // A target inside the bubble has no exit.
        return k >= 1 ? null : (cx + dx * k, cy + dy * k);
    }

    /// <summary>
    /// Point on the ray from (x, y) toward the mouth, stopped 10 pixels short of the mouth,
    /// 2 pixels outside the face ellipse and 2 pixels inside the stage. Null when the start lies
    /// inside the ellipse or the run would be shorter than 3 pixels.
    /// </summary>
    static (double X, double Y)? Toward(double x, double y, double mx, double my, FaceZone face,
        int vw, int vh)
    {
        double dx = mx - x, dy = my - y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-6) return null;
        var ux = dx / len; var uy = dy / len;
        // The cap below starts at the full length less 10px and is only ever lowered.
        var limit = len - MouthClear;  // keep the tail at least 10px off the mouth
        // Start and direction in the ellipse's unit frame; the first hit is where the ray enters it.
        var rx = x - face.Cx; var ry = y - face.Cy;
        // The start and direction are rotated onto the ellipse axes and scaled, so the ellipse
        // becomes the unit circle.
        var px = (rx * face.AxX + ry * face.AxY) / face.A; var py = (rx * -face.AxY + ry * face.AxX) / face.B;
        var qx = (ux * face.AxX + uy * face.AxY) / face.A; var qy = (ux * -face.AxY + uy * face.AxX) / face.B;
        var f = px * px + py * py - 1;
        // A start on or inside the ellipse yields no point.
        if (f <= 0) return null;
        var ea = qx * qx + qy * qy; var eb = 2 * (px * qx + py * qy);
        var disc = eb * eb - 4 * ea * f;
        // The smaller root is the entry point, and the run stops 2px before it.
        if (disc > 0 && ea > 1e-12) { var t = (-eb - Math.Sqrt(disc)) / (2 * ea); if (t >= 0) limit = Math.Min(limit, t - 2); }
        // Each edge that the ray moves toward caps the run 2px inside the stage.
        if (ux > 1e-9) limit = Math.Min(limit, (vw - 2 - x) / ux);
        if (ux < -1e-9) limit = Math.Min(limit, (2 - x) / ux);
        if (uy > 1e-9) limit = Math.Min(limit, (vh - 2 - y) / uy);
        if (uy < -1e-9) limit = Math.Min(limit, (2 - y) / uy);
        if (limit < 3) return null;
        return (x + ux * limit, y + uy * limit);
    }

    static (Rect Rect, double T)? FirstCross((double X, double Y) a, (double X, double Y) b,
        IReadOnlyList<Rect> rects)
    {
        (Rect Rect, double T)? hit = null;
        foreach (var q in rects)
            if (Cross(a, b, q) is { } t && (hit is not { } h || t < h.T)) hit = (q, t);
        return hit;
    }

    static Rect? FirstHit((double X, double Y) a, (double X, double Y) b, IReadOnlyList<Rect> rects)
        => FirstCross(a, b, rects) is { } h ? h.Rect : null;

    /// <summary>Parametric (Liang-Barsky) clip: entry parameter of segment a->b into the rect,
    /// null when it misses.</summary>
    static double? Cross((double X, double Y) a, (double X, double Y) b, Rect q)
    {
        double t0 = 0, t1 = 1;
        bool Clip(double p, double c)
        {
            // A segment parallel to this side is kept only if it lies on the inside.
            if (Math.Abs(p) < 1e-12) return c >= 0;
            var t = c / p;
            if (p < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        // The result is the entry parameter in [0,1]. A segment that starts inside gives 0.
        return Clip(-dx, a.X - q.X) && Clip(dx, q.Right - a.X)
            && Clip(-dy, a.Y - q.Y) && Clip(dy, q.Bottom - a.Y) && t0 <= t1
                ? (double?)t0 : null;
    }

    static double Dist((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    static (double X, double Y) Norm(double x, double y)
    {
        var l = Math.Sqrt(x * x + y * y);
        return l < 1e-9 ? (0, 0) : (x / l, y / l);
    }

    /// <summary>Point at clockwise perimeter parameter <paramref name="t"/>, starting at the
    /// top-left corner; t is normalised into [0, perimeter).</summary>
    static (double X, double Y) PAt(Rect r, double t)
    {
        var w = r.W - 1; var h = r.H - 1; var perim = 2.0 * (w + h);
        // This wraps negative and oversized parameters.
        t = ((t % perim) + perim) % perim;
        if (t < w) return (r.X + t, r.Y);
        t -= w;
        if (t < h) return (r.X + w, r.Y + t);
        t -= h;
        if (t < w) return (r.X + w - t, r.Y + h);
        return (r.X, r.Y + h - (t - w));
    }

    static double TOf(Rect r, double x, double y)
    {
        var w = r.W - 1; var h = r.H - 1;
        // Each side is matched within half a pixel. Anything else is taken as the left side.
        if (Math.Abs(y - r.Y) < 0.5) return x - r.X;
        if (Math.Abs(x - (r.X + w)) < 0.5) return w + (y - r.Y);
        if (Math.Abs(y - (r.Y + h)) < 0.5) return w + h + (r.X + w - x);
        return 2 * w + h + (r.Y + h - y);
    }

    /// <summary>5px probes along <paramref name="r"/>'s drawn tail.</summary>
    public static IReadOnlyList<Rect> TailBites(Rect r, BubbleSpec s, int vw, int vh,
        IReadOnlyList<Rect>? avoid = null)
    {
        if (Tail(r, s, vw, vh, avoid) is not { } shape) return Array.Empty<Rect>();
        var probes = new List<Rect>();
        // One probe per ~4px of drawn spine, so a long tail reserves every pixel it paints.
        for (var i = 0; i + 1 < shape.Spine.Count; i++)
        {
            var (ax, ay) = shape.Spine[i]; var (bx, by) = shape.Spine[i + 1];
            // Example: a 20px segment gets 5 probes, each 5px square, centred at its 4px marks.
            var n = Math.Max(1, (int)(Dist(shape.Spine[i], shape.Spine[i + 1]) / 4));
            for (var k = 1; k <= n; k++)
                probes.Add(new Rect((int)Math.Round(ax + (bx - ax) * k / n) - 2,
                    (int)Math.Round(ay + (by - ay) * k / n) - 2, 5, 5));
        }
        return probes;
    }
}
