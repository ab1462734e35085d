namespace World;

/// <summary>Every distinct ask a persona's formulas read, in first-seen order: what its sense turn
/// asks the classifier.</summary>
public sealed class SensePlan(IReadOnlyList<SenseAsk> asks)
{
    public static SensePlan Empty { get; } = new(Array.Empty<SenseAsk>());

    public IReadOnlyList<SenseAsk> Asks { get; } = asks;
}
