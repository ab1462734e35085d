using Cel;
using SceneMaker;

namespace World;

/// <summary>
/// Assembles what a mind knows on its turn from the world and the log: its prompt rendered for
/// this moment, what is around it and who hears it, the events it witnessed (what it said, what
/// was said and done where it could see or hear, its own thoughts, the narration), and the
/// actions and goals it may take now, numbered from 1.
/// </summary>
public static class NpcTurn
{
    /// <summary>How many witnessed events a turn remembers when no window is given.</summary>
    public const int DefaultWindow = 40;

    /// <summary>How far a mind sees what is around it.</summary>
    private const double Sight = 12;

    /// <summary>
    /// The full turn: <see cref="Transcript"/> plus the options. Each action of the mind's own (its
    /// persona's, its prefab's, and the game's shared <paramref name="builtins"/>) that is not a
    /// reaction is offered on each entity it could be aimed at (whom the turn speaks to, who caused
    /// it, who hears it) where its condition holds; each goal the LLM selects that the mind may
    /// adopt is offered too.
    /// </summary>
    public static NpcTurnContext Build(World world, Entity self, EventLog log, IReadOnlyList<WorldEvent> causes, int window,
        IReadOnlyDictionary<string, ActionSpec> builtins, IReadOnlyCollection<string> audience, string addressee, string direction)
    {
        var targets = new[] { addressee }.Concat(causes.Select(c => c.Actor)).Concat(audience)
            .Distinct(StringComparer.Ordinal).Select(world.Get)
            .Where(e => e != null && e != self && !e.Hidden).Select(e => e!).ToList();
        var candidates = new List<ActionCandidate>();
        var specs = PersonaSystem.Actions(world, self).Concat(builtins.Values).Where(a => !a.IsReaction)
            .GroupBy(a => a.Id, StringComparer.Ordinal).Select(g => g.First());
        foreach (var spec in specs)
            foreach (var target in targets)
                if (ActionPlanner.CanRun(world, self, target, spec))
                    candidates.Add(new ActionCandidate(candidates.Count + 1, target, null, spec, null));
        foreach (var goal in PersonaSystem.Goals(world, self).Where(g => g.Select == "llm" && GoalRunner.Eligible(world, self, g)))
            candidates.Add(new ActionCandidate(candidates.Count + 1, self, null,
                new ActionSpec { Id = goal.Id, Verb = "Pursue", Label = goal.Label.Length > 0 ? goal.Label : goal.Id }, goal));
        return Context(world, self, log, causes, window, audience, candidates, addressee, direction);
    }

    /// <summary>What the mind knows without its options, as its sense turn reads it.</summary>
    public static NpcTurnContext Transcript(World world, Entity self, EventLog log, IReadOnlyList<WorldEvent> causes, int window,
        IReadOnlyCollection<string> audience) =>
        Context(world, self, log, causes, window, audience, [], "", "");

    private static NpcTurnContext Context(World world, Entity self, EventLog log, IReadOnlyList<WorldEvent> causes, int window,
        IReadOnlyCollection<string> audience, IReadOnlyList<ActionCandidate> candidates, string addressee, string direction)
    {
        var answered = causes.Select(c => c.Seq).ToHashSet();
        var before = log.Events.Where(e => !answered.Contains(e.Seq) && Witnessed(self, e))
            .Select(e => Line(world, self, e)).Where(l => l.Length > 0).ToList();
        var transcript = before.Skip(Math.Max(0, before.Count - (window > 0 ? window : DefaultWindow))).ToList();
        var latest = causes.Select(e => Line(world, self, e)).Where(l => l.Length > 0).ToList();
        var hearers = audience.Where(id => id != self.Id).Select(id => world.Get(id)).Where(e => e != null)
            .Select(e => NpcPromptRenderer.Name(e!)).ToList();
        return new NpcTurnContext(self, Prompt(world, self, causes.LastOrDefault()), Perception.Observe(world, self, Sight), hearers,
            transcript, latest, candidates, addressee, world.Get(addressee) is { } to ? NpcPromptRenderer.Name(to) : addressee, direction);
    }

    /// <summary>The persona's prompt for this moment: a template renders with the mind's name,
    /// itself, its state and senses, and the event it answers.</summary>
    private static string Prompt(World world, Entity self, WorldEvent? cause)
    {
        var persona = PersonaSystem.Get(world, self);
        if (persona == null || !persona.Prompt.Contains("{{", StringComparison.Ordinal)) return persona?.Prompt ?? "";
        var scope = new Dictionary<string, CelValue>(StringComparer.Ordinal)
        {
            ["cause"] = cause == null ? CelValue.Null : Effects.Cause(Effects.CauseFields(cause)),
            ["data"] = CelValue.FromMap(Array.Empty<KeyValuePair<string, CelValue>>()),
            ["name"] = Scripting.Id(self.Name),
            ["self"] = Scripting.Ref(self),
            ["sense"] = Senses.Named(world, self, persona),
            ["state"] = Scripting.ToCel(SceneValue.Map(self.State)),
        };
        return Senses.Reading(world, self, () => Scripting.Render(world, persona.Prompt, scope, new Site(persona.Id, "prompt", "")));
    }

    /// <summary>Whether the mind knows of the event: it did it, observed it, or it is narration;
    /// stagecraft and footsteps are left out, and thoughts are known only to the thinker.</summary>
    private static bool Witnessed(Entity self, WorldEvent e) => e.Verb switch
    {
        "Narrate" => true,
        "Thought" => e.Actor == self.Id,
        "Move" or "Turn" => false,
        _ => !EventVerbs.IsInternal(e.Verb) && (e.Actor == self.Id || e.Observers.Contains(self.Id)),
    };

    /// <summary>One event as the mind tells it, in the second person for itself.</summary>
    internal static string Line(World world, Entity self, WorldEvent e)
    {
        string Who(string? id) => id == null ? "" : id == self.Id ? "you" : world.Get(id) is { } x ? NpcPromptRenderer.Name(x) : id;
        var actor = e.Actor == self.Id ? "You" : Who(e.Actor);
        switch (e.Verb)
        {
            case "Narrate":
                return e.Value.Length > 0 ? "(" + e.Value + ")" : "";
            case "Thought":
                return "(You thought: " + e.Value + ")";
            case "Say":
                if (e.Value.Length == 0) return "";
                var to = e.Object is { } listener ? " to " + Who(listener) : "";
                var cut = e.Role("by") is { } by ? " (cut off by " + Who(by) + ")" : "";
                return $"{actor} said{to}: \"{e.Value}\"{cut}";
            default:
                var line = actor + " " + e.Verb.ToLowerInvariant();
                if (e.Target is { } target) line += " " + Who(target);
                if (e.Object is { } obj) line += (e.Target != null ? " with " : " ") + Who(obj);
                return e.Value.Length > 0 ? $"{line}, saying \"{e.Value}\"" : line;
        }
    }
}
