using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GameRunner;

/// <summary>
/// Freeze a cartridge into the baked snapshot the headless renderer replays offline. The browser is given
/// this file and nothing else — no assets directory, no game source — so everything it needs goes in:
/// the raw assets, the sources, and the manifest itself.
///
/// Baking plays the cartridge, because a snapshot is not the manifest's content. It is the manifest running
/// against a brain, and that running is state. The brain is served offline, so the playback is deterministic.
/// The file is per cartridge, not per machine.
/// </summary>
public static class Freeze
{
    // One beat of engine time. Pinning it pins when frames come due, so the file reproduces.
    private const int BeatTicks = 20000;

    public static async Task<JsonObject> RunAsync(GameManifest game, FreezeScript script,
        IReadOnlyList<string> sources, IReadOnlyDictionary<string, byte[]> assets)
    {
        var doc = new JsonObject
        {
            ["id"] = game.Cartridge.Id,
            ["title"] = game.Title,
            ["boot"] = game.Boot,
            ["start"] = game.Start,
            ["sources"] = Strings(sources),
            ["assets"] = Assets(assets),
            ["cues"] = Strings(game.Cues.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList()),
            ["personas"] = Personas(game),
            ["actions"] = Actions(game),
            ["controls"] = Controls(game),
        };

        // An authored script replays what was asked. Without one, the cartridge is played cue by cue, in
        // sorted order, so a new cartridge bakes with nothing written down. The boot cue is left out.
        IReadOnlyList<SimStep> steps = script.Steps.Count > 0 ? script.Steps : Repertoire(game);

        var samples = new JsonArray();
        // This persists across every Settled call for the whole run. It maps each entity id to its
        // last emitted JSON, so the first sample reports every entity and later samples report
        // only differences.
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        var options = new SimOptions
        {
            Seed = script.Seed,
            Script = steps,
            BeatTicks = BeatTicks,
            Settled = (world, played, refused) => samples.Add(Sample(world, played, steps, refused, seen)),
        };

        // Offline services replay canned replies, which makes the brain deterministic for a given
        // seed and script.
        using var talky = TalkyLlm.TalkyGameServices.Offline(GameTalky.Options(game, "freeze"));
        var episode = await Simulator.RunAsync(game, talky, options).ConfigureAwait(false);

        // A script that did not finish yields no snapshot, not a partial one.
        if (samples.Count != steps.Count + 1)
        {
            // The log is decoded only to name the cue the run was waiting on. With no continuation
            // the message shows an empty cue.
            var stuck = World.EpisodeJsonl.Decode(episode).Continuation?.Cue ?? "";
            throw new InvalidOperationException(
                $"cartridge '{game.Cartridge.Id}' completed {Math.Max(0, samples.Count - 1)} of {steps.Count} scripted beats; active cue '{stuck}'");
        }

        // The replay block is added only after the completeness check, so a partial run never
        // produces a document.
        doc["replay"] = new JsonObject
        {
            ["seed"] = script.Seed,
            ["steps"] = Strings(steps.Select(s => s.ToString()).ToList()),
            ["events"] = Events(episode),
            // One record per beat: what the world showed then, and what changed since the last one shown.
            ["samples"] = samples,
        };
        return doc;
    }

    // Every cue the cartridge can declare, played once, in sorted order: the default when there is no script.
    private static IReadOnlyList<SimStep> Repertoire(GameManifest game) =>
        game.Cues.Keys.Where(c => !string.Equals(c, game.Boot, StringComparison.Ordinal))
            .OrderBy(c => c, StringComparer.Ordinal)
            .Select(c => new SimStep { Kind = "cue", Value = c })
            .ToList();

