/*
 * Parses a scene draw list into DrawOp records, evaluates those records against the world into
 * concrete marks with a text signature, and paints marks onto a Raster. Parse runs on static scene
 * data, Resolve runs with a script scope, and Paint only reads the finished marks. Each argument
 * helper (Num, Str, Pt, Color, Bool) accepts either a literal or a script expression and evaluates
 * the latter through Scripting. Every evaluation carries a Site naming the owner, the op index and
 * the argument key. Circles are expanded into polygons, so Paint has no circle case.
 */
using System;
using System.Collections.Generic;
using Cel;
using SceneMaker;
using World;

namespace GameRunner;

public static class DrawOps
{
    /// <summary>
    /// Order sets precedence: an item map holding several of these keys becomes one op of the first
    /// kind listed here.
    /// </summary>
    private static readonly string[] Kinds = { "rect", "line", "poly", "circle", "text" };

    public static bool IsText(string arg) => arg is "color" or "text" or "align";
    public static bool IsBool(string arg) => arg == "bold";

    public static IReadOnlyList<DrawOp> Parse(SceneValue v)
    {
        var ops = new List<DrawOp>();
        // A non-list yields no ops; items that are not maps, or that have no kind key with a map
        // body, are dropped silently.
        if (v.Kind != SceneValueKind.List) return ops;
        foreach (var item in v.AsList)
        {
            if (item.Kind != SceneValueKind.Map) continue;
            var m = item.AsMap;
            foreach (var kind in Kinds)
            {
                if (m.TryGetValue(kind, out var body) && body.Kind == SceneValueKind.Map)
                {
                    // for and if are read from the item map beside the kind key, not from inside
                    // the body passed as Args.
                    ops.Add(new DrawOp(kind, Opt(m, "for"), Opt(m, "if"), body.AsMap));
                    break;
                }
            }
        }
        return ops;
    }

    public static (IReadOnlyList<Mark> Marks, string Sig) Resolve(
        World.World world, IReadOnlyList<DrawOp> ops,
        IReadOnlyDictionary<string, CelValue> scope, string owner)
    {
        var marks = new List<Mark>();
        var sig = new System.Text.StringBuilder();
        for (var o = 0; o < ops.Count; o++)
        {
            var op = ops[o];
            // Every iteration of a for-op reports under the same site index o, the op's position
            // in the list.
            var opSite = new Site(owner, "draw", "", o);
            if (op.For == null)
            {
                Add(world, op, scope, marks, sig, opSite);
                continue;
            }
            // Each item gets its own scope copy with it and i bound, and the op's if is evaluated
            // per item inside Add.
            var items = Scripting.List(world, op.For, scope, opSite.Leaf("for"));
            for (var i = 0; i < items.Count; i++)
            {
                var each = Extend(scope, It(world, items[i]), i);
                Add(world, op, each, marks, sig, opSite);
            }
        }
        return (marks, sig.ToString());
    }

    /// <summary>
    /// The offset is added to every point; rect and text positions are rounded to whole pixels,
    /// while line and poly points stay fractional. Marks of any other kind are skipped.
    /// </summary>
    public static void Paint(Raster r, IReadOnlyList<Mark> marks, int ox = 0, int oy = 0)
    {
        foreach (var mark in marks)
        {
            switch (mark.Kind)
            {
                case "rect":
                {
                    var (x, y) = mark.Pts[0];
                    var (w, h) = mark.Pts[1];
                    r.Fill(Px(x) + ox, Px(y) + oy, Px(w), Px(h), mark.Color);
                    break;
                }
                case "line":
                {
                    var (x0, y0) = mark.Pts[0];
                    var (x1, y1) = mark.Pts[1];
                    r.Line(x0 + ox, y0 + oy, x1 + ox, y1 + oy, mark.Color, mark.Size);
                    break;
                }
                case "poly":
                {
                    var pts = new List<(double, double)>(mark.Pts.Count);
                    foreach (var (x, y) in mark.Pts)
                        pts.Add((x + ox, y + oy));
                    r.FillPoly(pts, mark.Color);
                    break;
                }
                case "text":
                {
                    var (x, y) = mark.Pts[0];
                    var left = Px(x) + ox;
                    var width = Raster.Measure(mark.Text, (int)mark.Size, mark.Bold);
                    // The anchor x is the center or right edge: a 40-pixel-wide string at x=100
                    // starts at 80 when centered and at 60 when right-aligned.
                    if (mark.Align == "center") left -= width / 2;
                    else if (mark.Align == "right") left -= width;
                    r.Text(mark.Text, left, Px(y) + oy, (int)mark.Size, mark.Color, mark.Bold);
                    break;
                }
            }
        }
    }

