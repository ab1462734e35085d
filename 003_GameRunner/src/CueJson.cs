using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using World;

namespace GameRunner;

// A cue file in JSON form: the SAME grammar as a cue-sheet scene — `say:` dialog with
// directions, `stage: {add,remove,enter,play,shoot,wait,narrate,sync,title,fade,
// handoff,move,zoom,follow,frame,detach}` from where it is, any other key a direct — parsed
// with System.Text.Json into the same cast as the cue-sheet path, so one script runs on
// either surface. The grammar is the scene's: `Sm.Scene.Beat` writes it.
// Grammar: scene-schema.md (# cues).
public static class CueJson
{
    // `cues: {id: [lines]}` / `cues: {id: {lines, tracks}}` —
    // the map the drone and the overlay select by id. Tracks are parsed too.
    public static List<CueScript> Parse(JsonNode node)
    {
        var list = new List<CueScript>();
        var map = node as JsonObject;
        if (map == null) return list;
        SceneMaker.Parsing.JsonAudit.Current?.Handled(map);
        foreach (var pair in map)
        {
            // Array and map values are the two cue shapes; any scalar value is skipped without
            // producing a cue.
            if (pair.Value is JsonArray arr) { list.Add(Parse(pair.Key, arr)); continue; }
            if (pair.Value is JsonObject obj) list.Add(Parse(pair.Key, obj));
        }
        return list;
    }

    // A bare cue — the common intent-file shape, lines straight under the file root.
    static CueScript Parse(string id, JsonArray lines)
    {
        var s = new CueScript { Id = id };
        foreach (var node in lines)
            if (node is JsonObject o) s.Lines.Add(ParseLine(o));
        return s;
    }

    // `{lines, tracks}`. `tracks` is a map of actor → ordered lines:
    // ops across one track are sequential (the turn floor runs one actor at a time, in list
    // order), while the tracks play concurrently and re-align at the end.
    static CueScript Parse(string id, JsonObject map)
    {
        var s = new CueScript { Id = id };
        SceneMaker.Parsing.JsonAudit.Current?.Handled(map);
        foreach (var pair in map)
            switch (pair.Key)
            {
                case "lines":
                    if (pair.Value is JsonArray lines)
                        foreach (var node in lines)
                            if (node is JsonObject o) s.Lines.Add(ParseLine(o));
                    break;
                case "tracks": ParseTracks(pair.Value, s); break;
                // other keys clash with no reserved native cue field.
                default:
                    // An unrecognised array-valued key is treated as a track named by that key;
                    // non-array values are dropped silently.
                    if (pair.Value is JsonArray track) s.Tracks.Add(ParseTrack(pair.Key, track));
                    break;
            }
        return s;
    }

    // `tracks` accepts the two shapes the scene beat track emits — a map
    // `{actor: [lines]}` (order = id order, the scene's own rule) or a list
    // `[{id, kind, lines}]` (what `Beat` writes, non-floor banks first).
    static void ParseTracks(JsonNode? node, CueScript script)
    {
        if (node is JsonObject m)
        {
            SceneMaker.Parsing.JsonAudit.Current?.Handled(m);
            foreach (var pair in m)
                if (pair.Value is JsonArray a) script.Tracks.Add(ParseTrack(pair.Key, a));
                else if (pair.Value is JsonObject rich) script.Tracks.Add(ParseTrack(pair.Key, rich));
            return;
        }
        if (!(node is JsonArray arr)) return;
        foreach (var item in arr)
            if (item is JsonObject o) script.Tracks.Add(ParseTrack("", o));
    }

    static CueTrack ParseTrack(string id, JsonObject map)
    {
        // Both default to the map key, so a map-shaped track may omit id and kind; a list entry
        // arrives with an empty key.
        var kind = id; var tid = id; var raw = new JsonArray();
        SceneMaker.Parsing.JsonAudit.Current?.Handled(map);
        foreach (var pair in map)
            switch (pair.Key)
            {
                case "id": tid = Scalar(pair.Value); break;
                case "kind": case "type": kind = Scalar(pair.Value); break;
                // A `lines` value that is not an array falls through to the default case and is
                // reported as unknown.
                case "lines" when pair.Value is JsonArray a: raw = a; break;
                default: SceneMaker.Parsing.JsonAudit.Current?.Unknown("track", pair.Key); break;
            }
        // Id and kind stand in for each other when one is empty; a list entry with neither gets an
        // empty track id.
        if (tid.Length == 0) tid = kind;
        if (kind.Length == 0) kind = tid;
        return ParseTrack(tid, raw);
    }

