using System;
using System.Collections.Generic;
using System.Linq;
using World;

namespace GameRunner;

/// <summary>
/// The host's half of the world's departure/arrival mediation: the world reports departed and
/// arrived entities, and this mediator turns those reports into the UX. A departed entity keeps
/// displaying as a ghost carrying a payload the host extracts at departure time, fading out over
/// the departure's seconds; an arrived entity fades in over its arrival's seconds.
/// The host owns the clock: <see cref="Depart"/> at world mutations, <see cref="Tick"/> once a frame.
/// </summary>
public sealed class Dissolves<T> where T : class
{
    // Fade-ins in progress, keyed by entity id: elapsed time and duration.
    private readonly Dictionary<string, (float Age, float Secs)> _in = new(StringComparer.Ordinal);
    private readonly List<Ghost> _ghosts = new();

    /// <summary>Ghosts in dissolve order — the host wires each one's expiration onto its own clock.</summary>
    public IReadOnlyList<Ghost> Ghosts => _ghosts;

    /// <summary>Drain <c>Departed</c>: extract each freed body and start its dissolve; a null
    /// payload starts no ghost.</summary>
    public void Depart(World.World world, Func<Entity, T?> extract)
    {
        // A departure with a null payload still cancels any fade-in but leaves nothing on screen.
        foreach (var (leaving, secs) in world.Departed)
        {
            // An entity leaving mid fade-in stops fading in, so EnterAlpha returns to 1 for its
            // id.
            _in.Remove(leaving.Id);                      // a departing entity no longer fades in
            var payload = extract(leaving);
            if (payload != null) _ghosts.Add(new Ghost(leaving, payload, secs));
        }
        // Cleared after draining, so each departure starts one ghost only.
        world.Departed.Clear();
    }

    /// <summary>Advance dissolves and in-fades; <c>expire</c> hook destroys a ghost's displays (called once, on removal).</summary>
    public void Tick(World.World world, float dt, Action<Ghost> expire)
    {
        foreach (var (arrived, secs) in world.Arrived)
        {
            // A repeat arrival restarts its fade from zero.
            _in[arrived.Id] = (0f, secs);                // an arrival FADES IN while the clock runs
        }
        world.Arrived.Clear();
        // Keys are copied first because entries are replaced or removed during the loop.
        foreach (var id in _in.Keys.ToList())
        {
            var (age, secs) = _in[id];
            age += dt;
            // Once age reaches secs the entry goes, and EnterAlpha reports 1; e.g. secs 0.5 at 60
            // fps ends after 30 frames.
            if (age >= secs) _in.Remove(id);
            else _in[id] = (age, secs);
        }
        // Iterates backwards so RemoveAt does not skip the next ghost.
        for (int i = _ghosts.Count - 1; i >= 0; i--)
        {
            _ghosts[i].Age += dt;
            // Written as not-less-than so a NaN age or zero secs still expires the ghost instead
            // of keeping it forever.
            if (!(_ghosts[i].Age < _ghosts[i].Secs)) { expire(_ghosts[i]); _ghosts.RemoveAt(i); }
        }
    }

    /// <summary>A displayed entity's fade-in: 1.0 once settled, rising 0→1 over the arrival's secs.</summary>
    public float EnterAlpha(string? id)
        => id != null && _in.TryGetValue(id, out var f) ? Math.Clamp(f.Age / f.Secs, 0f, 1f) : 1f;

    /// <summary>One departed body: its payload for its secs, then expired.</summary>
    public sealed class Ghost
    {
        internal Ghost(Entity entity, T payload, float secs)
        {
            Entity = entity;
            Payload = payload;
            Secs = secs;
        }

        /// <summary>The entity that left.</summary>
        public Entity Entity { get; }

        /// <summary>What the departing body displays, as extracted by the host.</summary>
        public T Payload { get; }

        /// <summary>Dissolve duration, world-clock seconds.</summary>
        public float Secs { get; }

        /// <summary>Elapsed dissolve time (host-advanced by Tick).</summary>
        public float Age;

        /// <summary>Visual opacity: 1 → 0 over the dissolve.</summary>
        public float Alpha => 1f - Math.Clamp(Age / Secs, 0f, 1f);
    }
}
