using System.Globalization;
using Cel;
using SceneMaker;

namespace World;

/// <summary>
/// The effect lines of actions and <c>when</c> rules: which fields they may write, and making
/// them so. An entity write is recorded as a Direct event on its subject; a world line queues a
/// cue, adds a prefab (a Spawn event) or removes an entity or writes the stage's atmosphere (a
/// Direct event with no actor), so replaying the log replays the effects.
/// </summary>
public static class Effects
{
    /// <summary>The fields a <c>World</c> effect line writes.</summary>
    public static IReadOnlyList<string> WorldFields { get; } = ["cue", "add", "remove", "environment"];

    /// <summary>The entity fields an effect line writes whole.</summary>
    public static IReadOnlyList<string> EntityFields { get; } =
    [
        "name", "desc", "hair", "body", "portrait", "voice", "mouth", "pose", "doing", "gesture", "hidden", "perceivable",
        "takeable", "solid", "opaque", "person", "animate", "height", "persona", "watch", "seek", "controller", "pos", "shift",
        "rot", "scale", "attach", "detach", "support",
    ];

    /// <summary>The parts of a light an effect line writes.</summary>
    public static IReadOnlyList<string> LightSubs { get; } = ["intensity", "range", "angle", "color"];

    /// <summary>Entity fields written one named part at a time.</summary>
    private static readonly string[] Parted = ["state", "emotion", "wearing", "light"];

    /// <summary>Why an effect line cannot write <paramref name="path"/>, or null when it can.</summary>
    public static string? DiagnoseField(bool world, string path)
    {
        var dot = path.IndexOf('.');
        var head = dot < 0 ? path : path[..dot];
        var sub = dot < 0 ? "" : path[(dot + 1)..];
        if (world)
            return !WorldFields.Contains(head) ? $"unknown world field '{path}' ({string.Join(", ", WorldFields)})"
                : head == "environment" && sub.Length == 0 ? "environment needs a leaf: environment.<leaf>"
                : head != "environment" && sub.Length > 0 ? $"'{head}' takes no part"
                : null;
        if (Parted.Contains(head))
            return sub.Length == 0 ? $"'{head}' needs a part: {head}.<name>"
                : head == "light" && !LightSubs.Contains(sub) ? $"unknown light part '{sub}' ({string.Join(", ", LightSubs)})"
                : null;
        return !EntityFields.Contains(head) ? $"unknown field '{path}'"
            : sub.Length > 0 ? $"'{head}' takes no part"
            : null;
    }

