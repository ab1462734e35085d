using Cel;

namespace World;

/// <summary>Carrying out an action: the event everyone who notices it observes, then its
/// effects.</summary>
public static class ActionExec
{
    /// <summary>
    /// Records the action by its verb, aimed at the target (and done with the object), carrying
    /// the line spoken with it, and makes its effects so.
    /// </summary>
    public static WorldEvent Perform(World world, EventLog events, Entity actor, ActionSpec spec, Entity target, Entity? obj = null,
        string? line = null) =>
        Perform(world, events, actor, spec, target, obj, line, ActionPlanner.Chosen(actor, target, obj));

    /// <summary>Performs an action whose formulas read <paramref name="scope"/>, as a reaction's
    /// read the event it answers.</summary>
    internal static WorldEvent Perform(World world, EventLog events, Entity actor, ActionSpec spec, Entity target, Entity? obj,
        string? line, IReadOnlyDictionary<string, CelValue> scope)
    {
        var roles = EventRoles.TargetObject(target.Id, obj?.Id);
        var e = events.Add(actor.Id, spec.Verb.Length > 0 ? spec.Verb : spec.Id, roles, line ?? "", ActionEvents.Observers(world, actor, spec, roles));
        Stage.Apply(world, e);
        Effects.Apply(world, events, spec.Effects, actor, target, obj, scope, new Site(actor.Id, spec.Id, "value"));
        return e;
    }

    /// <summary>Whether the action is spoken: it has a line, and whom it is said to is in the
    /// world. A spoken action is performed once its line is said.</summary>
    public static bool Speaks(World world, Entity actor, ActionSpec spec, Entity target, Entity? obj) =>
        spec.Say != null && Addressee(world, spec.Say, actor, target, obj) != null;

    /// <summary>Whom a line is said to: a role of the action, or an entity by id.</summary>
    internal static Entity? Addressee(World world, Speech speech, Entity actor, Entity? target, Entity? obj) =>
        speech.Addressee switch
        {
            "" or "target" => target,
            "actor" => actor,
            "object" => obj,
            var id => world.Get(id),
        };
}