    // SceneMaker.Scene.Beat emits track keys already in the right direction:
    // parsable ids concretize directly, opaque ids keep an explicit WorldRef.
    // No JSON-side reversal or rehydration survives the interpreter boundary.
    static CueTrack ParseTrack(string id, JsonArray lines)
    {
        var s = new CueTrack { Id = id };
        foreach (var node in lines)
            if (node is JsonObject o) s.Lines.Add(ParseLine(o));
        return s;
    }

    static CueLine ParseLine(JsonObject m)
    {
        var line = new CueLine();
        SceneMaker.Parsing.JsonAudit.Current?.Handled(m);
        foreach (var pair in m)
            if (pair.Key == "stage")
            {
                if (pair.Value is JsonObject stage) ParseStage(stage, line);
            }
            else
            {
                // Every non-stage key overwrites Actor, so with several actor keys the last one
                // wins.
                line.Actor = pair.Key;
                // Source maps ($cel/$template) are dialog values, not direction maps, so they go
                // to Say instead of being flattened.
                if (pair.Value is JsonObject dir && !IsSource(dir)) ParseDirections(dir, line);
                else { line.Say = Scalar(pair.Value); line.SayValue = SceneMaker.Parsing.SceneJson.Value(pair.Value); }
            }
        return line;
    }

    static SpawnRecord? ParseAdd(JsonNode node)
    {
        // A scalar add is a prefab name alone; an empty scalar adds nothing.
        if (!(node is JsonObject m)) { var f = Scalar(node); return f.Length > 0 ? new SpawnRecord(f, null, "", null, null, null, "") : null; }
        string prefab = Scalar(Get(m, "prefab")), id = Scalar(Get(m, "id"));
        // A map without prefab falls back to its id as the prefab; with neither, nothing is
        // spawned.
        if (prefab.Length == 0) prefab = id;
        if (prefab.Length == 0) return null;
        return new SpawnRecord(prefab, id, Scalar(Get(m, "parent")),
            Vec(Get(m, "pos")), Rot(Get(m, "rot")),
            Get(m, "tn") is { } tn ? Float(Scalar(tn)) : null, Scalar(Get(m, "support")));
    }

    // The shared lookup is case- and punctuation-insensitive, so `Prefab` is `prefab`.
    static JsonNode? Get(JsonObject m, string key)
        => SceneMaker.Parsing.Nodes.Get(m, key);

    // `[x, y]` or `[x, height, y]` — Godot's Vector3 order is width/height/depth.
    static SceneMaker.Vec3? Vec(JsonNode? node)
    {
        if (!(node is JsonArray a) || a.Count == 0) return null;
        var n = a.Select(i => Float(Scalar(i))).ToList();
        // A pair is ground x and depth, so [2, 5] gives (2, 0, 5); other missing components are
        // zero, and an empty array gives null, not the origin.
        if (n.Count == 2) return new SceneMaker.Vec3(n[0], 0, n[1]);
        return new SceneMaker.Vec3(n.Count > 0 ? n[0] : 0, n.Count > 1 ? n[1] : 0, n.Count > 2 ? n[2] : 0);
    }

    static SceneMaker.Vec3? Rot(JsonNode? node)
    {
        if (node == null) return null;
        // A scalar rotation is a turn about the vertical axis, so 90 becomes (0, 90, 0).
        return node is JsonArray ? Vec(node) : new SceneMaker.Vec3(0, Float(Scalar(node)), 0);
    }

