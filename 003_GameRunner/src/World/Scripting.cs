using Cel;
using SceneMaker;

namespace World;

/// <summary>
/// The game's side of Cel: the functions formulas may call on the world, and the calls that run a
/// cartridge formula or template against live world state. Programs compiled at load are looked
/// up by their source text; other text is compiled on first use against an open scope. A formula
/// that cannot compile or run fails with its site in the message.
/// </summary>
public static class Scripting
{
    public static IReadOnlyDictionary<string, CelValue> EmptyScope { get; } = new Dictionary<string, CelValue>(StringComparer.Ordinal);

    /// <summary>
    /// Cel's arithmetic plus the world's vocabulary, bound to <paramref name="world"/>:
    /// <c>state(entity, name)</c> reads a state entry (null when unset) and
    /// <c>emotion(entity, name)</c> an emotion's level now (0 when never felt). An entity is its id
    /// or an <c>{id, name}</c> reference. The sense functions (<c>sense("…")</c>,
    /// <c>sense.pick("…", [...])</c>…) answer from the readings of the mind whose formula runs.
    /// </summary>
    public static FunctionRegistry Functions(World world)
    {
        if (world.Registry is { } built) return built;
        var registry = Builtins.Create();
        registry.Add("state", CelType.Dyn, CelType.Dyn, CelType.String, args =>
            Subject(world, args[0]) is { } e && e.State.TryGetValue(Cast.ToDisplayString(args[1]), out var value) ? ToCel(value) : CelValue.Null);
        registry.Add("emotion", CelType.Number, CelType.Dyn, CelType.String, args =>
            CelValue.FromNumber(Subject(world, args[0]) is { } e ? Feelings.Level(e, Cast.ToDisplayString(args[1]), world.Time) : 0));
        foreach (var type in Senses.All)
        {
            var result = type.Kind switch { SenseKind.Bool => CelType.Bool, SenseKind.Degree => CelType.Number, _ => CelType.String };
            if (type.Kind == SenseKind.Choice)
                registry.Add(type.Function, result, CelType.String, CelType.List, args => Senses.Ask(world, type, Cast.ToDisplayString(args[0])));
            else registry.Add(type.Function, result, CelType.String, args => Senses.Ask(world, type, Cast.ToDisplayString(args[0])));
        }
        return world.Registry = registry;
    }

    /// <summary>Whether a condition holds; a blank condition always does.</summary>
    public static bool Cond(World world, string? source, IReadOnlyDictionary<string, CelValue> scope, Site site) =>
        string.IsNullOrWhiteSpace(source) || Cast.ToBoolean(Run(world, source, scope, site));

    /// <summary>A formula's number; a blank formula scores 0.</summary>
    public static double Score(World world, string? source, IReadOnlyDictionary<string, CelValue> scope, Site site) =>
        string.IsNullOrWhiteSpace(source) ? 0 : Cast.ToNumber(Run(world, source, scope, site));

    /// <summary>The items of a list formula; a blank formula, or one that gives no list, has none.</summary>
    public static IReadOnlyList<CelValue> List(World world, string? source, IReadOnlyDictionary<string, CelValue> scope, Site site) =>
        !string.IsNullOrWhiteSpace(source) && Run(world, source, scope, site) is { Kind: CelKind.List } value ? value.List : CelList.Empty;

