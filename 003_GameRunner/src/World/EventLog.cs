namespace World;

/// <summary>The world's memory: every event in the order it happened.</summary>
public sealed class EventLog
{
    private readonly List<WorldEvent> _events = new();

    public IReadOnlyList<WorldEvent> Events => _events;

    /// <summary>The seq the next event will get.</summary>
    public int NextSeq => _events.Count;

    /// <summary>Records an event with its roles and the ids that observed it (each once).</summary>
    public WorldEvent Add(string actor, string verb, IReadOnlyDictionary<string, string> roles, string value,
        IEnumerable<string> observers)
    {
        var e = new WorldEvent(NextSeq, actor, verb, new Dictionary<string, string>(roles, StringComparer.Ordinal),
            value, observers.Distinct(StringComparer.Ordinal).ToArray());
        _events.Add(e);
        return e;
    }
}