    // One stage map, consumed fully: the grammar is the Godot cue runner's
    // (engine/GameRunner) — add/remove/await/arrive/enter/play/cut/autocam/shoot/wait/narrate/
    // sync/capture/release. Vocabulary not here (op let/`=` runtime assignment,
    // reusable subroutines, timeout conditions) is out of the contract
    // (contracts/cue-runtime.md).
    static void ParseStage(JsonObject m, CueLine line)
    {
        SceneMaker.Parsing.JsonAudit.Current?.Handled(m);
        foreach (var p in m)
            switch (p.Key)
            {
                case "add": line.Add = ParseAdd(p.Value); line.AddValue = SceneMaker.Parsing.SceneJson.Value(p.Value); break;
                // A source map ($cel/$template) is kept as a value as well as read for its id; any
                // other map reads id and optional tn, and a scalar is the id itself.
                case "remove": if (p.Value is JsonObject removeObject && IsSource(removeObject)) line.RemoveValue = SceneMaker.Parsing.SceneJson.Value(p.Value); if (p.Value is JsonObject ro) { line.Remove = Scalar(Get(ro, "id")); if (Get(ro, "tn") is { } tn) line.RemoveTn = Float(Scalar(tn)); } else line.Remove = Scalar(p.Value); break;
                case "await": line.Await = ParseAwait(p.Value); break;
                case "enter": line.EnterValue = SceneMaker.Parsing.SceneJson.Value(p.Value); break;
                case "play": line.PlayValue = SceneMaker.Parsing.SceneJson.Value(p.Value); break;
                case "mount":
                    // Mount is strict: a non-map, an empty surface or a missing cue throws instead
                    // of being skipped.
                    if (!(p.Value is JsonObject mount)) throw new System.FormatException("stage mount must be a map");
                    SceneMaker.Parsing.JsonAudit.Current?.Handled(mount);
                    line.MountSurface = Scalar(Get(mount, "surface")).Trim();
                    line.MountCueValue = SceneMaker.Parsing.SceneJson.Value(Get(mount, "cue"));
                    if (line.MountSurface.Length == 0 || line.MountCueValue.Kind == SceneMaker.SceneValueKind.Null) throw new System.FormatException("stage mount needs surface and cue");
                    break;
                case "cut": line.Cut = Scalar(p.Value); line.HasCut = true; break;
                // An empty or truthy value selects the "mixed" mode; any other text passes through
                // trimmed.
                case "autocam": line.AutoCam = Scalar(p.Value).Trim(); if (line.AutoCam.Length == 0 || Bool(line.AutoCam)) line.AutoCam = "mixed"; break;
                case "shoot":
                    line.HasShoot = true;
                    if (p.Value is JsonObject shoot) { SceneMaker.Parsing.JsonAudit.Current?.Opaque(shoot); line.Shoot = Scalar(Get(shoot, "at")).Trim(); if (Get(shoot, "secs") is { } secs) line.ShootSecs = Float(Scalar(secs)); }
                    else line.Shoot = Scalar(p.Value).Trim();
                    break;
                case "wait": line.Wait = Float(Scalar(p.Value)); break;
                case "narrate": line.Narration = Scalar(p.Value); line.NarrationValue = SceneMaker.Parsing.SceneJson.Value(p.Value); break;
                // A bare or true sync becomes the barrier named "sync", so unnamed barriers all
                // meet at one point.
                case "sync": line.Barrier = Scalar(p.Value); if (line.Barrier.Length == 0 || line.Barrier.Equals("true", System.StringComparison.OrdinalIgnoreCase)) line.Barrier = "sync"; break;
                case "capture": line.Control = ControlValue(p.Value); break;
                case "release": if (Bool(Scalar(p.Value))) line.Control = "released"; break;
                case "arrive":
                    if (!(p.Value is JsonObject arrive)) throw new System.FormatException("stage arrive must be a map");
                    line.ArriveActor = Scalar(Get(arrive, "actor"));
                    line.ArriveTarget = Scalar(Get(arrive, "target"));
                    if (line.ArriveActor.Length == 0 || line.ArriveTarget.Length == 0) throw new System.FormatException("stage arrive needs actor and target");
                    var arriveTimeout = Get(arrive, "timeout");
                    line.ArriveTimeout = arriveTimeout == null ? 0f : Float(Scalar(arriveTimeout));
                    line.ArriveElse = Scalar(Get(arrive, "else"));
                    // Timeout and else come as a pair: both absent, or a finite timeout above zero
                    // with a non-empty else cue. A timeout of 0, "abc" (parsed to 0) or an else
                    // without timeout all throw.
                    if (!((arriveTimeout == null && line.ArriveElse.Length == 0)
                        || (float.IsFinite(line.ArriveTimeout) && line.ArriveTimeout > 0f && line.ArriveElse.Length > 0)))
                        throw new System.FormatException("stage arrive timeout needs positive seconds and an else cue");
                    break;
                case "title": ParseCine(p.Value, line, true); break;
                case "fade": ParseCine(p.Value, line, false); break;
                case "handoff": ParseHandoff(p.Value, line); break;
                case "move": ParseMove(p.Value, line); break;
                case "zoom": ParseZoom(p.Value, line); break;
                case "follow": ParseFollow(p.Value, line, false); break;
                case "frame": ParseFollow(p.Value, line, true); break;
                case "audio": ParseAudio(p.Value, line, false); break;
                case "music": ParseAudio(p.Value, line, true); break;
                case "light": ParseStageLight(p.Value, line); break;
                case "environment": ParseEnvironment(p.Value, line); break;
                case "effect": ParseVisualEffect(p.Value, line); break;
                case "attach": case "place": ParseStageDirect(p.Key, p.Value, line); break;
                case "detach": ParseDetach(p.Value, line); break;
                default: SceneMaker.Parsing.JsonAudit.Current?.Unknown("stage", p.Key); break;
            }
    }

