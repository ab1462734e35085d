/*
 * Turns a canvas component from scene data into a sized, optionally conditional list of draw
 * operations, and evaluates it into marks for one frame. Defs walks every spawn's prefab tree and
 * builds a CanvasDef for each live entity that carries a canvas map. Frame then checks the canvas
 * condition and hands the operations to DrawOps.Resolve, with a scope that binds actor and player.
 * The returned signature joins size, background and repeat flag with the marks' own signature, so
 * any change in one of them changes the string.
 */
using System;
using System.Collections.Generic;
using Cel;
using World;

namespace GameRunner;

public sealed class CanvasDef
{
    public CanvasDef(string id, int w, int h, Rgba bg, string? cond,
        IReadOnlyList<DrawOp> ops, bool repeat = false)
    {
        Id = id; W = w; H = h; Bg = bg; Cond = cond; Ops = ops; Repeat = repeat;
    }
    public string Id { get; }
    public int W { get; }
    public int H { get; }
    public Rgba Bg { get; }
    public string? Cond { get; }
    public IReadOnlyList<DrawOp> Ops { get; }
    public bool Repeat { get; }
}

public static class Canvas
{
    private const string Prefix = "canvas:";

    /// <summary>
    /// Strips the "canvas:" prefix with a case-sensitive ordinal match, returning null for a null
    /// name or one without the prefix; TextureKey(2, "sign") gives "canvas:2:sign", which maps back
    /// to "2:sign".
    /// </summary>
    public static string? TextureSource(string? name)
        => name?.StartsWith(Prefix, StringComparison.Ordinal) == true
            ? name[Prefix.Length..] : null;

    public static string TextureKey(int scene, string id) => $"{Prefix}{scene}:{id}";

    public static CanvasDef? MaterialSource(string? name,
        IReadOnlyDictionary<string, CanvasDef> defs)
    {
        var source = TextureSource(name);
        if (source == null) return null;
        // A missing definition throws instead of returning null, so a null result only ever means
        // the name was not a canvas reference at all.
        return defs.TryGetValue(source, out var def)
            ? def
            : throw new InvalidOperationException($"material canvas '{source}' is not on stage");
    }

    public static (IReadOnlyList<Mark> Marks, string Sig) Frame(World.World world, CanvasDef def)
    {
        // actor is an entity reference when the canvas id names a live entity and a bare id
        // otherwise; player falls back to an empty id when the world has no player.
        var scope = new Dictionary<string, CelValue>(2)
        {
            ["actor"] = world.Get(def.Id) is { } a
                ? Scripting.Ref(a) : Scripting.Id(def.Id),
            ["player"] = Scripting.Id(world.Player?.Id ?? "")
        };
        // A failed condition skips every draw operation, and the trailing "off" keeps this
        // signature distinct from one with drawn marks.
        if (!Scripting.Cond(world, def.Cond, scope, new Site(def.Id, "canvas", "cond", -1)))
            return (Array.Empty<Mark>(), $"{def.W}x{def.H}|{def.Bg}|{def.Repeat}|off");
        var (marks, sig) = DrawOps.Resolve(world, def.Ops, scope, def.Id);
        return (marks, $"{def.W}x{def.H}|{def.Bg}|{def.Repeat}|{sig}");
    }

    public static IReadOnlyList<CanvasDef> Defs(World.World world)
    {
        var defs = new List<CanvasDef>();
        foreach (var record in world.Spawns)
            if (world.Prefabs.Defs.TryGetValue(record.Prefab, out var def))
                Collect(world, def, record.Id, defs);
        return defs;
    }

    private static void Collect(World.World world, SceneMaker.EntityDef def, string id,
        List<CanvasDef> defs)
    {
        // Only entities present in the world contribute, and children are searched even when the
        // parent has no canvas, each under its own child id.
        if (def.Components.TryGetValue("canvas", out var v) && world.Get(id) != null
            && FromDef(id, v) is { } canvas)
            defs.Add(canvas);
        foreach (var child in def.Children)
            Collect(world, child, child.Id, defs);
    }

    private static CanvasDef? FromDef(string id, SceneMaker.SceneValue v)
    {
        if (v.Kind != SceneMaker.SceneValueKind.Map) return null;
        var m = v.AsMap;
        var w = 256.0;
        var h = 256.0;
        // Size needs a list of at least two entries, or both sides stay 256; an entry that is not
        // a number falls back to 256 on its own.
        if (m.TryGetValue("size", out var size) && size.Kind == SceneMaker.SceneValueKind.List
            && size.AsList.Count >= 2)
        {
            w = size.AsList[0].NumberOr(256);
            h = size.AsList[1].NumberOr(256);
        }
        var bg = m.TryGetValue("bg", out var bgv) ? DrawOps.Hex(bgv.StringOr(""), Palette.Black) : Palette.Black;
        var cond = m.TryGetValue("if", out var cv) ? ScriptSource.Text(cv) : "";
        var ops = m.TryGetValue("draw", out var dv) ? DrawOps.Parse(dv) : Array.Empty<DrawOp>();
        // The key's presence is tested first, so an absent repeat means false, while a present
        // non-boolean value is rejected.
        var repeat = m.TryGetValue("repeat", out var rv);
        if (repeat && rv.Kind != SceneMaker.SceneValueKind.Bool)
            throw new FormatException($"canvas '{id}' repeat must be a boolean");
        return new CanvasDef(id, Dim(w), Dim(h), bg, cond.Length == 0 ? null : cond, ops,
            repeat && rv!.AsBool);
    }

    /// <summary>
    /// Rounds and then clamps each side to 8..1024, so 3.4 becomes 8 and 2000 becomes 1024.
    /// </summary>
    private static int Dim(double v) => Math.Clamp((int)Math.Round(v), 8, 1024);
}
