using SceneMaker;

namespace World;

/// <summary>
/// The actions every world knows without a script: Take a takeable thing into a free hand, Give
/// what is held (the target) to a person (the object), Place what is held on something, and
/// Support, resting on a seat that offers a pose.
/// </summary>
public static class WorldActions
{
    /// <summary>The hand a taken thing goes to.</summary>
    private const string Hand = "hand_r";

    private static readonly HashSet<string> Builtins = new(StringComparer.OrdinalIgnoreCase) { "Take", "Give", "Place", "Support" };

    public static bool IsBuiltin(string verb) => Builtins.Contains(verb);

    /// <summary>Carries out a built-in action; false, with the world unchanged, when it cannot be
    /// done now.</summary>
    public static bool ApplyBuiltin(World world, string actorId, string action, string targetId, string? objectId = null)
    {
        if (world.Get(actorId) is not { } actor || world.Get(targetId) is not { } target || target == actor) return false;
        var other = objectId == null ? null : world.Get(objectId);
        switch (action.ToLowerInvariant())
        {
            case "take":
                if (!target.Takeable || target.Hidden || target.Holder != null || world.HeldBy(actor.Id) != null) return false;
                Hold(target, actor);
                return true;
            case "give":
                if (target.Holder != actor.Id || other is not { Person: true } || other == actor || world.HeldBy(other.Id) != null)
                    return false;
                Hold(target, other);
                return true;
            case "place":
                if (target.Holder != actor.Id || other == null || other == target) return false;
                var top = world.WorldPosition(other) + other.ColliderOffset + new Vec3(0, other.HalfExtents.Y, 0);
                target.Holder = target.HeldSocket = null;
                target.ParentId = null;
                target.Position = top;
                return true;
            case "support":
                return world.Settle(actor, target);
            default:
                return false;
        }
    }

    private static void Hold(Entity thing, Entity holder)
    {
        thing.Holder = holder.Id;
        thing.HeldSocket = Hand;
    }
}
