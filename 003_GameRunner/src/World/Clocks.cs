namespace World;

/// <summary>Per-entity turn clocks: the sequence of the event with which each entity last held the
/// floor.</summary>
public sealed class Clocks
{
    private readonly Dictionary<string, int> _floor = new(StringComparer.Ordinal);

    /// <summary>The seq of the entity's last line, or -1 when it has not spoken, so a silent entity
    /// comes first in a fair rotation.</summary>
    public int FloorSeq(string id) => _floor.TryGetValue(id, out var seq) ? seq : -1;

    /// <summary>Notes that an entity held the floor with the event <paramref name="seq"/>.</summary>
    public void Spoke(string id, int seq) => _floor[id] = Math.Max(seq, FloorSeq(id));

    internal IReadOnlyDictionary<string, int> All => _floor;
}
