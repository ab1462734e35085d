namespace World;

/// <summary>Who notices an action.</summary>
public static class ActionEvents
{
    /// <summary>How far an action is seen.</summary>
    public const double Sight = 12;

    /// <summary>The actor, the entities in the action's roles, and every person aware of the
    /// actor within sight; an action with an <c>observable</c> formula is noticed by a bystander
    /// only when it holds for that observer.</summary>
    public static IReadOnlyCollection<string> Observers(World world, Entity actor, ActionSpec? spec, IReadOnlyDictionary<string, string> roles)
    {
        var seen = new List<string> { actor.Id };
        seen.AddRange(roles.Values.Where(id => world.Get(id) != null));
        foreach (var e in world.Entities)
        {
            if (seen.Contains(e.Id) || !(e.Person || e.Mind != null) || !Perception.Aware(world, actor, e, Sight)) continue;
            if (spec is { Observable.Length: > 0 } && !Scripting.Cond(world, spec.Observable, new Dictionary<string, Cel.CelValue>(StringComparer.Ordinal)
                {
                    ["actor"] = Scripting.Id(actor.Id),
                    ["observer"] = Scripting.Id(e.Id),
                    ["target"] = Scripting.Id(roles.GetValueOrDefault("target", "")),
                    ["object"] = Scripting.Id(roles.GetValueOrDefault("object", "")),
                }, new Site(actor.Id, spec.Id, "observable")))
                continue;
            seen.Add(e.Id);
        }
        return seen.Distinct(StringComparer.Ordinal).ToList();
    }
}
