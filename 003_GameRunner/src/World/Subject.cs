namespace World;

/// <summary>
/// Whom an effect line writes to: one of the action's roles (<see cref="Roles"/>), a named entity,
/// or the world itself.
/// </summary>
public sealed record Subject(bool IsWorld, bool IsRole, string Name)
{
    /// <summary>The roles an action binds, the names a role subject and a reaction rule take.</summary>
    public static string[] Roles { get; } = ["actor", "target", "object", "observer"];
}