    // Core side of a host-owned task boundary. The host registry may know
    // nothing about cues; this only records a structural await and its typed
    // bindings for the host to drive.
    static CueAwait ParseAwait(JsonNode node)
    {
        if (node is not JsonObject m) throw new System.FormatException("stage await must be a map");
        var task = Scalar(Get(m, "task")).Trim();
        var binding = Scalar(Get(m, "as")).Trim();
        var errorBinding = Scalar(Get(m, "errorAs")).Trim();
        if (task.Length == 0 || !Binding(binding)) throw new System.FormatException("stage await needs task and as");
        bool hasElse = m.ContainsKey("else");
        // The else key may be present but must hold a list; its presence alone sets HasElse even
        // when the list is empty.
        if (hasElse && Get(m, "else") is not JsonArray) throw new System.FormatException("stage await else must be a line list");
        // An error binding is only meaningful when an else branch exists to receive it, and it
        // must differ from the success binding so the two never overwrite one another.
        if (errorBinding.Length > 0 && (!hasElse || !Binding(errorBinding) || errorBinding == binding))
            throw new System.FormatException("stage await errorAs needs a distinct binding and else");
        // The await timeout defaults to 30 seconds; an explicit non-numeric timeout parses to 0
        // and is rejected below.
        var timeout = Get(m, "timeout") is { } rawTimeout ? Float(Scalar(rawTimeout)) : 30f;
        if (timeout <= 0f || float.IsNaN(timeout) || float.IsInfinity(timeout)) throw new System.FormatException("stage await timeout must be positive");
        var lines = new List<World.CueLine>();
        if (Get(m, "else") is JsonArray elseCue)
            foreach (var item in elseCue)
                if (item is JsonObject o) lines.Add(ParseLine(o));
                else throw new System.FormatException("stage await else must contain cue lines");
        return new CueAwait
        {
            Task = task,
            As = binding,
            ErrorAs = errorBinding,
            Input = Get(m, "input") is { } input ? SceneMaker.Parsing.SceneJson.Value(input) : SceneMaker.SceneValue.Map(new Dictionary<string, SceneMaker.SceneValue>()),
            Timeout = timeout,
            HasElse = hasElse,
            Else = lines
        };
    }

    static bool Binding(string value)
    {
        // A binding starts with a letter, then letters, digits or underscores, and may not be a
        // JSON literal word in any case, so `as: True` is refused.
        return value.Length > 0 && char.IsLetter(value[0])
            && value.All(ch => char.IsLetterOrDigit(ch) || ch == '_')
            && !value.Equals("true", System.StringComparison.OrdinalIgnoreCase)
            && !value.Equals("false", System.StringComparison.OrdinalIgnoreCase)
            && !value.Equals("null", System.StringComparison.OrdinalIgnoreCase);
    }

