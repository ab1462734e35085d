namespace World;

/// <summary>
/// Records a run as it plays: the world as recording began, then each event the log gains,
/// stamped with the tick at which it was captured.
/// </summary>
public sealed class EpisodeRecorder
{
    private readonly List<EpisodeRecord> _records;
    /// <summary>The seq of the first event not yet recorded.</summary>
    private int _next;

    /// <summary>Starts recording <paramref name="world"/> from now: events already in the log are
    /// part of its past, not of the recording.</summary>
    public EpisodeRecorder(World world, EventLog log) : this(WorldStore.Capture(world), [], log)
    {
    }

    private EpisodeRecorder(WorldDto initial, List<EpisodeRecord> records, EventLog log)
    {
        Initial = initial;
        _records = records;
        _next = log.NextSeq;
    }

    public WorldDto Initial { get; }
    public IReadOnlyList<EpisodeRecord> Records => _records;
    public bool Any => _records.Count > 0;

    /// <summary>Goes on recording a resumed run: the episode's start and the records up to the
    /// resume point, then whatever the log gains after now.</summary>
    public static EpisodeRecorder Resume(WorldDto initial, IReadOnlyList<EpisodeRecord> records, EventLog log) =>
        new(initial, records.ToList(), log);

    /// <summary>Records the events the log gained since the last capture, at tick
    /// <paramref name="turn"/>.</summary>
    public void Capture(EventLog log, int turn)
    {
        for (; _next < log.Events.Count; _next++) _records.Add(new EpisodeRecord(turn, log.Events[_next]));
    }

    /// <summary>Records what is new and returns the whole recording as an episode.</summary>
    public Episode Capture(EventLog log, int turn, EpisodeMeta meta, Continuation? continuation)
    {
        Capture(log, turn);
        return new Episode(Initial, _records.ToList(), meta, continuation);
    }
}
