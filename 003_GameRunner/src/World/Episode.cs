namespace World;

/// <summary>
/// A recorded run: the world as recording began, every event since with the tick it came at, what
/// the recording says about itself, and what the talker loop was in the middle of at its end.
/// </summary>
public sealed class Episode(WorldDto initial, List<EpisodeRecord> records, EpisodeMeta meta, Continuation? continuation)
{
    public WorldDto Initial { get; } = initial;
    public IReadOnlyList<EpisodeRecord> Records { get; } = records;
    public EpisodeMeta Meta { get; } = meta;
    public Continuation? Continuation { get; } = continuation;

    /// <summary>The tick of the last record; the starting world's when there is none.</summary>
    public int LastTick => Records.Count > 0 ? Records[^1].Tick : Initial.Turn;

    /// <summary>A new world as recording began; the game tables are bound by the caller.</summary>
    public World Restore() => WorldStore.Restore(Initial);

    /// <summary>
    /// The run as it stood after its first <paramref name="index"/> records: the starting world,
    /// bound by <paramref name="bind"/>, with those records made so in order, each at its own
    /// tick, and the history they form. The continuation comes only at the episode's end.
    /// </summary>
    public EpisodeState At(int index, Action<World> bind)
    {
        var world = Restore();
        bind(world);
        var history = new EventLog();
        foreach (var record in Records.Take(index))
        {
            var e = record.Event;
            world.Turn = record.Tick;
            Stage.Apply(world, history.Add(e.Actor, e.Verb, e.Roles, e.Value, e.Observers));
        }
        return new EpisodeState(world, history, Records.Take(index).ToList(), world.Turn,
            index == Records.Count ? Continuation : null);
    }
}
