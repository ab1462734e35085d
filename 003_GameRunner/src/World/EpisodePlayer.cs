namespace World;

/// <summary>
/// Plays recorded events back onto a world on the replay's own clock of 60 ticks a second. Records
/// keep their recorded spacing, except that a spoken line holds for its own length (its voiced
/// dwell, else the dialogue timing's lifetime for its text) in place of the wait that followed it
/// live, so a replay does not sit through the time a model took to answer.
/// </summary>
public sealed class EpisodePlayer
{
    /// <summary>Ticks per second.</summary>
    private const double Rate = 60;

    private readonly int[] _reveal;
    private readonly int[] _hold;
    private int _tick;

    public EpisodePlayer(IReadOnlyList<EpisodeRecord> records, Func<WorldEvent, int>? dwell, DialogueTiming? dialogue)
    {
        Records = records;
        var timing = dialogue ?? DialogueTiming.Default;
        _reveal = new int[records.Count];
        _hold = new int[records.Count];
        for (var i = 0; i < records.Count; i++)
        {
            var e = records[i].Event;
            if (e is { Verb: "Say", Value.Length: > 0 })
                _hold[i] = dwell?.Invoke(e) is > 0 and var voiced ? voiced : (int)Math.Ceiling(timing.Lifetime(e.Value.Length, 0) * Rate);
            if (i > 0)
                _reveal[i] = _reveal[i - 1] + (_hold[i - 1] > 0 ? _hold[i - 1] : Math.Max(0, records[i].Tick - records[i - 1].Tick));
        }
        TotalTicks = records.Count > 0 ? _reveal[^1] + _hold[^1] : 0;
    }

    public IReadOnlyList<EpisodeRecord> Records { get; }

    /// <summary>How many records have been played onto the world.</summary>
    public int Revealed { get; private set; }

    /// <summary>The replay's length: the last record's reveal and its hold.</summary>
    public int TotalTicks { get; }

    /// <summary>Every record is played and the last one's hold has passed.</summary>
    public bool Done => Revealed == Records.Count && _tick >= TotalTicks;

    /// <summary>The replay tick at which record <paramref name="index"/> is played.</summary>
    public int RevealTick(int index) => _reveal[index];

    /// <summary>Moves the replay to <paramref name="tick"/>: the world's tick clock reads it, and
    /// each record due by then is made so on the world, in order, once.</summary>
    public void Advance(int tick, World world)
    {
        _tick = tick;
        world.Turn = tick;
        for (; Revealed < Records.Count && _reveal[Revealed] <= tick; Revealed++) Stage.Apply(world, Records[Revealed].Event);
    }

    /// <summary>Each spoken line with the seconds it is shown from and until on the replay
    /// clock.</summary>
    public IReadOnlyList<Caption> Captions()
    {
        var captions = new List<Caption>();
        for (var i = 0; i < Records.Count; i++)
            if (_hold[i] > 0)
                captions.Add(new Caption(Records[i].Event.Actor, Records[i].Event.Value, _reveal[i] / Rate, (_reveal[i] + _hold[i]) / Rate));
        return captions;
    }

    /// <summary>A line shown on screen: who says it, the text, and its span in seconds.</summary>
    public sealed record Caption(string Actor, string Text, double Start, double End);
}
