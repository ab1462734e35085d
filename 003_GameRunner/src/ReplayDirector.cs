using System;
using System.Collections.Generic;
using System.Linq;
using SceneMaker;
using World;

namespace GameRunner;

/// Plays a recorded run back through an `EpisodePlayer`, rendered live.
/// Wall time maps to scripted time at the pace the replay was asked for.
public sealed class ReplayDirector
{
    public EpisodePlayer Player { get; }
    public int Tick { get; private set; }
    public double Seconds => Tick / 60.0;
    /// The number of records before the first `Camera` intent: everything before it is the run
    /// itself, which the replay frames on its own.
    private readonly int _camera;
    /// Game ticks per scripted tick: the pace the replay was asked for.
    private readonly double _speed;
    private double _clock;
    private int _hold;
    public bool Paused;

    /// <summary>
    /// A speed of zero or below falls back to 1 rather than freezing or reversing the replay.
    /// </summary>
    public ReplayDirector(IReadOnlyList<EpisodeRecord> records, double speed = 1,
        Func<WorldEvent, int>? dwell = null, DialogueTiming? dialogue = null)
    {
        Player = new EpisodePlayer(records, dwell, dialogue);
        // Counts the records before the first Camera intent. With no Camera record this equals the
        // record count, so the orbit can last the whole run.
        _camera = records.TakeWhile(r => r.Event.Verb != "Camera").Count();
        _speed = speed > 0 ? speed : 1;
    }

    /// What the screen shows: the reveal so far, touching nothing that has not yet happened.
    public ReplayView View(bool film) => new(Player, Paused, _speed, Tick, film);

    /// One screen frame: wall time spent in game terms.
    public void Advance(World.World world, double ticks = 1)
    {
        if (Paused) return;
        _clock += _speed * ticks;
        // Tick truncates the accumulated clock. At speed 0.5, Tick rises only every second frame,
        // and the fraction carries over rather than being lost.
        Tick = (int)_clock;
        Player.Advance(Tick, world);
    }

    /// The run is over; linger on the close, then let the caller stop.
    /// A recording lingers for a shorter time than a live viewing.
    public bool HoldExpired(bool recording)
    {
        if (!Player.Done) return false;
        // Counts frames only after the player is done. This returns true on the 13th call when
        // recording, or the 91st when live.
        return ++_hold > (recording ? 12 : 90);
    }

    /// The scene through the camera the run resolves. Until the first authored cut is revealed,
    /// and while the run sets no active camera, captured movement, shot or follow, the replay
    /// orbits the scene instead.
    public Camera.Rig Rig(World.World world, Entity player, double aspect,
        Func<Entity, string, Vec3?>? visual = null)
    {
        var rig = Camera.Resolve(world, player, Tick, aspect, visual);
        // The orbit yields as soon as the first Camera record is revealed, or the world sets any
        // camera of its own.
        if (Player.Revealed <= _camera && world.ActiveCamera.Length <= 0
            && !world.MovementCaptured && world.Shot == null && world.CameraFollow == null)
            return Orbit(world, rig, visual);
        return rig;
    }

    /// A slow turn about the centre of the animate figures.
    private Camera.Rig Orbit(World.World world, Camera.Rig rig, Func<Entity, string, Vec3?>? visual)
    {
        Vec3 centre = Center(world, visual);
        // Turns 0.0025 radians per tick, so a full circle takes about 2513 ticks, roughly 42
        // seconds at 60 ticks per second.
        double angle = 0.6 + Tick * 0.0025;
        Vec3 eye = centre + new Vec3(Math.Cos(angle) * 3, 1.6, Math.Sin(angle) * 3);
        // Looks slightly above the centre, from 3 units out and 1.6 up.
        var fwd = (centre + new Vec3(0, 0.4, 0) - eye).Normalized;
        return rig with { Eye = eye, Fwd = fwd };
    }

    static Vec3 Center(World.World world, Func<Entity, string, Vec3?>? visual)
    {
        var sum = Vec3.Zero;
        int count = 0;
        foreach (var e in world.Entities)
            if (e.Animate)
            {
                // Prefers the rendered chest position, falling back to the entity's world position
                // when there is no visual or it gives none.
                sum += visual?.Invoke(e, "chest") ?? world.WorldPosition(e);
                count++;
            }
        // With no animate entities the orbit centres on the origin instead of dividing by zero.
        return count > 0 ? sum * (1.0 / count) : Vec3.Zero;
    }
}
