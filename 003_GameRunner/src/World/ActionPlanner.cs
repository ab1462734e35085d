using Cel;

namespace World;

/// <summary>Whether an action may be taken now.</summary>
public static class ActionPlanner
{
    /// <summary>Whether <paramref name="actor"/> may take the action on <paramref name="target"/>:
    /// the target is in the world and not hidden, and the action's condition holds for them.</summary>
    public static bool CanRun(World world, Entity actor, Entity target, ActionSpec spec) =>
        world.Get(target.Id) != null && !target.Hidden
        && Scripting.Cond(world, spec.Cond, Chosen(actor, target, null), new Site(actor.Id, spec.Id, "cond"));

    /// <summary>The names a chosen action's formulas read: its roles as ids.</summary>
    internal static IReadOnlyDictionary<string, CelValue> Chosen(Entity actor, Entity? target, Entity? obj) =>
        new Dictionary<string, CelValue>(StringComparer.Ordinal)
        {
            ["actor"] = Scripting.Id(actor.Id),
            ["target"] = Scripting.Id(target?.Id ?? ""),
            ["object"] = Scripting.Id(obj?.Id ?? ""),
        };
}
