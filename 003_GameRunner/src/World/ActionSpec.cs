namespace World;

/// <summary>
/// An authored action: its id, the verb it is performed and heard as, its label and past form,
/// the event verb it reacts to (<see cref="On"/>; empty for an action chosen on its own), its
/// condition, score and observability formulas, its reaction scores, whether it marks the actor,
/// the line it has spoken, and its effects. Formulas are source text; empty means none.
/// </summary>
public sealed class ActionSpec
{
    public string Id { get; init; } = "";
    public string Verb { get; init; } = "";
    public string Label { get; init; } = "";
    public string Past { get; init; } = "";
    public string On { get; init; } = "";
    public string Cond { get; init; } = "";
    public string Score { get; init; } = "";
    public string Observable { get; init; } = "";
    public bool Mark { get; init; }
    public ReactRules React { get; init; } = ReactRules.None;
    public Speech? Say { get; init; }
    public IReadOnlyList<Direction> Effects { get; init; } = [];

    /// <summary>A reaction runs when the event it is on happens, never by choice.</summary>
    public bool IsReaction => On.Length > 0;
}