    // The personas a cartridge declares, with prompts and asks carried as digests rather than text.
    private static JsonArray Personas(GameManifest game)
    {
        var array = new JsonArray();
        // Ordinal sorting keeps the output byte-stable regardless of culture or insertion order.
        foreach (var kv in game.Personas.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            var item = new JsonObject
            {
                ["id"] = kv.Key,
                ["brain"] = kv.Value.Brain ?? "",
                ["prompt"] = Digest(kv.Value.Prompt),
            };
            if (kv.Value.Senses.Count > 0)
            {
                // Senses are emitted only when present, and sorted by id. Ask text is carried as a
                // digest, like prompts.
                item["senses"] = new JsonArray(kv.Value.Senses.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x =>
                    (JsonNode)new JsonObject
                    {
                        ["id"] = x.Key,
                        ["function"] = x.Value.Type.Function,
                        ["ask"] = Digest(x.Value.Ask),
                        ["options"] = Strings(x.Value.Options),
                    }).ToArray());
            }
            array.Add(item);
        }
        return array;
    }

    // Every action a cartridge declares, wherever it was declared: on a prefab every instance carries, or on
    // its one entity. An action carries its verb and label as well as its id.
    private static JsonArray Actions(GameManifest game)
    {
        void Walk(SceneMaker.EntityDef def, JsonArray list)
        {
            // Only entities with an actions component contribute, but children are walked either
            // way.
            if (def.Components.TryGetValue("actions", out var v))
                foreach (var a in World.ActionJson.List(v))
                    list.Add(One(def.Id, a));
            foreach (var child in def.Children)
                Walk(child, list);
        }
        JsonObject One(string owner, World.ActionSpec a) =>
            new()
            {
                ["owner"] = owner,
                ["id"] = a.Id,
                ["verb"] = a.Verb,
                ["label"] = a.Label,
                ["past"] = a.Past,
                ["on"] = a.On,
                ["reaction"] = a.IsReaction,
                ["formulas"] = Strings(Formulas(a)),
                // The result of carrying it out: the field each effect writes and how many values it takes,
                // not the formulas themselves.
                ["effects"] = new JsonArray(a.Effects.Select(d => (JsonNode)new JsonObject
                {
                    // Only the field name and argument count go out. The formulas themselves stay
                    // out of the file.
                    ["field"] = d.Wrote,
                    ["values"] = d.Args.Count,
                }).ToArray()),
            };
        // The formulas an action carries, named. The wire carries no formula, only which ones exist.
        IReadOnlyList<string> Formulas(World.ActionSpec a)
        {
            var names = new List<string>();
            if (a.Cond.Length > 0) names.Add("cond");
            if (a.Score.Length > 0) names.Add("score");
            if (a.Observable.Length > 0) names.Add("observable");
            // Role order comes from Subject.Roles, so formula names follow that order, not
            // alphabetical order.
            foreach (var role in World.Subject.Roles)
                if (a.React.Rule(role).Length > 0) names.Add("react." + role);
            return names;
        }

        var array = new JsonArray();
        // Prefab actions come first, owned by the entity id that declares them. Manifest-level
        // actions follow with an empty owner.
        foreach (var kv in game.Prefabs.Defs.OrderBy(k => k.Key, StringComparer.Ordinal))
            Walk(kv.Value, array);
        foreach (var kv in game.Actions.OrderBy(k => k.Key, StringComparer.Ordinal))
            array.Add(One("", kv.Value));
        return array;
    }

    // A control, in the shape the snapshot carries: what a button does, to what, and whether it is
    // conditional or its display is bound.
    private static JsonArray Controls(GameManifest game)
    {
        var array = new JsonArray();
        foreach (var c in game.Controls.OrderBy(c => c.Id, StringComparer.Ordinal))
            array.Add(new JsonObject
            {
                ["id"] = c.Id,
                ["kind"] = c.Kind.ToString(),
                ["verb"] = c.Verb,
                ["target"] = c.Target,
                ["field"] = c.Field,
                ["bound"] = c.Bind.Length > 0,
                ["conditional"] = c.Cond != null,
            });
        return array;
    }

    // The file inventory: what the browser loaded beside the cartridge, so the snapshot says exactly which
    // bytes produced the pixels. A cartridge with no assets says so with an empty list, not an absent field.
    private static JsonArray Assets(IReadOnlyDictionary<string, byte[]> assets)
    {
        var array = new JsonArray();
        // Each asset records its byte length beside a truncated digest, so a size change shows
        // even without comparing hashes.
        foreach (var kv in assets.OrderBy(k => k.Key, StringComparer.Ordinal))
            array.Add(new JsonObject { ["name"] = kv.Key, ["bytes"] = kv.Value.Length, ["sha256"] = Digest(kv.Value) });
        return array;
    }

    // What one beat showed: every canvas frame as it was drawn, the changed entities, and the Hud status
    // panels, as themselves rather than as the canvas frames they show up as.
    private static JsonObject Sample(World
            .World world, int played, IReadOnlyList<SimStep> steps, string refused, Dictionary<string, string> seen)
    {
        var canvases = new JsonArray();
        foreach (var def in Canvas.Defs(world))
        {
            var (marks, digest) = Canvas.Frame(world, def);
            // The canvas digest returned with the frame is stored as sig beside the marks drawn.
            canvases.Add(new JsonObject { ["id"] = def.Id, ["sig"] = digest, ["marks"] = Marks(marks) });
        }

        var panels = new JsonArray();
        // HUD panels are recorded as text and marks, not as canvas pixels.
        foreach (var panel in Hud.Tick(world))
            panels.Add(new JsonObject
            {
                ["anchor"] = panel.Anchor, ["title"] = panel.Title,
                ["lines"] = Strings(panel.Lines), ["marks"] = Marks(panel.Marks),
            });

        return new JsonObject
        {
            ["after"] = played == 0 ? "curtain" : steps[played - 1].ToString(),
            ["refused"] = refused,
            ["cue"] = world.PendingCue,
            ["changed"] = Entities(world, seen),
            ["hud"] = panels,
            ["canvas"] = canvases,
        };
    }

    // The entities that changed since the last sample, in the browser's own shape.
    private static JsonArray Entities(World.World world, Dictionary<string, string> seen)
    {
        var changed = new JsonArray();
        var standing = new HashSet<string>(StringComparer.Ordinal);
        // Entities are visited in id order, so changed lists are ordered the same on every
        // machine.
        foreach (var e in world.Entities.OrderBy(e => e.Id, StringComparer.Ordinal))
        {
            standing.Add(e.Id);
            var node = One(e, world.Time);
            var serial = node.ToJsonString();
            // Change is judged on the serialized text, so any difference in a rounded field
            // counts, while a change below 4 decimal places does not.
            if (!seen.TryGetValue(e.Id, out var prior) || prior != serial)
            {
                seen[e.Id] = serial;
                changed.Add(node);
            }
        }
        // Entities no longer present are reported gone.
        foreach (var id in seen.Keys.Where(k => !standing.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList())
        {
            seen.Remove(id);
            changed.Add(new JsonObject { ["id"] = id, ["gone"] = true });
        }
        return changed;
    }

    private static JsonObject One(World.Entity e, double time)
    {
        var node = new JsonObject
        {
            ["id"] = e.Id, ["parent"] = e.ParentId ?? "", ["name"] = e.Name,
            ["pos"] = Vec(e.Position), ["rot"] = Vec(e.Rotation), ["scale"] = Vec(e.Scale),
            ["hidden"] = e.Hidden,
        };
        // Perceivable is written only when false. The browser must treat an absent field as true.
        if (!e.Perceivable) node["perceivable"] = false;
        // The things the browser must know the seats by: where each one is looking, and the faces that
        // carry what they are saying.
        if (e.Mouth.Length > 0) node["mouth"] = e.Mouth;
        // Optional fields are written only when set, so an entity whose optional field clears
        // serializes without it. That differs from the stored text, so the entity still appears as
        // changed.
        if (e.Holder != null) node["holder"] = e.Holder;
        // Hands say what they are doing, so a seat that turned to a thing and came back does not leave mid-air.
        if (e.Pose.Length > 0) node["pose"] = e.Pose;
        if (e.Gesture.Length > 0) node["gesture"] = e.Gesture;
        if (e.Seek != null) node["seek"] = $"{e.Seek.Kind}:{e.Seek.Target}";
        if (e.Watch != null) node["watch"] = e.Watch.Target;
        if (e.Light != null) node["light"] = Num(e.Light.Intensity);
        var names = World.Feelings.Names(e).OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (names.Count > 0)
        {
            var feel = new JsonObject();
            // Feeling levels depend on world time, so an entity can show as changed with nothing
            // else moving.
            foreach (var name in names) feel[name] = Num(World.Feelings.Level(e, name, time));
            node["emotions"] = feel;
        }
        return node;
    }

    private static JsonArray Marks(IReadOnlyList<Mark> marks)
    {
        var array = new JsonArray();
        foreach (var m in marks)
        {
            var node = new JsonObject
            {
                ["kind"] = m.Kind,
                ["pts"] = new JsonArray(m.Pts.Select(p => (JsonNode)new JsonArray(Num(p.Item1), Num(p.Item2))).ToArray()),
                ["text"] = m.Text,
                ["size"] = Num(m.Size),
                ["color"] = $"{m.Color.R},{m.Color.G},{m.Color.B},{m.Color.A}",
            };
            // Left alignment and non-bold are defaults and are omitted, keeping marks small.
            if (m.Align != "left") node["align"] = m.Align;
            if (m.Bold) node["bold"] = true;
            array.Add(node);
        }
        return array;
    }

    // Verbs that repeat while they run; the event log records what happened without them.
    private static readonly HashSet<string> Continuous = new(StringComparer.Ordinal)
        { "Move", "State", "Turn", "Pulse", "Speech End" };

    private static JsonArray Events(string episode)
    {
        var continuation = World.EpisodeJsonl.Decode(episode);
        var array = new JsonArray();
        foreach (var rec in continuation.Records)
        {
            var ev = rec.Event;
            // Continuous verbs are dropped here, so event seq numbers in the output can have gaps.
            if (Continuous.Contains(ev.Verb)) continue;
            var node = new JsonObject { ["seq"] = ev.Seq, ["actor"] = ev.Actor, ["verb"] = ev.Verb };
            foreach (var kv in ev.Roles.OrderBy(k => k.Key, StringComparer.Ordinal))
                node[kv.Key] = kv.Value;
            if (ev.Value.Length > 0) node["value"] = ev.Value;
            array.Add(node);
        }
        return array;
    }

    /// <summary>
    /// Rounding to 4 places keeps float jitter out of the file. Adding 0d turns a negative zero
    /// into positive zero, so -0.00001 rounds to -0 and is written as 0, not "-0", and identical
    /// states produce identical bytes.
    /// </summary>
    private static JsonNode Num(double v) => JsonValue.Create(Math.Round(v, 4) + 0d);
    private static JsonArray Vec(SceneMaker.Vec3 v) => new(Num(v.X), Num(v.Y), Num(v.Z));
    private static JsonArray Strings(IEnumerable<string> items) =>
        new(items.Select(s => (JsonNode)JsonValue.Create(s)).ToArray());

    /// <summary>
    /// Null text digests the same as empty text.
    /// </summary>
    private static string Digest(string text) => Digest(System.Text.Encoding.UTF8.GetBytes(text ?? ""));

    // sha256 of the bytes, lowercase hex, truncated to 16: enough to tell a card changed or a file drifted.
    private static string Digest(byte[] bytes)
    {
        using var sha = SHA256.Create();
        var hex = new System.Text.StringBuilder(16);
        // The first 8 hash bytes give 16 hex characters. The invariant culture keeps the hex form
        // independent of machine locale.
        foreach (var b in sha.ComputeHash(bytes).Take(8)) hex.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return hex.ToString();
    }
}