    static void ParseVisualEffect(JsonNode node, CueLine line)
    {
        if (!(node is JsonObject effect))
        {
            line.VisualEffect = Scalar(node).Trim();
            line.VisualEffectId = line.VisualEffect;
            return;
        }
        SceneMaker.Parsing.JsonAudit.Current?.Handled(effect);
        foreach (var pair in effect)
            switch (pair.Key)
            {
                case "effect": line.VisualEffect = Scalar(pair.Value).Trim(); break;
                case "id": line.VisualEffectId = Scalar(pair.Value).Trim(); break;
                case "at": line.VisualEffectAt = Scalar(pair.Value).Trim(); break;
                case "seed":
                    if (!int.TryParse(Scalar(pair.Value), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var seed))
                        throw new System.FormatException("stage.effect.seed must be an integer");
                    line.VisualEffectSeed = seed;
                    break;
                case "stop":
                    line.VisualEffectStop = true;
                    // The stop value is the id of the running effect to end, and it replaces any
                    // id set earlier in the map.
                    line.VisualEffectId = Scalar(pair.Value).Trim();
                    break;
                default: SceneMaker.Parsing.JsonAudit.Current?.Unknown("stage.effect", pair.Key); break;
            }
        // Without an explicit id a played effect is keyed by its effect name; a stop leaves the id
        // as given, even empty.
        if (!line.VisualEffectStop && line.VisualEffectId.Length == 0) line.VisualEffectId = line.VisualEffect;
    }

    static string ControlValue(JsonNode node)
    {
        var value = Scalar(node).Trim();
        // Empty, true or 1 mean plain capture; false or 0 clear control to an empty string; any
        // other word is kept lowercased as a named control mode.
        if (value.Length == 0 || value.Equals("true", System.StringComparison.OrdinalIgnoreCase) || value == "1")
            return "captured";
        if (value.Equals("false", System.StringComparison.OrdinalIgnoreCase) || value == "0") return "";
        return value.ToLowerInvariant();
    }

    // `light: {actor: {field: value}}` sets `light.<field>` on each actor; a bare value
    // per actor sets its `light.intensity`.
    static void ParseStageLight(JsonNode node, CueLine line)
    {
        if (!(node is JsonObject light)) return;
        SceneMaker.Parsing.JsonAudit.Current?.Opaque(light);
        foreach (var p in light)
        {
            var actor = p.Key;
            if (p.Value is JsonObject m) foreach (var q in m)
                    AddDirect(line, actor, $"light.{q.Key}", Scalar(q.Value));
            else AddDirect(line, actor, "light.intensity", Scalar(p.Value));
        }
    }

    // `environment: {bg: [r,g,b], …}`: a nested map flattens into dotted property keys under
    // `environment`, every leaf one direct field.
    static void ParseEnvironment(JsonNode node, CueLine line)
    {
        if (!(node is JsonObject env)) return;
        SceneMaker.Parsing.JsonAudit.Current?.Opaque(env);
        var d = new CueDirect();
        Flatten(env, "environment", d.Sets);
        // An empty environment map adds no direct at all.
        if (d.Sets.Count > 0) line.Directs.Add(d);
    }

    // Sets are CueSet records (Field, Value) in a CueDirect (Actor, Sets).
    static void Flatten(JsonObject m, string prefix, List<CueSet> sets)
    {
        foreach (var p in m)
        {
            var field = prefix + "." + p.Key;
            // Only maps recurse; arrays and source maps are leaves, so `{bg: [0,0,0]}` yields one
            // set "environment.bg".
            if (p.Value is JsonObject nested && !IsSource(nested)) Flatten(nested, field, sets);
            else sets.Add(new CueSet(field, SceneMaker.Parsing.SceneJson.Value(p.Value)));
        }
    }

