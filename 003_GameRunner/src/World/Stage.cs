using System.Globalization;
using SceneMaker;

namespace World;

/// <summary>
/// Stage events: recording one and making it so. A Direct event carries entity field writes
/// (<c>state.scene</c>, <c>pose</c>, <c>emotion.joy</c>…) as an encoded map, or with no actor
/// stage writes (<c>remove</c>); Outcome ends the story; Spawn places a prefab record; Say gives its
/// speaker the floor; Sense keeps a mind's readings; Camera cuts the view to a camera entity (empty
/// for the player's eyes); Cinematic shows or releases a full-screen card.
/// </summary>
public static class Stage
{
    /// <summary>Records an unobserved stage event and applies it to the world.</summary>
    public static WorldEvent Emit(World world, EventLog events, string actor, string verb, string value)
    {
        var e = events.Add(actor, verb, EventRoles.None, value, Array.Empty<string>());
        Apply(world, e);
        return e;
    }

    /// <summary>The value of a Direct event: the field writes in order, as one data map.</summary>
    public static string EncodeDirect(IEnumerable<KeyValuePair<string, SceneValue>> fields)
    {
        var map = new Dictionary<string, SceneValue>(StringComparer.Ordinal);
        foreach (var (field, value) in fields) map[field] = value;
        return DataValues.Encode(SceneValue.Map(map));
    }

    /// <summary>Makes a recorded event so: a Direct writes its fields (<c>environment.*</c> to the
    /// world's atmosphere), a Move puts its actor at the position it carries, a Turn turns it to the
    /// yaw it carries, a built-in action is done again. Verbs that change no world state leave it
    /// as it is.</summary>
    public static void Apply(World world, WorldEvent e)
    {
        switch (e.Verb)
        {
            case "Direct":
                var fields = DataValues.Decode(e.Value);
                if (fields.Kind != SceneValueKind.Map) break;
                var target = world.Get(e.Actor);
                foreach (var (field, value) in fields.AsMap)
                    if (field.StartsWith("environment.", StringComparison.Ordinal)) world.Environment.Set(field["environment.".Length..], value);
                    else if (e.Actor.Length == 0) WriteStage(world, field, value);
                    else if (target != null) Write(world, target, field, value, false);
                break;
            case "Move" when world.Get(e.Actor) is { } mover:
                Write(world, mover, "pos", DataValues.Decode(e.Value), false);
                break;
            case "Turn" when world.Get(e.Actor) is { } turner:
                Write(world, turner, "rot", DataValues.Decode(e.Value), false);
                break;
            case "Camera":
                world.ActiveCamera = e.Value;
                break;
            case "Cinematic":
                var card = CinematicCue.Parse(e.Value, world.Turn);
                world.Cinematic = card.Release ? null : card;
                break;
            case "Outcome":
                world.Outcome = e.Value;
                break;
            case "Spawn":
                world.Spawn(SpawnRecord.Decode(e.Actor, e.Value));
                break;
            case "Say":
                world.Clocks.Spoke(e.Actor, e.Seq);
                break;
            case "Sense":
                if (Senses.Decode(e, out var readings, out _) && world.Get(e.Actor) is { } mind)
                    foreach (var (key, value) in readings) mind.Readings[key] = value;
                break;
            case var verb when WorldActions.IsBuiltin(verb) && e.Target is { } thing:
                WorldActions.ApplyBuiltin(world, e.Actor, verb, thing, e.Object);
                break;
        }
    }

    /// <summary>A prefab component: a map of state, wearing or emotions writes each entry; actions
    /// are the entity's own; an anchor map is the resting place the entity offers; a description
    /// keeps its text or template; anything else is one field. A formula or template component is
    /// left to whoever renders it in its field scope.</summary>
    internal static void Component(World world, Entity e, string key, SceneValue value)
    {
        if (key == "desc")
        {
            e.Desc = ScriptSource.Text(value);
            return;
        }
        if (value.Kind == SceneValueKind.Map && (value.AsMap.ContainsKey("$cel") || value.AsMap.ContainsKey("$template"))) return;
        if (key is "state" or "wearing" or "emotion" && value.Kind == SceneValueKind.Map)
            foreach (var (sub, item) in value.AsMap) Write(world, e, key + "." + sub, item, true);
        else if (key == "actions") e.ActionSource = value;
        else if (key == "anchor" && value.Kind == SceneValueKind.Map)
            e.Anchor = new Anchor(Text(value.AsMap, "pose"), Text(value.AsMap, "facing"), Text(value.AsMap, "watch"));
        else Write(world, e, key, value, true);
    }

