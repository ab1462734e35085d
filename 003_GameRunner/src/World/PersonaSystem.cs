using Cel;
using SceneMaker;

namespace World;

/// <summary>
/// The personas behind minds: an entity's persona, everything it may do and pursue, and the social
/// reactions every mind carries unless its persona shadows one with an action of the same id.
/// </summary>
public static class PersonaSystem
{
    /// <summary>
    /// The built-in social reactions: <c>attend</c> faces whoever addresses the mind, <c>reply</c>
    /// answers whoever addresses it, <c>chime</c> may join an exchange addressed to someone else
    /// nearby, and <c>stir</c> breaks a silence when the pulse beats.
    /// </summary>
    public static IReadOnlyList<ActionSpec> SocialDefaults { get; } =
    [
        new ActionSpec
        {
            Id = "attend", Verb = "Attend", Label = "Attend", Past = "attended", On = "Say", Cond = "cause.object == actor",
            Effects = [new Direction { Path = "watch", Field = "watch", Wrote = "watch", Args = [Formula("cause.actor")] }],
        },
        new ActionSpec
        {
            Id = "reply", Verb = "Reply", Label = "Reply", Past = "replied", On = "Say", Cond = "cause.object == actor",
            Say = new Speech("target", "", "..."),
        },
        new ActionSpec
        {
            Id = "chime", Verb = "Chime", Label = "Chime in", Past = "chimed in", On = "Say",
            Cond = "cause.object != '' && cause.object != actor && cause.actor != actor",
            Say = new Speech("target", "Join the conversation only if you have something to add", "..."),
        },
        new ActionSpec
        {
            Id = "stir", Verb = "Stir", Label = "Stir", Past = "stirred", On = "Pulse", Cond = "cause.actor != actor",
            Say = new Speech("target", "The room has gone quiet; say something in character to break the silence", "..."),
        },
    ];

    public static Persona? Get(World world, Entity? e) =>
        e?.Mind is { } mind && world.Personas.TryGetValue(mind.Persona, out var persona) ? persona : null;

    /// <summary>Every action listed on the entity: its persona's, its prefab's, and for a mind the
    /// social reactions its persona does not shadow.</summary>
    public static IEnumerable<ActionSpec> Actions(World world, Entity e)
    {
        var own = (Get(world, e)?.Actions ?? []).Concat(e.Actions).ToList();
        return e.Mind == null ? own : own.Concat(SocialDefaults.Where(s => own.All(a => a.Id != s.Id)));
    }

    public static IEnumerable<GoalSpec> Goals(World world, Entity e) => Get(world, e)?.Goals ?? [];

    /// <summary>The names a <c>when</c> rule reads: the mind, the event it answers, its senses and
    /// its state.</summary>
    internal static IReadOnlyDictionary<string, CelValue> WhenScope(World world, Entity mind, Persona persona,
        IReadOnlyDictionary<string, string> cause) => new Dictionary<string, CelValue>(StringComparer.Ordinal)
    {
        ["actor"] = Scripting.Id(mind.Id),
        ["cause"] = Effects.Cause(cause),
        ["sense"] = Senses.Named(world, mind, persona),
        ["state"] = Scripting.ToCel(SceneValue.Map(mind.State)),
    };

    private static SceneValue Formula(string source) =>
        SceneValue.Map(new Dictionary<string, SceneValue>(StringComparer.Ordinal) { ["$cel"] = SceneValue.String(source) });
}