    static void ParseAudio(JsonNode node, CueLine line, bool music)
    {
        if (!(node is JsonObject a))
        {
            var v = Scalar(node).Trim();
            line.Audio = StopWord(v) ? StageAudio.Stop("", "all", 0.0) : StageAudio.Play(v, "", music ? "music" : "sfx", 1.0, music, 0.0, 0.0);
            return;
        }
        var asset = ""; var id = ""; var channel = music ? "music" : "sfx"; var volume = 1.0; var loop = music;
        var fade = 0.0; var fadeOut = 0.0; var block = 0.0; var duration = 0.0; var blockForDuration = false; var stop = false;
        SceneMaker.Parsing.JsonAudit.Current?.Handled(a);
        foreach (var p in a)
        {
            var value = Scalar(p.Value);
            switch (p.Key)
            {
                case "asset": asset = value; break;
                case "id": id = value; break;
                case "channel": channel = value; break;
                case "volume": volume = Double(value); break;
                case "loop": loop = Bool(value); break;
                case "fadeIn": fade = Double(value); break;
                case "fadeOut": fadeOut = Double(value); break;
                case "duration": duration = Double(value); break;
                // A block that parses to a positive number blocks for that many seconds; a block
                // of true, "1" or empty parses to 0 and instead asks to block for the audio's
                // duration, resolved after the loop so key order does not matter.
                case "block": block = Double(value); blockForDuration = block <= 0 && Bool(value); break;
                // Any non-empty stop value stops; a value that is neither a truthy word nor "stop"
                // also names the sound id to stop, e.g. `stop: rain` stops id "rain".
                case "stop": stop = Bool(value) || value.Length > 0; if (value.Length > 0 && !Bool(value) && !StopWord(value)) id = value; break;
                default: SceneMaker.Parsing.JsonAudit.Current?.Unknown("audio", p.Key); break;
            }
        }
        if (blockForDuration && block <= 0) block = duration;
        // A stop with an id targets that id alone; without one it stops the whole channel. A play
        // with no asset yields no audio at all.
        line.Audio = stop ? StageAudio.Stop(id, string.IsNullOrWhiteSpace(id) ? channel : "", fadeOut)
            : asset.Length == 0 ? StageAudio.None
            : StageAudio.Play(asset, id, channel, volume, loop, fade, block);
    }

    static bool StopWord(string v) => v.Equals("stop", System.StringComparison.OrdinalIgnoreCase);

    static void ParseStageDirect(string field, JsonNode node, CueLine line)
    {
        if (!(node is JsonObject obj)) return;
        SceneMaker.Parsing.JsonAudit.Current?.Opaque(obj);
        foreach (var p in obj) AddDirect(line, p.Key, field, Scalar(p.Value));
    }

    static void ParseDetach(JsonNode node, CueLine line)
    {
        if (node is JsonObject obj)
        {
            SceneMaker.Parsing.JsonAudit.Current?.Opaque(obj);
            foreach (var p in obj) AddDirect(line, p.Key, "detach", Scalar(p.Value));
        }
        else
        {
            // A scalar detach names the actor and sets detach to "true"; an empty name adds
            // nothing.
            AddDirect(line, Scalar(node), "detach", "true");
        }
    }

    // One actor, one field set — the shared shape of the meta-field directives above.
    static void AddDirect(CueLine line, string actor, string field, string value)
    {
        // Actorless directs are dropped, so an empty key or empty scalar never produces a set.
        if (actor.Length == 0) return;
        line.Directs.Add(new CueDirect { Actor = actor, Sets = { new CueSet(field, SceneMaker.SceneValue.String(value)) } });
    }

    // `move: {to:, from:, secs:, ease:, around:, degrees:}` — a camera shot; a bare value
    // marks a shot with no fields set.
    static void ParseMove(JsonNode node, CueLine line)
    {
        line.HasShot = true;
        if (!(node is JsonObject m)) return;
        SceneMaker.Parsing.JsonAudit.Current?.Handled(m);
        foreach (var p in m)
        {
            var v = Scalar(p.Value);
            switch (p.Key)
            {
                case "to": line.ShotTo = v; break;
                case "from": line.ShotFrom = v; break;
                case "secs": line.ShotSecs = Float(v); break;
                case "ease": line.ShotEase = EaseOf(v); break;
                case "around": line.ShotAround = v; break;
                case "degrees": line.ShotDegrees = Float(v); break;
            default: SceneMaker.Parsing.JsonAudit.Current?.Unknown("move", p.Key); break;
            }
        }
    }

    // `zoom: {to: deg, from: deg, secs:, cam:, ease:}`: a lens move — the fov ramps;
    // `cam` names the rig for both ends of the shot.
    static void ParseZoom(JsonNode node, CueLine line)
    {
        line.HasShot = true;
        line.ShotHasFov = true;
        if (!(node is JsonObject m)) return;
        SceneMaker.Parsing.JsonAudit.Current?.Handled(m);
        foreach (var p in m)
        {
            var v = Scalar(p.Value);
            switch (p.Key)
            {
                case "to": line.ShotFovTo = Float(v); break;
                case "from": line.ShotFovFrom = Float(v); break;
                case "secs": line.ShotSecs = Float(v); break;
                // One rig for both ends: the zoom holds the camera in place and only the fov
                // changes.
                case "cam": line.ShotFrom = v; line.ShotTo = v; break;
                case "ease": line.ShotEase = EaseOf(v); break;
            default: SceneMaker.Parsing.JsonAudit.Current?.Unknown("zoom", p.Key); break;
            }
        }
    }