/// <summary>What an offline player asked of <see cref="Simulator.RunAsync"/>, read from its file.</summary>
public sealed class FreezeScript
{
    public long Seed = 7;
    public IReadOnlyList<SimStep> Steps = Array.Empty<SimStep>();

    public static FreezeScript Parse(JsonNode node)
    {
        var script = new FreezeScript();
        // Anything other than a JSON object yields the defaults: seed 7 and no steps, which means
        // the cue repertoire is played.
        if (node is not JsonObject obj) return script;
        // A missing seed falls back to 7, the same as the field default. A seed of the wrong JSON
        // type makes GetValue throw rather than fall back.
        script.Seed = obj["seed"]?.GetValue<long>() ?? 7;
        if (obj["steps"] is JsonArray steps)
        {
            var list = new List<SimStep>();
            // Entries that are not objects are skipped silently. Missing fields become empty
            // strings.
            foreach (var s in steps.OfType<JsonObject>())
                list.Add(new SimStep
                {
                    Kind = s["kind"]?.GetValue<string>() ?? "",
                    Actor = s["actor"]?.GetValue<string>() ?? "",
                    Target = s["target"]?.GetValue<string>() ?? "",
                    Value = s["value"]?.GetValue<string>() ?? "",
                });
            script.Steps = list;
        }
        return script;
    }
}