    /// <summary>Renders a template. A <c>{{#pick}}</c> draws from the world's seed, its turn and the
    /// site, so the same turn renders the same text.</summary>
    public static string Render(World world, string text, IReadOnlyDictionary<string, CelValue> scope, Site site)
    {
        var program = world.Programs.Template(text);
        if (program == null)
        {
            program = TemplateProgram.Compile(text, ScopeProfile.Any, Functions(world), out var error)
                ?? throw new InvalidOperationException($"{site}: {error}");
            world.Programs.Add(text, program);
        }
        try { return program.Render(scope, Functions(world), Entropy(world, site)); }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException)
        {
            throw new InvalidOperationException($"{site}: {error.Message}", error);
        }
    }

    /// <summary>A formula's value; a blank formula is null.</summary>
    internal static CelValue Value(World world, string? source, IReadOnlyDictionary<string, CelValue> scope, Site site) =>
        string.IsNullOrWhiteSpace(source) ? CelValue.Null : Run(world, source, scope, site);

    /// <summary>An entity id as a formula value.</summary>
    public static CelValue Id(string id) => CelValue.FromString(id);

    /// <summary>An entity as a formula value: <c>{id, name}</c>.</summary>
    public static CelValue Ref(Entity e) => CelValue.FromMap(new Dictionary<string, CelValue>(StringComparer.Ordinal)
    {
        ["id"] = CelValue.FromString(e.Id),
        ["name"] = CelValue.FromString(e.Name),
    });

    /// <summary>Why a script (template text) does not compile against the world's functions, or
    /// null when it does.</summary>
    public static string? Diagnose(World world, string script)
    {
        TemplateProgram.Compile(script, ScopeProfile.Any, Functions(world), out var error);
        return error;
    }

    /// <summary>Every function a formula may call, as "name(args) -> result", by name.</summary>
    public static IEnumerable<string> Signatures()
    {
        var registry = Functions(new World());
        return registry.Names.OrderBy(n => n, StringComparer.Ordinal).Select(registry.Signature).ToList();
    }

    /// <summary>A scene value as a formula value.</summary>
    internal static CelValue ToCel(SceneValue value) => value.Kind switch
    {
        SceneValueKind.String => CelValue.FromString(value.AsString),
        SceneValueKind.Number => CelValue.FromNumber(value.AsNumber),
        SceneValueKind.Bool => CelValue.FromBool(value.AsBool),
        SceneValueKind.List => CelValue.FromList(value.AsList.Select(ToCel)),
        SceneValueKind.Map => CelValue.FromMap(value.AsMap.Select(kv => KeyValuePair.Create(kv.Key, ToCel(kv.Value)))),
        _ => CelValue.Null,
    };

    /// <summary>A formula value as a scene value.</summary>
    internal static SceneValue ToScene(CelValue value) => value.Kind switch
    {
        CelKind.String => SceneValue.String(value.String),
        CelKind.Number => SceneValue.Number(value.Number),
        CelKind.Bool => SceneValue.Bool(value.Bool),
        CelKind.List => SceneValue.List(value.List.Select(ToScene).ToList()),
        CelKind.Map => SceneValue.Map(value.Map.ToDictionary(kv => kv.Key, kv => ToScene(kv.Value), StringComparer.Ordinal)),
        _ => SceneValue.Null(),
    };

    private static CelValue Run(World world, string source, IReadOnlyDictionary<string, CelValue> scope, Site site)
    {
        var program = world.Programs.Formula(source);
        if (program == null)
        {
            program = CelProgram.Compile(source, ScopeProfile.Any, Functions(world), CelType.Dyn, out var error)
                ?? throw new InvalidOperationException($"{site}: {error}");
            world.Programs.Add(source, program);
        }
        try { return program.Run(scope, Functions(world)); }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException)
        {
            throw new InvalidOperationException($"{site}: {error.Message}", error);
        }
    }

    /// <summary>The entity an argument names: an id, or a reference's id.</summary>
    private static Entity? Subject(World world, CelValue value) => value.Kind switch
    {
        CelKind.String => world.Get(value.String),
        CelKind.Map when value.Map.TryGetValue("id", out var id) => world.Get(id.String),
        _ => null,
    };

    /// <summary>Numbers in [0, 1) from a splitmix64 stream seeded by the world's seed, its turn and
    /// the site.</summary>
    private static Func<double> Entropy(World world, Site site)
    {
        var state = unchecked((ulong)world.Seed ^ Ids.Hash(site.ToString()) ^ (ulong)world.Turn * 0x9E3779B97F4A7C15UL);
        return () =>
        {
            state = unchecked(state + 0x9E3779B97F4A7C15UL);
            var z = state;
            z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
            z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
            z ^= z >> 31;
            return (z >> 11) * (1.0 / 9007199254740992.0);
        };
    }
}
