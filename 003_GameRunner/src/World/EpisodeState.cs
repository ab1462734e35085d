namespace World;

/// <summary>An episode as it stood at one of its records: the world, the event history that led
/// there, the records so far, the tick of the last one, and the loop's continuation when that
/// point is the episode's end.</summary>
public sealed class EpisodeState(World world, EventLog history, IReadOnlyList<EpisodeRecord> records, int tick,
    Continuation? continuation)
{
    public World World { get; } = world;
    public EventLog History { get; } = history;
    public IReadOnlyList<EpisodeRecord> Records { get; } = records;
    public int Tick { get; } = tick;
    public Continuation? Continuation { get; } = continuation;
}