    /// <summary>
    /// Writes one entity field. <c>none</c> or <c>stop</c> clears a pose, gesture, watch, seek or
    /// emotion; null clears a state entry. A <c>controller player</c> written while playing hands
    /// the player over, one written while spawning leaves that to the spawn. Fields this world does
    /// not hold are left alone.
    /// </summary>
    internal static void Write(World world, Entity e, string field, SceneValue value, bool spawning)
    {
        var dot = field.IndexOf('.');
        var head = dot < 0 ? field : field[..dot];
        var sub = dot < 0 ? "" : field[(dot + 1)..];
        switch (head)
        {
            case "name": e.Name = DataValues.Text(value); break;
            case "desc": e.Desc = DataValues.Text(value); break;
            case "hair": e.Hair = DataValues.Text(value); break;
            case "body": e.Body = DataValues.Text(value); break;
            case "portrait": e.Portrait = DataValues.Text(value); break;
            case "voice": e.Voice = DataValues.Text(value); break;
            case "mouth": e.Mouth = DataValues.Text(value); break;
            case "pose": e.Pose = Word(value); break;
            case "doing": e.Doing = Word(value); break;
            case "gesture":
                e.Gesture = Word(value);
                e.GestureSeq++;
                break;
            case "hidden": e.Hidden = Flag(value); break;
            case "perceivable": e.Perceivable = Flag(value); break;
            case "takeable": e.Takeable = Flag(value); break;
            case "solid": e.Solid = Flag(value); break;
            case "opaque": e.Opaque = Flag(value); break;
            case "person": e.Person = Flag(value); break;
            case "animate": e.Animate = Flag(value); break;
            case "height": e.Height = value.NumberOr(e.Height); break;
            case "persona": e.Mind = Word(value) is { Length: > 0 } persona ? new Mind(persona) : null; break;
            case "watch": e.Watch = Word(value) is { Length: > 0 } watched ? new Watch(watched) : null; break;
            case "seek":
                var goal = Word(value);
                e.Seek = goal.Length == 0 ? null : goal == "roam" ? new Seek("roam", "") : new Seek("entity", goal);
                break;
            case "controller":
                var who = Word(value).ToLowerInvariant();
                e.Controller = who == "player" ? ControllerKind.Float : who == "ai" ? ControllerKind.Ai : ControllerKind.None;
                if (e.Controller == ControllerKind.Float && !spawning) world.AttachPlayer(e.Id);
                break;
            case "state" when sub.Length > 0:
                if (value.Kind == SceneValueKind.Null) e.Data.Remove(sub);
                else e.Data[sub] = value;
                break;
            case "wearing" when sub.Length > 0:
                if (DataValues.Text(value).Trim() is { Length: > 0 } worn) e.Worn[sub] = worn;
                else e.Worn.Remove(sub);
                break;
            case "emotion" when sub.Length > 0:
                var words = value.Kind == SceneValueKind.List ? value.AsList.Select(DataValues.Text).ToList() : [DataValues.Text(value)];
                if (words.Count == 1 && Word(words[0]).Length == 0) Feelings.Clear(e, sub);
                else if (Feelings.TryRead(words, out var level, out var seconds)) Feelings.Feel(e, sub, level, seconds, world.Time);
                break;
            case "light" when sub.Length > 0:
                var l = e.Light ?? new LightDef(LightKind.Point, 1, new ColorDef(1, 1, 1, 1), 0, 45);
                e.Light = sub switch
                {
                    "intensity" => new LightDef(l.Kind, value.NumberOr(l.Intensity), l.Color, l.Range, l.Angle),
                    "range" => new LightDef(l.Kind, l.Intensity, l.Color, value.NumberOr(l.Range), l.Angle),
                    "angle" => new LightDef(l.Kind, l.Intensity, l.Color, l.Range, value.NumberOr(l.Angle)),
                    "color" => new LightDef(l.Kind, l.Intensity, ColorDef.FromHex(DataValues.Text(value)), l.Range, l.Angle),
                    _ => e.Light,
                };
                break;
            case "pos": e.Position = Vector(value) ?? e.Position; break;
            case "rot":
                e.Rotation = value.Kind == SceneValueKind.Number ? new Vec3(e.Rotation.X, value.AsNumber, e.Rotation.Z) : Vector(value) ?? e.Rotation;
                break;
            case "scale": e.Scale = Vector(value) ?? e.Scale; break;
            case "attach":
                var parts = (value.Kind == SceneValueKind.List ? value.AsList.Select(DataValues.Text) : DataValues.Text(value).Split(' '))
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                var holder = parts.Count > 0 ? Word(parts[0]) : "";
                e.Holder = holder.Length > 0 ? holder : null;
                e.HeldSocket = holder.Length > 0 && parts.Count > 1 ? parts[1] : null;
                break;
            case "detach":
                e.Holder = e.HeldSocket = null;
                break;
        }
    }

    /// <summary>A stage write: <c>remove</c> takes an entity out, by id or as <c>{id, tn}</c> with
    /// its fade seconds. Other stage fields are left alone.</summary>
    private static void WriteStage(World world, string field, SceneValue value)
    {
        if (field != "remove") return;
        var id = value.Kind == SceneValueKind.Map ? Text(value.AsMap, "id") : DataValues.Text(value);
        var seconds = value.Kind == SceneValueKind.Map && value.AsMap.TryGetValue("tn", out var tn) ? (float)tn.NumberOr(0) : 0f;
        world.Remove(id.Trim(), seconds);
    }

    /// <summary>A word value; <c>none</c> and <c>stop</c> mean nothing.</summary>
    private static string Word(SceneValue value) => Word(DataValues.Text(value));

    private static string Word(string text)
    {
        var word = text.Trim();
        return word.Equals("none", StringComparison.OrdinalIgnoreCase) || word.Equals("stop", StringComparison.OrdinalIgnoreCase) ? "" : word;
    }

    private static bool Flag(SceneValue value) => value.Kind switch
    {
        SceneValueKind.Bool => value.AsBool,
        SceneValueKind.Number => value.AsNumber != 0,
        _ => DataValues.Text(value).Trim().ToLowerInvariant() is "true" or "yes" or "on" or "1",
    };

    private static Vec3? Vector(SceneValue value)
    {
        if (value.Kind != SceneValueKind.List || value.AsList.Count == 0) return null;
        double At(int i) => i < value.AsList.Count ? value.AsList[i].Kind == SceneValueKind.Number ? value.AsList[i].AsNumber
            : double.TryParse(DataValues.Text(value.AsList[i]), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0 : 0;
        return new Vec3(At(0), At(1), At(2));
    }

    private static string Text(IReadOnlyDictionary<string, SceneValue> map, string key) =>
        map.TryGetValue(key, out var v) ? DataValues.Text(v) : "";
}
