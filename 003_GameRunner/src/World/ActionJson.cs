using SceneMaker;

namespace World;

/// <summary>
/// Reads the action, reaction and when-rule maps the drama compiler writes: an action is
/// <c>{id, label, verb, past, on, if, score, observable, mark, react: {role: formula},
/// speak: {on, direction, fallback}, effects}</c>, a when rule <c>{id, when, effects}</c>, and an
/// effect <c>{subject: {role|entity|world}, verb: "state.x", args: [...], key?}</c>. A list or
/// map of the wrong shape is a <see cref="FormatException"/>; an effect line that cannot run keeps
/// its reason in <see cref="Direction.Error"/>, for the linter to report.
/// </summary>
public static class ActionJson
{
    /// <summary>One action; <paramref name="key"/> is its id when the map names none.</summary>
    public static ActionSpec One(string key, IReadOnlyDictionary<string, SceneValue> map)
    {
        var id = Text(map, "id") is { Length: > 0 } named ? named : key;
        return new ActionSpec
        {
            Id = id,
            Verb = Text(map, "verb"),
            Label = Text(map, "label"),
            Past = Text(map, "past"),
            On = Text(map, "on"),
            Cond = Text(map, "if"),
            Score = Text(map, "score"),
            Observable = Text(map, "observable"),
            Mark = map.TryGetValue("mark", out var mark) && mark.BoolOr(false),
            React = Map(map, "react", $"action '{id}' react") is { } react
                ? new ReactRules(react.ToDictionary(kv => kv.Key, kv => ScriptSource.Text(kv.Value), StringComparer.Ordinal))
                : ReactRules.None,
            Say = Map(map, "speak", $"action '{id}' speak") is { } speak
                ? new Speech(Text(speak, "on"), Text(speak, "direction"), Text(speak, "fallback"))
                : null,
            Effects = Effects(map, $"action '{id}'"),
        };
    }

    /// <summary>A list of actions.</summary>
    public static IReadOnlyList<ActionSpec> List(SceneValue value) =>
        Maps(value, "actions").Select(map => One("", map)).ToList();

    /// <summary>A persona's when rules.</summary>
    public static IReadOnlyList<WhenSpec> Whens(SceneValue value) =>
        Maps(value, "whens").Select(map =>
        {
            var id = Text(map, "id");
            return new WhenSpec(id, Text(map, "when"), Effects(map, $"when '{id}'"));
        }).ToList();

    private static IReadOnlyList<Direction> Effects(IReadOnlyDictionary<string, SceneValue> map, string owner)
    {
        if (!map.TryGetValue("effects", out var effects)) return [];
        if (effects.Kind != SceneValueKind.List) throw new FormatException($"{owner} effects must be a list");
        return effects.AsList.Select(Effect).ToList();
    }

    private static Direction Effect(SceneValue value)
    {
        if (value.Kind != SceneValueKind.Map) return new Direction { Error = "an effect is a map of subject, verb and args" };
        var map = value.AsMap;
        var wrote = Text(map, "verb");
        var path = wrote.Trim();
        var dot = path.IndexOf('.');
        var field = dot < 0 ? path : path[..dot];
        var sub = dot < 0 ? "" : path[(dot + 1)..];
        var args = !map.TryGetValue("args", out var given) ? []
            : given.Kind == SceneValueKind.List ? given.AsList : new[] { given };
        var key = map.GetValueOrDefault("key");
        var (subject, error) = Whom(map.GetValueOrDefault("subject"));
        error ??= path.Length == 0 ? "an effect needs the field it writes"
            : args.Count == 0 ? $"'{path}' needs a value"
            : key != null && (field != "state" || sub.Length == 0) ? "a keyed write is state.<name>[<key>]"
            : null;
        return new Direction { Subject = subject, Path = path, Field = field, Sub = sub, Key = key, Args = args, Wrote = wrote, Error = error };
    }

    /// <summary>The subject map: <c>{role: actor}</c>, <c>{entity: id}</c> or <c>{world: true}</c>.</summary>
    private static (Subject Subject, string? Error) Whom(SceneValue? value)
    {
        var map = value?.Kind == SceneValueKind.Map ? value.AsMap : null;
        if (map != null && map.TryGetValue("world", out var world) && world.BoolOr(false)) return (new Subject(true, false, ""), null);
        if (map != null && map.ContainsKey("role"))
        {
            var role = Text(map, "role").Trim().ToLowerInvariant();
            return (new Subject(false, true, role),
                Subject.Roles.Contains(role) ? null : $"unknown role '{role}' ({string.Join(", ", Subject.Roles)})");
        }
        if (map != null && Text(map, "entity").Trim() is { Length: > 0 } entity) return (new Subject(false, false, entity), null);
        return (new Subject(false, true, "actor"), "an effect needs a subject: a role, an entity or the world");
    }

    private static IEnumerable<IReadOnlyDictionary<string, SceneValue>> Maps(SceneValue value, string what)
    {
        if (value.Kind != SceneValueKind.List) throw new FormatException($"{what} must be a list of maps");
        return value.AsList.Select((item, i) => item.Kind == SceneValueKind.Map ? item.AsMap
            : throw new FormatException($"{what}[{i}] must be a map"));
    }

    private static IReadOnlyDictionary<string, SceneValue>? Map(IReadOnlyDictionary<string, SceneValue> map, string key, string what)
    {
        if (!map.TryGetValue(key, out var value)) return null;
        return value.Kind == SceneValueKind.Map ? value.AsMap : throw new FormatException($"{what} must be a map");
    }

    /// <summary>A field's text: a scalar as written, a formula or template as its source.</summary>
    internal static string Text(IReadOnlyDictionary<string, SceneValue> map, string key) =>
        map.TryGetValue(key, out var value) ? ScriptSource.Text(value) : "";
}