    // `follow: actor` / `follow: {target:, distance:, height:, side:, …}`: a bare scalar is
    // shorthand for `follow: {target: actor}`. `follow:` and `frame:` share one parser:
    // `frame:` also collects its target into the named-target union; `HasFollow` either way.
    static void ParseFollow(JsonNode node, CueLine line, bool frame)
    {
        line.HasFollow = true;
        line.FollowFrame = frame;
        if (!(node is JsonObject m))
        {
            line.FollowTarget = Scalar(node);
            if (frame && line.FollowTarget.Length > 0) line.FollowTargets.Add(line.FollowTarget);
            return;
        }
        SceneMaker.Parsing.JsonAudit.Current?.Handled(m);
        foreach (var p in m)
        {
            var v = Scalar(p.Value);
            switch (p.Key)
            {
                // `target:` is the singular spelling; `targets:` a named union — the union is the
                // frame grammar (contracts/cue-world.md), so it rides onto a `follow:` too.
                case "target":
                    line.FollowTarget = v;
                    // A singular target only seeds the frame union when `targets` has not already
                    // filled it, so key order decides which name leads.
                    if (frame && v.Length > 0 && line.FollowTargets.Count == 0) line.FollowTargets.Add(v);
                    break;
                case "targets":
                    // Each name in the union also becomes the singular target if none is set yet,
                    // so the first name leads.
                    foreach (var n in Scalars(p.Value)) if (n.Length > 0) { line.FollowTargets.Add(n); if (line.FollowTarget.Length == 0) line.FollowTarget = n; }
                    break;
                case "distance": line.FollowDistance = Float(v); break;
                case "height": line.FollowHeight = Float(v); break;
                case "side": line.FollowSide = Float(v); break;
                case "aim": line.FollowAimHeight = Float(v); break;
                case "fov": line.FollowFov = Float(v); break;
                case "margin": line.FollowMargin = Float(v); break;
                case "minFov": line.FollowMinFov = Float(v); break;
                case "maxFov": line.FollowMaxFov = Float(v); break;
                case "near": line.FollowNear = Float(v); break;
                case "far": line.FollowFar = Float(v); break;
            default: SceneMaker.Parsing.JsonAudit.Current?.Unknown("follow", p.Key); break;
            }
        }
        // A union with no singular target leads with its first name.
        if (line.FollowTarget.Length == 0 && line.FollowTargets.Count > 0) line.FollowTarget = line.FollowTargets[0];
    }

    // A cue names shot curves lowercase — `{from: cam, to: focus, ease: inout}`, one spelling
    // whether the cue arrives as a Godot scene scalar or a cue-file map.
    static int EaseOf(string v) => v.ToLowerInvariant() switch
    {
        "linear" => 0,
        "in" => 2,
        "out" => 3,
        "inout" => 4,
        _ => 1,
    };

    // A full-frame veil. title: sets `text` + optional `subtitle`; fade: colours the flash.
    // The same mapping a cue file gets.
    static void ParseCine(JsonNode node, CueLine line, bool text)
    {
        line.HasCine = true;
        if (node is JsonObject c)
        {
            SceneMaker.Parsing.JsonAudit.Current?.Handled(c);
            foreach (var p in c)
            {
                var v = Scalar(p.Value);
                switch (p.Key)
                {
                    case "text": line.CineText = v; break;
                    case "color": line.CineColor = Hex(v); break;
                    case "subtitle": line.CineSubtitle = v; break;
                    case "subtitleColor": line.CineSubtitleColor = Hex(v); break;
                    case "in": line.CineIn = Float(v); break;
                    // "open" holds indefinitely, marked by -1; any other value is seconds.
                    case "hold": line.CineHold = v.Equals("open", System.StringComparison.OrdinalIgnoreCase) ? -1f : Float(v); break;
                    case "out": line.CineOut = Float(v); break;
                    case "release": line.CineRelease = Bool(v); break;
                default: SceneMaker.Parsing.JsonAudit.Current?.Unknown(text ? "title" : "fade", p.Key); break;
                }
            }
        }
        else
        {
            var v = Scalar(node);
            // A bare "release" frees an open hold rather than being shown as text or read as a
            // colour.
            if (v.Equals("release", System.StringComparison.OrdinalIgnoreCase)) line.CineRelease = true;
            else if (text) line.CineText = v;
            else line.CineColor = Hex(v);
        }
    }

