using World;

namespace GameRunner;

/// <summary>One way a world can resolve -- the condition it falls on and the cue it plays.</summary>
public sealed class OutcomeDef
{
    public OutcomeDef(string id, string label, string when, string cue)
    {
        Id = id;
        Label = label;
        When = when;
        Cue = cue;
    }

    public string Id { get; }
    public string Label { get; }
    public string When { get; }
    public string Cue { get; }
}

public static class OutcomeRules
{
    /// <summary>
    /// Conditions run with actor, target and object bound to empty ids, because an outcome has no
    /// event behind it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Cel.CelValue> Scope = new Dictionary<string, Cel.CelValue>
    {
        ["actor"] = Scripting.Id(""), ["target"] = Scripting.Id(""), ["object"] = Scripting.Id(""),
    };

    /// <summary>Fires the first authored ending, in data order, whose `when` holds; nothing once the world already
    /// has an outcome.</summary>
    public static OutcomeDef? Tick(IReadOnlyList<OutcomeDef> outcomes, World.World world, EventLog events)
    {
        // An outcome is final: once set, no later tick fires another one.
        if (world.Outcome.Length > 0) return null;
        foreach (var o in outcomes)
        {
            if (!Scripting.Cond(world, o.When, Scope, new Site("outcome", o.Id, "when"))) continue;
            // Emit comes before the cue is queued, so the log records the outcome ahead of
            // anything the cue plays.
            Stage.Emit(world, events, "", "Outcome", o.Id);
            world.QueueCue(o.Cue);
            return o;
        }
        return null;
    }

    public static string Label(IReadOnlyList<OutcomeDef> outcomes, string id) =>
        outcomes.FirstOrDefault(o => o.Id == id)?.Label ?? id;

}
