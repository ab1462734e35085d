namespace World;

/// <summary>
/// A supported posture: its id ("seated"), the verb, preposition and past form that narrate it
/// ("sit", "on", "sat on"), and its weight.
/// </summary>
public sealed class PostureDef(string id, string verb, string prep, string past, double weight)
{
    public string Id { get; } = id;
    public string Verb { get; } = verb;
    public string Prep { get; } = prep;
    public string Past { get; } = past;
    public double Weight { get; } = weight;
}
