namespace World;

/// <summary>
/// What the player can do, and to what: the actions entities around the player offer whose
/// condition holds, and the built-in ones the world allows now (take a thing, give or place what
/// is held, rest on a seat).
/// </summary>
public static class Affordances
{
    /// <summary>How far around the player affordances are offered.</summary>
    public const double Radius = 12;

    /// <summary>How near something must be to be at hand.</summary>
    public const double Reach = 2.5;

    /// <summary>Everything the player can do now, nearest first; nothing without a player.</summary>
    public static IReadOnlyList<Affordance> For(World world, Entity? player)
    {
        var offered = new List<Affordance>();
        if (player == null) return offered;
        var held = world.HeldBy(player.Id);
        var around = world.Entities
            .Where(e => (e.Person || e.Name.Length > 0 || e.Desc.Length > 0) && Perception.Aware(world, player, e, Radius))
            .OrderBy(e => (world.WorldPosition(e) - world.WorldPosition(player)).Length).ToList();
        foreach (var e in around)
        {
            foreach (var spec in e.Actions)
                if (!spec.IsReaction && !spec.Mark && ActionPlanner.CanRun(world, player, e, spec))
                    offered.Add(new Affordance(spec.Verb.Length > 0 ? spec.Verb : spec.Id, e, null, spec, e, ""));
            if (e.Takeable && e.Holder == null && held == null)
                offered.Add(new Affordance("Take", e, null, null, e, ""));
            if (held != null && e.Person && e != held && world.HeldBy(e.Id) == null)
                offered.Add(new Affordance("Give", held, e, null, e, ""));
            if (held != null && e.Solid && !e.Person && e != held)
                offered.Add(new Affordance("Place", held, e, null, e, ""));
            if (e.Anchor is { Pose.Length: > 0 } && world.Entities.All(o => o.Support?.Target != e.Id))
                offered.Add(new Affordance("Support", e, null, null, e, ""));
        }
        return offered;
    }

    /// <summary>What the player can do with one entity, picked in the world.</summary>
    public static IReadOnlyList<Affordance> ForTarget(World world, Entity player, Entity picked) =>
        For(world, player).Where(a => a.Context == picked).ToList();

    /// <summary>What is at hand: the entity nearest the player's gaze that offers anything within
    /// reach, and everything offered within reach, nearest first.</summary>
    public static (Entity? Focus, IReadOnlyList<Affordance> Actions) Contextual(World world, Entity player)
    {
        var near = For(world, player).Where(a => (world.WorldPosition(a.Context) - world.WorldPosition(player)).Length <= Reach).ToList();
        var contexts = near.Select(a => a.Context).ToHashSet();
        var focus = Perception.GazeTargets(world, player, contexts.Contains, 90, Reach).FirstOrDefault();
        return (focus, near);
    }
}
