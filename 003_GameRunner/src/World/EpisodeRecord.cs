namespace World;

/// <summary>One recorded event and the tick it was recorded at.</summary>
public sealed class EpisodeRecord(int tick, WorldEvent @event)
{
    public int Tick { get; } = tick;
    public WorldEvent Event { get; } = @event;
}
