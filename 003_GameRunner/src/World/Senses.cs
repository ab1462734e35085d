using System.Globalization;
using Cel;
using SceneMaker;

namespace World;

/// <summary>
/// A mind's senses: the functions a formula asks them with, finding the asks in compiled formulas,
/// reading a classifier's numbered answers, and committing a turn's readings as a Sense event.
/// A committed reading is kept on the mind (<see cref="Entity.Readings"/>) and read back as
/// <c>sense.&lt;name&gt;</c> or by asking the same function again; committing also runs the
/// persona's <c>when</c> rules.
/// </summary>
public static class Senses
{
    private static readonly Dictionary<string, SenseType> Types = new SenseType[]
    {
        new("sense", SenseKind.Bool, SenseScope.Scene),
        new("sense.text", SenseKind.Text, SenseScope.Scene),
        new("sense.who", SenseKind.Who, SenseScope.Scene),
        new("sense.degree", SenseKind.Degree, SenseScope.Scene),
        new("sense.pick", SenseKind.Choice, SenseScope.Scene),
        new("sense.line", SenseKind.Bool, SenseScope.Line),
        new("sense.line_text", SenseKind.Text, SenseScope.Line),
        new("sense.line_who", SenseKind.Who, SenseScope.Line),
        new("sense.line_degree", SenseKind.Degree, SenseScope.Line),
        new("sense.line_pick", SenseKind.Choice, SenseScope.Line),
    }.ToDictionary(t => t.Function, StringComparer.Ordinal);

    /// <summary>Answers that mean nobody to a who sense.</summary>
    private static readonly HashSet<string> Nobody = new(StringComparer.OrdinalIgnoreCase) { "nobody", "no one", "none", "noone" };

    /// <summary>The sense type a function name stands for.</summary>
    public static bool TryType(string function, out SenseType type) => Types.TryGetValue(function, out type!);

    internal static IEnumerable<SenseType> All => Types.Values;

    /// <summary>The name a reading is kept under, as <see cref="SenseAsk.Key"/> builds it.</summary>
    internal static string Key(SenseType type, string ask) => type.Function + ": " + ask;

    /// <summary>
    /// Walks a compiled formula for what it senses: each call of a sense function with a literal
    /// ask (and, for a choice, a literal list of at least two options) is an ask; each
    /// <c>sense.&lt;name&gt;</c> read names a declared sense; anything else a sense function is
    /// given is a message.
    /// </summary>
    public static void Scan(Expr root, Action<SenseAsk> ask, Action<string> named, Action<string> message)
    {
        if (root is not OperationExpr op) return;
        if (TryType(op.Name, out var type))
        {
            var text = op.Args.Count > 0 && op.Args[0] is LiteralExpr { Value.Kind: CelKind.String } literal ? literal.Value.String.Trim() : "";
            var options = type.Kind == SenseKind.Choice && op.Args.Count > 1 ? Options(op.Args[1]) : null;
            if (text.Length == 0) message($"{op.Name} needs a literal ask");
            else if (type.Kind == SenseKind.Choice && (options == null || options.Count < 2))
                message($"{op.Name} needs a literal list of at least two choices");
            else if (op.Args.Count > (type.Kind == SenseKind.Choice ? 2 : 1)) message($"{op.Name} takes too many arguments");
            else ask(new SenseAsk(type, text, options ?? (IReadOnlyList<string>)Array.Empty<string>()));
            return;
        }
        if (op.Name is "member" or "index" && op.Args.Count == 2 && op.Args[0] is VariableExpr { Name: "sense" }
            && op.Args[1] is LiteralExpr { Value.Kind: CelKind.String } name)
        {
            named(name.Value.String);
            return;
        }
        foreach (var arg in op.Args) Scan(arg, ask, named, message);
    }

    private static IReadOnlyList<string>? Options(Expr list)
    {
        if (list is not OperationExpr { Name: "list" } op) return null;
        var options = new List<string>();
        foreach (var item in op.Args)
        {
            if (item is not LiteralExpr { Value.Kind: CelKind.String } literal || literal.Value.String.Trim().Length == 0) return null;
            options.Add(literal.Value.String.Trim());
        }
        return options;
    }

