namespace World;

/// <summary>
/// One thing the player can do now: a verb done to a target, maybe with another entity (give
/// the candle to Mara, place it on the table), through an authored action or a built-in one. The
/// context is the entity the action is offered on, the one picked to choose it.
/// </summary>
public sealed class Affordance(string verb, Entity target, Entity? other, ActionSpec? spec, Entity? context, string label)
{
    public string Verb { get; } = verb;
    public Entity Target { get; } = target;
    public Entity? Object { get; } = other;
    public ActionSpec? Spec { get; } = spec;
    public Entity Context { get; } = context ?? target;

    /// <summary>The action to run: the authored action's id, else the built-in verb.</summary>
    public string Action => Spec?.Id ?? Verb;

    /// <summary>What a button shows: the given label, the action's label, or the verb.</summary>
    public string Label => label.Length > 0 ? label : Spec is { Label.Length: > 0 } ? Spec.Label : Verb;

    /// <summary>What follows the verb in <c>/do</c>: the target's name, and the other entity's after
    /// "to" (give) or "on".</summary>
    public string Args => Object == null ? Name(Target)
        : Name(Target) + (Verb.Equals("Give", StringComparison.OrdinalIgnoreCase) ? " to " : " on ") + Name(Object);

    /// <summary>What a list of choices shows: the label with what it is done to.</summary>
    public string ChoiceLabel => Label + " " + Args;

    /// <summary>Whether typed arguments lead this affordance's: nothing typed, or the start of its
    /// arguments or of the target's id, ignoring case.</summary>
    public bool MatchesArgs(string prefix)
    {
        var typed = prefix.Trim();
        return typed.Length == 0 || Args.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
            || Target.Id.StartsWith(typed, StringComparison.OrdinalIgnoreCase);
    }

    private static string Name(Entity e) => e.Name.Length > 0 ? e.Name : e.Id;
}