    // A cross-map camera handoff: `handoff: intake` (the cue map) or `handoff:
    // {cue: intake, label: gate, hold: 3}` — the named camera hold the next map's entry dwells
    // on.
    static void ParseHandoff(JsonNode node, CueLine line)
    {
        line.HasHandoff = true;
        // A scalar handoff is the cue alone, with no label or hold.
        if (!(node is JsonObject m)) { line.HandoffCue = Scalar(node).Trim(); return; }
        SceneMaker.Parsing.JsonAudit.Current?.Handled(m);
        foreach (var p in m)
        {
            var v = Scalar(p.Value);
            switch (p.Key)
            {
                case "cue": line.HandoffCue = v.Trim(); break;
                case "label": line.HandoffLabel = v.Trim(); break;
                case "hold": line.HandoffHold = Float(v); break;
            default: SceneMaker.Parsing.JsonAudit.Current?.Unknown("handoff", p.Key); break;
            }
        }
    }

    // A named colour or a hex value, to the cue file's 6-char hex.
    static string Hex(string v) => v.ToLowerInvariant() switch
    {
        "black" => "000000",
        "white" => "ffffff",
        "red" => "ff0000",
        _ => v.TrimStart('#'),
    };

    // `{actor: "text", camera: intake, "mug.png.visible": false}`
    static void ParseDirections(JsonObject m, CueLine line)
    {
        SceneMaker.Parsing.JsonAudit.Current?.Opaque(m);
        foreach (var pair in m)
        {
            var key = pair.Key;
            if (key == "say") { line.Say = Scalar(pair.Value); line.SayValue = SceneMaker.Parsing.SceneJson.Value(pair.Value); continue; }
            // `{leo: {skin: glad}}` flattens like `environment:` — one direct field path per leaf,
            // so a nested prop map reaches the body just as the flat
            // `{actor: …, "prop": …}` spelling does (one parse boundary)
            if (pair.Value is JsonObject nested && !IsSource(nested))
            {
                // Only one level is flattened here: `{leo: {skin: glad}}` gives "leo.skin", while
                // a deeper map stays a single value.
                foreach (var q in nested)
                    line.Sets.Add(new CueSet($"{key}.{q.Key}", SceneMaker.Parsing.SceneJson.Value(q.Value)));
            }
            else line.Sets.Add(new CueSet(key, SceneMaker.Parsing.SceneJson.Value(pair.Value)));
        }
    }

    // $cel and $template are one classified source kind (contracts/cue-runtime.md); a mistyped
    // member, either one, is the typed 'cel' parse error in the decoder.

    static bool IsSource(JsonObject map) => map.ContainsKey("$cel") || map.ContainsKey("$template");

    static string Scalar(JsonNode? n) => SceneMaker.Parsing.Nodes.Scalar(n) ?? "";

    static IReadOnlyList<string> Scalars(JsonNode? n)
    {
        if (n is JsonArray a) return a.Select(Scalar).ToList();
        // A scalar list is comma-separated, so "a, b,,c" gives a, b and c with blanks dropped.
        return Scalar(n).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
    }

    /// <summary>
    /// Unparsable or empty numbers become 0 rather than failing, and the invariant culture keeps
    /// "1.5" from reading as 15 under a comma-decimal locale.
    /// </summary>
    static float Float(string v) => float.TryParse(v, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : 0f;
    static double Double(string v) => double.TryParse(v, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0.0;
    /// <summary>
    /// An empty string counts as true, so a bare key with no value reads as on; only "true", "1"
    /// and "" pass, anything else is false.
    /// </summary>
    static bool Bool(string v) => v.Equals("true", System.StringComparison.OrdinalIgnoreCase) || v == "1" || v.Length == 0;
}
