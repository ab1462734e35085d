namespace World;

/// <summary>
/// A persona's goal: its id and label, who selects it ("engine" or "llm"), when it may be
/// adopted, how it scores, when it is met, its timeout in seconds (0 for none) and its steps.
/// Formulas are source text; empty means none.
/// </summary>
public sealed class GoalSpec
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Select { get; init; } = "";
    public string If { get; init; } = "";
    public string Score { get; init; } = "";
    public string Until { get; init; } = "";
    public double Timeout { get; init; }
    public IReadOnlyList<GoalStep> Steps { get; init; } = [];
}