    /// <summary>
    /// Reads a classifier's answer, one numbered line per ask (<c>2: yes</c>, asks counted from 1).
    /// Each answer is typed by its ask: yes/no, text, an entity (through <paramref name="who"/>;
    /// "nobody" is the empty id), a degree clamped to 0..1, or one of the choices. Asks with no
    /// usable answer are listed in <paramref name="missing"/> by key.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, SceneValue>> ParsePartial(string raw, SenseAsk[] asks, Func<string, string?> who,
        out IReadOnlyList<string> missing)
    {
        var readings = new Dictionary<string, SceneValue>(StringComparer.Ordinal);
        foreach (var line in raw.Split('\n'))
        {
            var text = line.Trim().TrimStart('-', '*').Trim();
            var digits = 0;
            while (digits < text.Length && char.IsDigit(text[digits])) digits++;
            if (digits == 0 || digits >= text.Length || text[digits] is not (':' or '.' or ')')) continue;
            if (!int.TryParse(text[..digits], NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1 || n > asks.Length) continue;
            var ask = asks[n - 1];
            if (readings.ContainsKey(ask.Key)) continue;
            if (Value(ask, Unquote(text[(digits + 1)..]), who) is { } value) readings[ask.Key] = value;
        }
        missing = asks.Where(a => !readings.ContainsKey(a.Key)).Select(a => a.Key).Distinct(StringComparer.Ordinal).ToList();
        return readings;
    }

    /// <summary>Every ask's reading from a numbered answer, or null when any ask is left
    /// unanswered. A who answer is kept as the name given.</summary>
    public static IReadOnlyDictionary<string, SceneValue>? Parse(string answer, IReadOnlyList<SenseAsk> asks)
    {
        var readings = ParsePartial(answer, asks.ToArray(), name => name, out var missing);
        return missing.Count == 0 ? (IReadOnlyDictionary<string, SceneValue>)readings : null;
    }

    private static SceneValue? Value(SenseAsk ask, string text, Func<string, string?> who)
    {
        if (text.Length == 0) return null;
        switch (ask.Type.Kind)
        {
            case SenseKind.Bool:
                var word = text.TrimEnd('.', '!').ToLowerInvariant();
                return word is "yes" or "y" or "true" ? SceneValue.Bool(true) : word is "no" or "n" or "false" ? SceneValue.Bool(false) : null;
            case SenseKind.Text:
                return SceneValue.String(text);
            case SenseKind.Who:
                if (Nobody.Contains(text.TrimEnd('.'))) return SceneValue.String("");
                return who(text.TrimEnd('.')) is { } id ? SceneValue.String(id) : null;
            case SenseKind.Degree:
                var number = text.TrimEnd('.');
                return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var degree) && double.IsFinite(degree)
                    ? SceneValue.Number(Math.Clamp(degree, 0, 1)) : null;
            default:
                var choice = ask.Options.FirstOrDefault(o => string.Equals(o, text.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
                return choice == null ? null : SceneValue.String(choice);
        }
    }

    private static string Unquote(string text)
    {
        text = text.Trim();
        return text.Length >= 2 && text[0] is '"' or '\'' or '`' && text[^1] == text[0] ? text[1..^1].Trim() : text;
    }

    /// <summary>The entity a classifier named: by id or by name, ignoring case; "you" and "the
    /// player" name the player. Null when nobody in the world answers to it.</summary>
    public static string? Who(World world, string name)
    {
        var text = Unquote(name);
        if (text.Equals("you", StringComparison.OrdinalIgnoreCase) || text.Equals("the player", StringComparison.OrdinalIgnoreCase))
            return world.Player?.Id;
        return (world.Get(text) ?? world.Entities.FirstOrDefault(e => e.Name.Equals(text, StringComparison.OrdinalIgnoreCase)))?.Id;
    }

    /// <summary>
    /// Records a turn's readings as a Sense event heard only by the mind, its roles the fields of
    /// the event it answers (<c>seq</c>, <c>actor</c>, <c>verb</c>…), keeps them on the mind, and
    /// then runs each of the persona's <c>when</c> rules whose condition now holds.
    /// </summary>
    public static WorldEvent Commit(World world, EventLog events, Entity mind, IReadOnlyDictionary<string, SceneValue> readings,
        IReadOnlyDictionary<string, string> causeFields)
    {
        var e = events.Add(mind.Id, "Sense", causeFields, DataValues.Encode(SceneValue.Map(readings)), new[] { mind.Id });
        Stage.Apply(world, e);
        if (PersonaSystem.Get(world, mind) is { } persona)
            foreach (var rule in persona.Whens)
            {
                var scope = PersonaSystem.WhenScope(world, mind, persona, causeFields);
                if (!Reading(world, mind, () => Scripting.Cond(world, rule.Cond, scope, new Site(persona.Id, rule.Id, "cond"))))
                    continue;
                Reading(world, mind, () => Effects.Apply(world, events, rule.Effects, mind, null, null, scope, new Site(persona.Id, rule.Id, "value")));
            }
        return e;
    }

    /// <summary>The readings and roles a Sense event carries; false for any other event.</summary>
    public static bool Decode(WorldEvent e, out IReadOnlyDictionary<string, SceneValue> readings, out IReadOnlyDictionary<string, string> roles)
    {
        readings = new Dictionary<string, SceneValue>(StringComparer.Ordinal);
        roles = e.Roles;
        if (e.Verb != "Sense") return false;
        SceneValue value;
        try { value = DataValues.Decode(e.Value); }
        catch (FormatException) { return false; }
        if (value.Kind != SceneValueKind.Map) return false;
        readings = value.AsMap;
        return true;
    }

    /// <summary>Runs formulas as the mind: its sense functions answer from its readings.</summary>
    internal static T Reading<T>(World world, Entity mind, Func<T> run)
    {
        var previous = world.Sensing;
        world.Sensing = mind;
        try { return run(); }
        finally { world.Sensing = previous; }
    }

    internal static void Reading(World world, Entity mind, Action run) => Reading(world, mind, () => { run(); return 0; });

    /// <summary>The reading a sense function asks for, for the mind whose formula runs; before any
    /// reading it is no, nothing, nobody, 0 or no choice.</summary>
    internal static CelValue Ask(World world, SenseType type, string ask) =>
        world.Sensing is { } mind && mind.Readings.TryGetValue(Key(type, ask), out var value)
            ? Scripting.ToCel(value)
            : type.Kind switch
            {
                SenseKind.Bool => CelValue.FromBool(false),
                SenseKind.Degree => CelValue.FromNumber(0),
                _ => CelValue.FromString(""),
            };

    /// <summary>The <c>sense</c> a mind's formulas read: each declared sense by name, with its
    /// reading (or the no-reading default).</summary>
    internal static CelValue Named(World world, Entity mind, Persona persona) =>
        Reading(world, mind, () => CelValue.FromMap(persona.Senses.Select(kv =>
            KeyValuePair.Create(kv.Key, Ask(world, kv.Value.Type, kv.Value.Ask)))));
}
