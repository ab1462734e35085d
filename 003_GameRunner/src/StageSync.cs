/*
 * Reports which spawn records appeared or disappeared since the previous poll, doing work only
 * when the world's SpawnSeq has changed. Poll fills the caller's lists and remembers the current
 * spawns for the next comparison.
 */
using System.Numerics;
using SceneMaker;
using World;

namespace GameRunner;

public sealed class StageSync
{
    readonly List<SpawnRecord> _built = [];
    /// <summary>
    /// -1 makes the first Poll compare against an empty list, so every existing spawn arrives.
    /// </summary>
    int _seen = -1;

    public bool Poll(World.World world, List<SpawnRecord> arrived, List<string> departed)
    {
        if (world.SpawnSeq == _seen) return false;
        _seen = world.SpawnSeq;
        arrived.Clear(); departed.Clear();
        foreach (var previous in _built)
            if (!world.Spawns.Contains(previous)) departed.Add(previous.Id);
        foreach (var spawn in world.Spawns)
            if (!_built.Contains(spawn)) arrived.Add(spawn);
        _built.Clear(); _built.AddRange(world.Spawns);
        return arrived.Count > 0 || departed.Count > 0;
    }

    /// <summary>
    /// Forces the next Poll to diff again even when the sequence number has not changed.
    /// </summary>
    public void Invalidate() => _seen = -1;
}