    private static void Add(World.World world, DrawOp op,
        IReadOnlyDictionary<string, CelValue> scope, List<Mark> marks,
        System.Text.StringBuilder sig, Site site)
    {
        if (op.If != null && !Scripting.Cond(world, op.If, scope, site.Leaf("if"))) return;
        var mark = One(world, op.Kind, op.Args, scope, site);
        if (mark == null) return;
        marks.Add(mark);
        // Each mark appends kind, its x,y pairs, then |text|size|r,g,b,a and optional align and
        // bold parts, ending with ';', so two frames yield equal signatures only when every mark
        // agrees in these fields.
        sig.Append(mark.Kind);
        // "0.#" keeps at most one decimal, so 1.04 and 0.96 both print as "1" and differences that
        // small leave the signature unchanged.
        foreach (var (x, y) in mark.Pts)
            sig.Append(',').Append(x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
               .Append(',').Append(y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        sig.Append('|').Append(mark.Text).Append('|')
           .Append(mark.Size.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
           .Append('|').Append(mark.Color.R).Append(',').Append(mark.Color.G).Append(',')
           .Append(mark.Color.B).Append(',').Append(mark.Color.A);
        // Default left alignment and non-bold add nothing, so only non-default values lengthen the
        // signature.
        if (mark.Align != "left") sig.Append("|align=").Append(mark.Align);
        if (mark.Bold) sig.Append("|bold");
        sig.Append(';');
    }

    private static Mark? One(World.World w, string kind, IReadOnlyDictionary<string, SceneValue> m,
        IReadOnlyDictionary<string, CelValue> s, Site site)
    {
        // Defaults when a key is absent: points (0,0), line width 1, circle radius 4, text scale
        // 2, shape colour Legend, text colour Ink.
        return kind switch
        {
            "rect" => new Mark("rect", new[] { Pt(w, m, "at", s, site), Pt(w, m, "size", s, site) },
                               "", 0, Color(w, m, s, Palette.Legend, site), "left", false),
            "line" => new Mark("line", new[] { Pt(w, m, "from", s, site), Pt(w, m, "to", s, site) },
                               "", Num(w, m, "width", 1, s, site), Color(w, m, s, Palette.Legend, site),
                               "left", false),
            "poly" => new Mark("poly", PtList(w, m, s, site), "", 0,
                               Color(w, m, s, Palette.Legend, site), "left", false),
            "circle" => new Mark("poly", Ring(Pt(w, m, "at", s, site), Num(w, m, "r", 4, s, site)),
                                 "", 0, Color(w, m, s, Palette.Legend, site), "left", false),
            "text" => new Mark("text", new[] { Pt(w, m, "at", s, site) },
                               Str(w, Get(m, "text"), s, site.Leaf("text")),
                               Num(w, m, "scale", 2, s, site),
                               Color(w, m, s, Palette.Ink, site),
                               Align(w, m, s, site),
                               Bool(w, m, "bold", s, site)),
            _ => null
        };
    }

    private static string Align(World.World w, IReadOnlyDictionary<string, SceneValue> m,
        IReadOnlyDictionary<string, CelValue> s, Site site)
    {
        // Case and surrounding spaces are ignored, and anything other than center or right,
        // including a missing key, becomes left.
        var a = Str(w, Get(m, "align"), s, site.Leaf("align")).Trim().ToLowerInvariant();
        return a is "center" or "right" ? a : "left";
    }

    private static bool Bool(World.World w, IReadOnlyDictionary<string, SceneValue> m,
        string key, IReadOnlyDictionary<string, CelValue> s, Site site)
    {
        // A missing key is false; a literal bool is used as is, a script expression is evaluated
        // as a condition, and any other value is true only if its text is "true" ignoring case.
        if (!m.TryGetValue(key, out var value)) return false;
        if (value.Kind == SceneValueKind.Bool) return value.AsBool;
        if (ScriptSource.TryCel(value, out var cel))
            return Scripting.Cond(w, cel, s, site.Leaf(key));
        return Str(w, value, s, site.Leaf(key)).Trim()
            .Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<(double X, double Y)> Ring((double X, double Y) c, double r)
    {
        // The point count is twice the radius, truncated, then clamped to 8..48: r=4 gives 8
        // points, r=10 gives 20, r=30 gives 48.
        var n = Math.Clamp((int)(r * 2), 8, 48);
        var pts = new (double X, double Y)[n];
        for (var i = 0; i < n; i++)
        {
            var a = (double)i * 3.141592653589793 * 2 / n;
            pts[i] = (c.X + Math.Cos(a) * r, c.Y + Math.Sin(a) * r);
        }
        return pts;
    }

    private static double Num(World.World w, IReadOnlyDictionary<string, SceneValue> m,
        string key, double fallback, IReadOnlyDictionary<string, CelValue> s, Site site)
        => m.TryGetValue(key, out var v) ? Num(w, v, s, site.Leaf(key), fallback) : fallback;

    /// <summary>
    /// Numbers are used directly, while strings and maps are scored as script expressions; a null
    /// or other kind gives the fallback, 0 unless a caller passes one.
    /// </summary>
    private static double Num(World.World w, SceneValue? v, IReadOnlyDictionary<string, CelValue> s,
        Site site, double fallback = 0)
        => v?.Kind switch
        {
            SceneValueKind.Number => v.AsNumber,
            SceneValueKind.String => Scripting.Score(w, v.AsString, s, site),
            SceneValueKind.Map => Scripting.Score(w, ScriptSource.Text(v), s, site),
            _ => fallback
        };

    private static (double X, double Y) Pt(World.World w, IReadOnlyDictionary<string, SceneValue> m,
        string key, IReadOnlyDictionary<string, CelValue> s, Site site)
        => !m.TryGetValue(key, out var v) ? default : Pt(w, v, s, site, key);

    private static (double X, double Y) Pt(World.World w, SceneValue? v,
        IReadOnlyDictionary<string, CelValue> s, Site site, string key, int at = 0)
    {
        // Anything but a list of at least two entries becomes (0,0), and extra entries past the
        // second are ignored.
        if (v == null || v.Kind != SceneValueKind.List || v.AsList.Count < 2) return default;
        return (Num(w, v.AsList[0], s, site.Leaf(key, at)), Num(w, v.AsList[1], s, site.Leaf(key, at + 1)));
    }

    private static IReadOnlyList<(double X, double Y)> PtList(World.World w,
        IReadOnlyDictionary<string, SceneValue> m, IReadOnlyDictionary<string, CelValue> s, Site site)
    {
        if (!m.TryGetValue("points", out var v) || v.Kind != SceneValueKind.List)
            return Array.Empty<(double, double)>();
        var pts = new List<(double, double)>(v.AsList.Count);
        // Passing i*2 gives the coordinates flat site indices across the list, so the third
        // point's x reports as index 4 and its y as index 5.
        for (var i = 0; i < v.AsList.Count; i++)
            pts.Add(Pt(w, v.AsList[i], s, site, "points", i * 2));
        return pts;
    }

    private static string Str(World.World w, SceneValue? v, IReadOnlyDictionary<string, CelValue> s,
        Site site)
    {
        // A script expression is wrapped in {{ }} and rendered as text; plain text is rendered
        // only if it contains a template marker, and a null value gives "".
        if (v != null && ScriptSource.TryCel(v, out var cel))
            return Scripting.Render(w, "{{" + cel + "}}", s, site);
        var text = v == null ? "" : ScriptSource.Text(v);
        return text.Contains("{{") ? Scripting.Render(w, text, s, site) : text;
    }

    private static Rgba Color(World.World w, IReadOnlyDictionary<string, SceneValue> m,
        IReadOnlyDictionary<string, CelValue> s, Rgba fallback, Site site)
    {
        var hex = Str(w, Get(m, "color"), s, site.Leaf("color"));
        // An empty colour string uses the per-kind fallback, and Hex falls back again when the
        // text fails to parse.
        return hex.Length == 0 ? fallback : Hex(hex, fallback);
    }

    public static Rgba Hex(string hex, Rgba fallback)
    {
        try
        {
            // Channels from the parsed colour are scaled by 255 and rounded half to even, so 0.5
            // becomes 128.
            var c = ColorDef.FromHex(hex);
            return new Rgba(
                (byte)Math.Round(c.R * 255), (byte)Math.Round(c.G * 255),
                (byte)Math.Round(c.B * 255), (byte)Math.Round(c.A * 255));
        }
        catch (SceneLoadException) { return fallback; }
    }

    private static SceneValue? Get(IReadOnlyDictionary<string, SceneValue> m, string key)
        => m.TryGetValue(key, out var v) ? v : null;

    private static string? Opt(IReadOnlyDictionary<string, SceneValue> m, string key)
        => m.TryGetValue(key, out var v) ? ScriptSource.Text(v) is { Length: > 0 } t ? t : null
            : null;

    // Shadow the scope's `it` (scalar or ref) and `i`.
    private static IReadOnlyDictionary<string, CelValue> Extend(
        IReadOnlyDictionary<string, CelValue> scope, CelValue it, int i)
    {
        // Copying instead of mutating keeps the caller's scope, which later ops and iterations
        // reuse, free of it and i.
        var d = new Dictionary<string, CelValue>(scope.Count + 2);
        foreach (var kv in scope) d[kv.Key] = kv.Value;
        d["it"] = it;
        d["i"] = CelValue.FromNumber(i);
        return d;
    }

    public static CelValue It(World.World world, CelValue item)
    {
        // Only a string that names a live entity is turned into a reference; other strings and all
        // other kinds pass through unchanged.
        if (item.Kind != CelKind.String) return item;
        var e = world.Get(item.String);
        return e == null ? item : Scripting.Ref(e);
    }

    /// <summary>
    /// Math.Round defaults to half-to-even, so 2.5 maps to pixel 2 and 3.5 to pixel 4.
    /// </summary>
    private static int Px(double v) => (int)Math.Round(v);
}

/// <summary>
/// One parsed draw entry: its kind key, optional for-list and if-condition expression texts, and
/// the raw argument map that is evaluated again on each Resolve.
/// </summary>
public sealed class DrawOp(string kind, string? forExpr, string? cond, IReadOnlyDictionary<string, SceneValue> args)
{
    public string Kind { get; } = kind;
    public string? For { get; } = forExpr;
    public string? If { get; } = cond;
    public IReadOnlyDictionary<string, SceneValue> Args { get; } = args;
}
