namespace World;

/// <summary>
/// One thing that happened: who did it, the verb, the entities in its roles ("target", "object",
/// "by"...), its value (a line, an encoded direction...), and who observed it.
/// </summary>
public sealed class WorldEvent(int seq, string actor, string verb, IReadOnlyDictionary<string, string> roles,
    string value, IReadOnlyCollection<string> observers)
{
    /// <summary>Position in the log: <c>log.Events[e.Seq] == e</c>.</summary>
    public int Seq { get; } = seq;
    public string Actor { get; } = actor;
    public string Verb { get; } = verb;
    public IReadOnlyDictionary<string, string> Roles { get; } = roles;
    public string Value { get; } = value;
    public IReadOnlyCollection<string> Observers { get; } = observers;

    public string? Target => Role("target");
    public string? Object => Role("object");

    /// <summary>The id in a role, or null when the event has no such role.</summary>
    public string? Role(string name) => Roles.TryGetValue(name, out var id) ? id : null;
}
