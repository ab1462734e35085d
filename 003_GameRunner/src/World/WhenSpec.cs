namespace World;

/// <summary>A persona's when rule: its id, the condition (formula source) and the effects it
/// makes when the condition holds.</summary>
public sealed record WhenSpec(string Id, string Cond, IReadOnlyList<Direction> Effects);
