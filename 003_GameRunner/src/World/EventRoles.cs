namespace World;

/// <summary>The role sets events are recorded with.</summary>
public static class EventRoles
{
    public static IReadOnlyDictionary<string, string> None { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>An event aimed at an object, e.g. the listener of a line; none when there is no
    /// id.</summary>
    public static IReadOnlyDictionary<string, string> Object(string? id) =>
        string.IsNullOrEmpty(id) ? None : new Dictionary<string, string>(StringComparer.Ordinal) { ["object"] = id };

    public static IReadOnlyDictionary<string, string> Target(string id) =>
        new Dictionary<string, string>(StringComparer.Ordinal) { ["target"] = id };

    /// <summary>An action's target, and the object it is done with when there is one.</summary>
    public static IReadOnlyDictionary<string, string> TargetObject(string target, string? obj)
    {
        var roles = new Dictionary<string, string>(StringComparer.Ordinal) { ["target"] = target };
        if (obj != null) roles["object"] = obj;
        return roles;
    }
}
