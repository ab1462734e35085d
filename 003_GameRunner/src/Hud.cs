/*
 * Builds heads-up panels from "hud" components on spawned entity definitions and draws them.
 * Panels walks every spawn's prefab and its child definitions to collect the panel specs. Tick
 * evaluates each panel's condition, row templates, draw ops and roster meters against the world,
 * producing frames. Draw lays those frames out on a Raster: roster frames become portrait cards
 * across the top, bottom-anchored frames stack upward from a given edge, and the rest stack down
 * the left, right or top.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameRunner;

public static class Hud {
    /// <summary>
    /// Scale is the text scale for body lines, while titles draw at scale 1. Pad is inner padding,
    /// and Margin is the spacing from the screen edge and between stacked panels. The cell limits
    /// cap wrapped line length in characters for side panels and for wide (top or bottom) panels.
    /// </summary>
    const int Scale = 2;
    const int Pad = 8;
    const int Margin = 8;
    const int SideMaxCells = 36;
    const int WideMaxCells = 80;

    /// <summary>
    /// Only spawns whose prefab exists in the prefab defs contribute. Panels come out in spawn
    /// order, with each definition before its children.
    /// </summary>
    public static IReadOnlyList<HudPanel> Panels(World.World world) {
        List<HudPanel> panels = new();
        foreach (World.SpawnRecord spawn in world.Spawns) {
            if (world.Prefabs.Defs.TryGetValue(spawn.Prefab, out SceneMaker.EntityDef def)) {
                Collect(world, def, spawn.Id, panels);
            }
        }
        return panels;
    }

    /// <summary>
    /// Recurses depth-first, looking each child up by its own definition Id rather than the spawn
    /// id. A hidden or missing entity drops only its own panel, never its children's.
    /// </summary>
    static void Collect(World.World world, SceneMaker.EntityDef def, string id, List<HudPanel> panels) {
        if (def.Components.TryGetValue("hud", out SceneMaker.SceneValue hud)) {
            World.Entity? entity = world.Get(id);
            if (entity != null && !entity.Hidden && FromDef(id, hud) is { } panel) panels.Add(panel);
        }
        foreach (SceneMaker.EntityDef child in def.Children) Collect(world, child, child.Id, panels);
    }

    /// <summary>
    /// Returns null when the hud value is not a map; any other malformed field falls back to a
    /// default.
    /// </summary>
    static HudPanel? FromDef(string id, SceneMaker.SceneValue value) {
        if (value.Kind != SceneMaker.SceneValueKind.Map) return null;
        IReadOnlyDictionary<string, SceneMaker.SceneValue> map = value.AsMap;
        // Anchor matching ignores case and surrounding spaces, and anything unrecognised,
        // including a missing key, becomes "right".
        string anchor = Str(map, "anchor").Trim().ToLowerInvariant() switch {
            "left" => "left",
            "top" => "top",
            "bottom" => "bottom",
            _ => "right"
        };
        string cond = Str(map, "if");
        IReadOnlyList<DrawOp> ops = map.TryGetValue("draw", out SceneMaker.SceneValue draw)
            ? DrawOps.Parse(draw) : Array.Empty<DrawOp>();
        double w = 0;
        double h = 0;
        // Size must be a list of at least two entries, and non-numeric entries read as 0.
        if (map.TryGetValue("size", out SceneMaker.SceneValue sizeValue) &&
            sizeValue.Kind == SceneMaker.SceneValueKind.List && sizeValue.AsList.Count >= 2) {
            w = sizeValue.AsList[0].NumberOr(0);
            h = sizeValue.AsList[1].NumberOr(0);
        }
        // A draw area under 1 pixel in either direction discards the draw ops, so such a panel
        // shows only text.
        if (w < 1 || h < 1) ops = Array.Empty<DrawOp>();
        // An empty condition is stored as null. The draw size is rounded to whole pixels, e.g.
        // [40.6, 12.2] gives 41 by 12.
        return new HudPanel(id, anchor, Str(map, "title"), cond.Length == 0 ? null : cond,
            ParseRows(map), ops, (int)Math.Round(w), (int)Math.Round(h), List(map, "roster"), Str(map, "meter"));
    }

    static string Str(IReadOnlyDictionary<string, SceneMaker.SceneValue> m, string key) =>
        m.TryGetValue(key, out SceneMaker.SceneValue v) ? World.ScriptSource.Text(v, "") : "";

    static IReadOnlyList<string> List(IReadOnlyDictionary<string, SceneMaker.SceneValue> m, string key) =>
        m.TryGetValue(key, out SceneMaker.SceneValue v) && v.Kind == SceneMaker.SceneValueKind.List
            ? v.AsList.Select(x => x.StringOr("")).ToList() : Array.Empty<string>();

    /// <summary>
    /// Plain strings and script sources become rows without a "for". Map rows keep their "for" and
    /// "text", and items of any other kind are skipped. A missing or non-list "rows" yields no
    /// rows.
    /// </summary>
    static IReadOnlyList<HudRow> ParseRows(IReadOnlyDictionary<string, SceneMaker.SceneValue> m) {
        List<HudRow> rows = new();
        if (!m.TryGetValue("rows", out SceneMaker.SceneValue value) || value.Kind != SceneMaker.SceneValueKind.List) return rows;
        foreach (SceneMaker.SceneValue item in value.AsList) {
            if (item.Kind == SceneMaker.SceneValueKind.String || IsSource(item)) rows.Add(new HudRow(null, World.ScriptSource.Text(item, "")));
            else if (item.Kind == SceneMaker.SceneValueKind.Map) {
                IReadOnlyDictionary<string, SceneMaker.SceneValue> row = item.AsMap;
                string forCel = Str(row, "for");
                rows.Add(new HudRow(forCel.Length == 0 ? null : forCel, Str(row, "text")));
            }
        }
        return rows;
    }
    /// <summary>
    /// A map counts as a script source, not a row map, when it carries a "$cel" or "$template" key.
    /// </summary>
    static bool IsSource(SceneMaker.SceneValue value) => value.Kind == SceneMaker.SceneValueKind.Map &&
        (value.AsMap.ContainsKey("$cel") || value.AsMap.ContainsKey("$template"));

    /// <summary>
    /// Panels are rebuilt from definitions on every call, so component or visibility changes show
    /// on the next tick. A panel whose condition fails produces no frame at all.
    /// </summary>
    public static IReadOnlyList<HudPanelFrame> Tick(World.World world) {
        IReadOnlyList<HudPanel> panels = Panels(world);
        List<HudPanelFrame> frames = new(panels.Count);
        IReadOnlyDictionary<string, Cel.CelValue> scope = World.Scripting.EmptyScope;
        foreach (HudPanel panel in panels) {
            if (!World.Scripting.Cond(world, panel.Cond, scope, new World.Site(panel.Id, "hud", "cond"))) continue;
            List<string> lines = new();
            for (int i = 0; i < panel.Rows.Count; i++) {
                HudRow row = panel.Rows[i];
                World.Site site = new(panel.Id, "hud", "row", i);
                // Each row's Site carries its index, and the "for" expression reuses that site
                // with a "for" leaf.
                if (row.For == null) lines.Add(World.Scripting.Render(world, row.Text, scope, site));
                else
                    foreach (Cel.CelValue item in World.Scripting.List(world, row.For, scope, site.Leaf("for")))
                        lines.Add(World.Scripting.Render(world, row.Text, new Dictionary<string, Cel.CelValue> { ["it"] = DrawOps.It(world, item) }, site));
            }
            IReadOnlyList<Mark> marks = DrawOps.Resolve(world, panel.Ops, scope, panel.Id).Marks;
            frames.Add(new HudPanelFrame(panel.Anchor, panel.Title, lines, marks, panel.DrawW, panel.DrawH, Actors(world, panel)));
        }
        return frames;
    }

    /// <summary>
    /// Makes one card per roster entry in roster order, even when the id resolves to no entity.
    /// Such a card has an empty id, portrait and mood, the name "—", and no meter.
    /// </summary>
    static IReadOnlyList<HudActorFrame> Actors(World.World world, HudPanel panel) {
        List<HudActorFrame> actors = new(panel.Roster.Count);
        World.Site site = new(panel.Id, "hud", "meter");
        for (int i = 0; i < panel.Roster.Count; i++) {
            World.Entity? entity = world.Get(panel.Roster[i]);
            bool player = entity != null && entity.Id == world.Player?.Id;
            // The player shows as "YOU"; other entities show their Name, or their Id when the name
            // is empty.
            string name = entity == null ? "—" : player ? "YOU" : entity.Name.Length > 0 ? entity.Name : entity.Id;
            // The meter script sees the entity as "it" and its roster position as "i". Its score
            // is clamped to 0..1, so 1.4 becomes 1.
            double? meter = panel.Meter.Length == 0 || entity == null ? null :
                Math.Clamp(World.Scripting.Score(world, panel.Meter, new Dictionary<string, Cel.CelValue> {
                    ["it"] = World.Scripting.Ref(entity), ["i"] = Cel.CelValue.FromNumber(i) }, site), 0, 1);
            actors.Add(new HudActorFrame(entity?.Id ?? "", name, entity?.Portrait ?? "",
                entity == null ? "" : Look.Mood(entity, world.Time), meter, player));
        }
        return actors;
    }

    /// <summary>
    /// rightX and leftX are running y offsets for the right and left columns, both starting at top,
    /// while topY starts at 8. Any frame with roster actors is drawn as cards whatever its anchor.
    /// Bottom frames are deferred and stacked upward from bottom afterwards, so the first one is
    /// lowest.
    /// </summary>
    public static void Draw(Raster r, IReadOnlyList<HudPanelFrame> frames, int top, int bottom,
        Func<string, UiImage>? image = null, Func<string, Rgba?>? cast = null, List<HudActorHit>? hits = null,
        string addressed = "") {
        int rightX = top;
        int leftX = top;
        int topY = 8;
        List<HudPanelFrame> wide = new();
        foreach (HudPanelFrame f in frames) {
            if (f.Actors.Count > 0) DrawActors(r, f.Actors, image, cast, hits, addressed);
            else if (f.Anchor == "bottom") wide.Add(f);
            else {
                (int w, int h, IReadOnlyList<string> lines) = Size(f, r.W);
                int x = f.Anchor switch { "left" => Margin, "top" => (r.W - w) / 2, _ => r.W - w - Margin };
                int y = f.Anchor switch { "left" => leftX, "top" => topY, _ => rightX };
                DrawPanel(r, f, x, y, w, h, lines);
                // Each placed panel pushes the next one in its column down by its height plus
                // Margin.
                if (f.Anchor == "left") leftX += h + Margin;
                else if (f.Anchor == "top") topY += h + Margin;
                else rightX += h + Margin;
            }
        }
        int by = bottom;
        foreach (HudPanelFrame f in wide) {
            (int w, int h, IReadOnlyList<string> lines) = Size(f, r.W);
            by -= h + Margin;
            DrawPanel(r, f, (r.W - w) / 2, by, w, h, lines);
        }
    }

    /// <summary>
    /// Columns are at least half the actor count rounded up, so there are never more than two rows,
    /// and at most the actor count. For example, width 320 with 5 actors gives available 304, rows
    /// 3 and 305/45 = 6, so 5 columns; the card width is min(44, 300/5) = 44 with a 38-pixel
    /// portrait. At width 100 the same five actors get 3 columns of 27 pixels each.
    /// </summary>
    static void DrawActors(Raster r, IReadOnlyList<HudActorFrame> actors, Func<string, UiImage>? image, Func<string, Rgba?>? cast,
        List<HudActorHit>? hits, string addressed) {
        if (actors.Count == 0) return;
        int available = r.W - 2 * 8;
        int rows = (actors.Count + 1) / 2;
        int columns = Math.Min(actors.Count, Math.Max(rows, (available + 1) / 45));
        int width = Math.Min(44, (available - (columns - 1)) / columns);
        int portrait = width - 2 * 3;
        // If any card has a meter, every card is 5 pixels taller so all cards keep the same
        // height.
        bool meters = actors.Any(a => a.Meter.HasValue);
        int height = portrait + 15 + (meters ? 8 : 3);
        for (int index = 0; index < actors.Count; index++) {
            HudActorFrame actor = actors[index];
            int row = index / columns;
            int column = index % columns;
            // A short last row is centred on its own width, with 1-pixel gaps between cards.
            int count = Math.Min(columns, actors.Count - row * columns);
            int rowWidth = count * width + (count - 1);
            Rect card = new((r.W - rowWidth) / 2 + column * (width + 1), 1 + row * (height + 1), width, height);
            bool hasActor = actor.Id.Length > 0;
            r.Fill(card, new Rgba(8, 10, 14, 225));
            Rgba color = cast?.Invoke(actor.Id) ?? Palette.Cast(actor.Id);
            // Empty cards get a grey edge and the addressed actor's card is edged in its cast
            // colour.
            Border(r, card, !hasActor ? new Rgba(40, 44, 50, 255) :
                actor.Id == addressed ? color : Palette.ButtonEdge);
            string name = FitSmall(actor.Name, card.W - 4);
            r.TextSmall(name, card.CenterX - Raster.MeasureSmall(name) / 2, card.Y + 2, hasActor ? color : Palette.Faint);
            Rect face = new(card.CenterX - portrait / 2, card.Y + 15, portrait, portrait);
            UiImage? artwork = Portrait(actor, image);
            if (artwork != null) r.Blit(artwork, face);
            else Silhouette(r, face, actor.Player ? Palette.Muted : new Rgba(45, 48, 54, 255));
            if (meters) Meter(r, new Rect(face.X, face.Bottom + 2, portrait, 3), actor.Meter);
            // Only non-player cards with an entity become hit targets, each covering its whole
            // card.
            if (hasActor && !actor.Player) hits?.Add(new HudActorHit(actor.Id, card));
        }
    }

    /// <summary>
    /// If the mood-specific image is missing and the portrait is dynamic, the lookup retries with
    /// the "composed" mood.
    /// </summary>
    static UiImage? Portrait(HudActorFrame actor, Func<string, UiImage>? image) {
        if (actor.Portrait.Length == 0 || image == null) return null;
        string key = PortraitAssets.Resolve(actor.Portrait, actor.Mood);
        UiImage? value = image(key);
        return value != null || !PortraitAssets.Dynamic(actor.Portrait) || actor.Mood == "composed"
            ? value : image(PortraitAssets.Resolve(actor.Portrait, "composed"));
    }

    static void Border(Raster r, Rect q, Rgba c) {
        r.Fill(q.X, q.Y, q.W, 1, c); r.Fill(q.X, q.Bottom - 1, q.W, 1, c);
        r.Fill(q.X, q.Y, 1, q.H, c); r.Fill(q.Right - 1, q.Y, 1, q.H, c);
    }

    /// <summary>
    /// Draws a square head of at least 6 pixels over a body twice as wide that starts one
    /// head-height down.
    /// </summary>
    static void Silhouette(Raster r, Rect q, Rgba c) {
        int diameter = Math.Max(6, Math.Min(q.W, q.H) / 2);
        r.Fill(q.CenterX - diameter / 2, q.Y + 2, diameter, diameter, c);
        r.Fill(q.CenterX - diameter, q.Y + diameter, diameter * 2, Math.Max(1, q.H - diameter), c);
    }

    /// <summary>
    /// Without a value the bar is flat grey. With one, it shows the full gradient plus a marker 3
    /// pixels wide and 2 taller than the bar; 0.25 on a 38-pixel bar marks offset 9.
    /// </summary>
    static void Meter(Raster r, Rect q, double? value) {
        for (int i = 0; i < q.W; i++) {
            double position = q.W <= 1 ? 0.5 : i / (double)(q.W - 1);
            r.Fill(q.X + i, q.Y, 1, q.H, value.HasValue ? MeterColor(position) : new Rgba(38, 40, 44, 255));
        }
        if (value is not { } amount) return;
        int x = q.X + (int)Math.Round(amount * (q.W - 1));
        r.Fill(x - 1, q.Y - 1, 3, q.H + 2, Palette.Outline);
        r.Fill(x, q.Y - 1, 1, q.H + 2, MeterColor(amount));
    }

    /// <summary>
    /// Blends in two linear halves, from blue at 0 to grey at 0.5 to red at 1, rescaling each half
    /// to 0..1 first.
    /// </summary>
    static Rgba MeterColor(double t) {
        Rgba from = t <= 0.5 ? new Rgba(45, 120, 235, 255) : new Rgba(145, 145, 150, 255);
        Rgba to = t <= 0.5 ? new Rgba(145, 145, 150, 255) : new Rgba(225, 65, 55, 255);
        double local = t <= 0.5 ? t * 2 : (t - 0.5) * 2;
        return new Rgba((byte)Math.Round(from.R + (to.R - from.R) * local),
            (byte)Math.Round(from.G + (to.G - from.G) * local), (byte)Math.Round(from.B + (to.B - from.B) * local), 255);
    }

    /// <summary>
    /// Drops trailing characters until the text fits, possibly leaving an empty string.
    /// </summary>
    static string FitSmall(string text, int w) {
        while (text.Length > 0 && Raster.MeasureSmall(text) > w) text = text[..^1];
        return text;
    }

    /// <summary>
    /// Width is the widest of the padded title at scale 1, any wrapped line and the draw area, plus
    /// padding. Height stacks the wrapped lines, draw area, padding and title strip. The wrapped
    /// lines are returned so DrawPanel draws exactly what was measured.
    /// </summary>
    static (int W, int H, IReadOnlyList<string> Lines) Size(HudPanelFrame f, int viewportW) {
        List<string> lines = new();
        int cells = MaxCells(f, viewportW);
        foreach (string line in f.Lines) foreach (string part in Unifont.Wrap(line, cells)) lines.Add(part);
        int innerW = f.Title.Length > 0 ? Raster.Measure(f.Title, 1) + 2 * Pad : 0;
        foreach (string line in lines) innerW = Math.Max(innerW, Raster.Measure(line, Scale));
        innerW = Math.Max(innerW, f.DrawW);
        int titleH = f.Title.Length > 0 ? Raster.LineHeight(1) / 2 + 1 : 0;
        return (innerW + 2 * Pad, lines.Count * Raster.LineHeight(Scale) + f.DrawH + 2 * Pad + titleH, lines);
    }

    static int MaxCells(HudPanelFrame f, int viewportW) {
        // Wide panels wrap at up to 80 cells and side panels at 36. Both are limited by how many
        // characters fit inside the margins and padding, but never fewer than 8.
        int anchor = f.Anchor == "top" || f.Anchor == "bottom" ? WideMaxCells : SideMaxCells;
        int viewport = Math.Max(8, (viewportW - 2 * Margin - 2 * Pad) / Raster.CharWidth(Scale));
        return Math.Min(anchor, viewport);
    }

    /// <summary>
    /// The title straddles the top edge: it is drawn titleH above y, between a 6-pixel stub and the
    /// remaining top line. Draw marks are painted directly below the last text line.
    /// </summary>
    static void DrawPanel(Raster r, HudPanelFrame f, int x, int y, int w, int h, IReadOnlyList<string> lines) {
        int titleH = f.Title.Length > 0 ? Raster.LineHeight(1) / 2 + 1 : 0;
        r.Fill(x, y, w, h, Palette.Shade);
        r.Fill(x, y + h - 1, w, 1, Palette.Legend);
        if (f.Title.Length > 0) {
            int title = Raster.Measure(f.Title, 1);
            r.Fill(x, y, 6, 1, Palette.Legend);
            r.Fill(x + Pad + title + 2, y, Math.Max(0, w - Pad - title - 2), 1, Palette.Legend);
            r.Text(f.Title, x + Pad, y - titleH, 1, Palette.Legend);
        } else r.Fill(x, y, w, 1, Palette.Legend);
        int cy = y + Pad + titleH;
        foreach (string line in lines) {
            r.Text(line, x + Pad, cy, Scale, Palette.Ink);
            cy += Raster.LineHeight(Scale);
        }
        DrawOps.Paint(r, f.Marks, x + Pad, cy);
    }
}