    /// <summary>The fields of an event a reaction or sense turn answers: its seq, actor, verb, value,
    /// target and object (empty when absent) and any other role.</summary>
    public static IReadOnlyDictionary<string, string> CauseFields(WorldEvent cause)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["seq"] = cause.Seq.ToString(CultureInfo.InvariantCulture),
            ["actor"] = cause.Actor,
            ["verb"] = cause.Verb,
            ["value"] = cause.Value,
            ["target"] = "",
            ["object"] = "",
        };
        foreach (var (role, id) in cause.Roles) fields[role] = id;
        return fields;
    }

    /// <summary>An event's fields as the <c>cause</c> a formula reads.</summary>
    internal static CelValue Cause(IReadOnlyDictionary<string, string> fields) =>
        CelValue.FromMap(fields.Select(kv => KeyValuePair.Create(kv.Key, CelValue.FromString(kv.Value))));

    /// <summary>
    /// Makes effect lines so, in order, with the action's roles. Values are literals, formulas or
    /// templates run in <paramref name="scope"/>; a line whose subject is not in the world, or
    /// that cannot run, writes nothing.
    /// </summary>
    internal static void Apply(World world, EventLog events, IReadOnlyList<Direction> effects, Entity actor, Entity? target, Entity? obj,
        IReadOnlyDictionary<string, CelValue> scope, Site site)
    {
        for (var i = 0; i < effects.Count; i++)
        {
            var d = effects[i];
            if (d.Error != null) continue;
            var at = site with { Index = i };
            var values = d.Args.Select((arg, slot) => Evaluate(world, arg, scope, at with { Slot = slot })).ToList();
            var value = values.Count == 1 ? values[0] : SceneValue.List(values);
            if (d.Subject.IsWorld)
            {
                Stagecraft(world, events, d, value);
                continue;
            }
            var subject = !d.Subject.IsRole ? world.Get(d.Subject.Name) : d.Subject.Name switch
            {
                "actor" => actor,
                "target" => target,
                "object" => obj,
                _ => scope.TryGetValue("observer", out var observer) ? world.Get(observer.String) : null,
            };
            if (subject == null || world.Get(subject.Id) == null) continue;
            Write(world, events, subject, d, value, scope, at);
        }
    }

    private static void Write(World world, EventLog events, Entity subject, Direction d, SceneValue value,
        IReadOnlyDictionary<string, CelValue> scope, Site site)
    {
        var path = d.Path;
        if (d.Field != "state" && value.Kind == SceneValueKind.Map && DataValues.EntityId(value) is { Length: > 0 } id)
            value = SceneValue.String(id);
        switch (d.Field)
        {
            case "support":
                WorldActions.ApplyBuiltin(world, subject.Id, "Support", DataValues.Text(value).Trim());
                return;
            case "shift":
                var by = value.Kind == SceneValueKind.List ? value.AsList.Select(v => v.NumberOr(0)).Concat([0d, 0d, 0d]).ToList() : [0d, 0d, 0d];
                var moved = subject.Position + new Vec3(by[0], by[1], by[2]);
                path = "pos";
                value = SceneValue.List([SceneValue.Number(moved.X), SceneValue.Number(moved.Y), SceneValue.Number(moved.Z)]);
                break;
            case "state" when d.Key != null:
                var key = Scripting.Render(world, ScriptSource.Template(d.Key), scope, site.Leaf("key"));
                var entries = subject.State.TryGetValue(d.Sub, out var held) && held.Kind == SceneValueKind.Map
                    ? new Dictionary<string, SceneValue>(held.AsMap, StringComparer.Ordinal)
                    : new Dictionary<string, SceneValue>(StringComparer.Ordinal);
                entries[key] = value;
                value = SceneValue.Map(entries);
                break;
        }
        Stage.Emit(world, events, subject.Id, "Direct", Stage.EncodeDirect([KeyValuePair.Create(path, value)]));
    }

    /// <summary>A <c>World</c> line: queue a cue, add a prefab, remove an entity, or move the
    /// atmosphere.</summary>
    private static void Stagecraft(World world, EventLog events, Direction d, SceneValue value)
    {
        switch (d.Field)
        {
            case "cue":
                world.QueueCue(DataValues.Text(value).Trim());
                break;
            case "add":
                var record = SpawnRecord.Parse(value.Kind == SceneValueKind.Map ? DataValues.Encode(value) : DataValues.Text(value));
                if (record.Prefab.Length > 0)
                    Stage.Emit(world, events, record.Id ?? world.Prefabs.Defs.GetValueOrDefault(record.Prefab)?.Id ?? record.Prefab, "Spawn", record.Encode());
                break;
            default:
                Stage.Emit(world, events, "", "Direct", Stage.EncodeDirect([KeyValuePair.Create(d.Path, value)]));
                break;
        }
    }

    /// <summary>An effect value: a formula's value, a template's text, or the literal.</summary>
    internal static SceneValue Evaluate(World world, SceneValue arg, IReadOnlyDictionary<string, CelValue> scope, Site site)
    {
        if (ScriptSource.TryCel(arg, out var source)) return Scripting.ToScene(Scripting.Value(world, source, scope, site));
        if (arg.Kind == SceneValueKind.Map && arg.AsMap.ContainsKey("$template"))
            return SceneValue.String(Scripting.Render(world, ScriptSource.Template(arg), scope, site));
        return arg;
    }
}
