namespace World;

/// <summary>An action's reaction scores by role (<see cref="Subject.Roles"/>), each a formula
/// source.</summary>
public sealed class ReactRules(IReadOnlyDictionary<string, string> rules)
{
    public static ReactRules None { get; } = new(new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>The role's score formula, or empty when the action sets none.</summary>
    public string Rule(string role) => rules.TryGetValue(role, out var source) ? source : "";
}
