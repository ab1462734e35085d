/*
 * Replays a recorded episode into a world frame by frame and builds a JSON document of camera
 * samples, per-entity tracks and captions. Emit first scans Spawn records for prefab names. It
 * then advances a ReplayDirector by a fixed step per frame until the hold expires or the frame cap
 * is reached. Each frame it samples the camera rig and folds every entity into a Track, which is
 * created the first time that id appears. Cameras and tracks store a keyframe only when a value
 * changes beyond a threshold, so the arrays hold changes rather than one entry per frame.
 */
using System.Text.Json.Nodes;
using SceneMaker;
using World;

namespace GameRunner;

/// <summary>Beat-free recording for camera-only stage consumers.</summary>
public static class StageCast
{
    public const string Extension = ".cast.json";

    public sealed class Options
    {
        public double Fps = 30;
        public double Aspect = 16.0 / 9.0;
        public double Speed = 1;
        public double MaxMinutes = 60;
    }

    public static JsonObject Emit(Episode data, World.World world, Options o)
    {
        var replay = new ReplayDirector(data.Records, o.Speed);
        var prefabs = Prefabs(data.Records);
        var tracks = new Dictionary<string, Track>(StringComparer.Ordinal);
        var order = new List<Track>();
        var camera = new JsonArray();
        // Frame cap is Fps frames per second times 60 seconds times MaxMinutes; at 30 fps and 60
        // minutes that is 108000 frames.
        var limit = (int)Math.Ceiling(o.Fps * 60 * o.MaxMinutes);
        Camera.Rig? prior = null;
        var frame = 0;
        for (; frame < limit; frame++)
        {
            // Each frame advances the replay by 60 / Fps, which is 2.0 at 30 fps.
            replay.Advance(world, 60.0 / o.Fps);
            // Breaking before sampling means frame ends as the count of frames actually recorded,
            // which is the value written to "frames" and passed to Close.
            if (replay.HoldExpired(true)) break;
            var rig = replay.Rig(world, world.Player, o.Aspect);
            // The first frame is always sampled; later frames are sampled only when the rig has
            // moved past the Moved thresholds.
            if (prior is not { } before || Moved(before, rig)) camera.Add(Sample(frame, rig));
            prior = rig;
            foreach (var e in world.Entities)
            {
                if (!tracks.TryGetValue(e.Id, out var track))
                {
                    // An entity with no Spawn record gets an empty prefab name.
                    tracks[e.Id] = track = new Track(e.Id, prefabs.GetValueOrDefault(e.Id, ""));
                    order.Add(track);
                }
                track.Fold(frame, world, e);
            }
        }
        // frame now equals the total frame count, so tracks still visible get a closing hide key
        // at the end.
        foreach (var track in order) track.Close(frame);
        return new JsonObject
        {
            ["scene"] = data.Meta.Scene,
            ["fps"] = o.Fps,
            ["frames"] = frame,
            ["aspect"] = Round(o.Aspect),
            ["camera"] = camera,
            ["entities"] = new JsonArray([.. order.Select(t => t.ToJson())]),
            ["captions"] = new JsonArray([.. replay.Player.Captions().Select(c => new JsonObject { ["actor"] = c.Actor, ["text"] = c.Text, ["start"] = Round(c.Start), ["end"] = Round(c.End) })]),
        };
    }

    /// <summary>
    /// When several Spawn records share an id, the later record's prefab wins.
    /// </summary>
    static Dictionary<string, string> Prefabs(IReadOnlyList<EpisodeRecord> records)
    {
        var prefabs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var r in records)
        {
            if (r.Event.Verb != "Spawn") continue;
            var spawn = SpawnRecord.Decode(r.Event.Actor, r.Event.Value);
            prefabs[spawn.Id] = spawn.Prefab;
        }
        return prefabs;
    }

    /// <summary>
    /// Eye must move more than 0.001, the forward vector more than 0.0005, or the field of view
    /// more than 0.01 degrees to count as motion.
    /// </summary>
    private static bool Moved(Camera.Rig a, Camera.Rig b) =>
        (a.Eye - b.Eye).Length > 1E-3 || (a.Fwd - b.Fwd).Length > 5E-4 || Math.Abs(a.FovDeg - b.FovDeg) > 0.01;

    /// <summary>
    /// Each sample is a flat array: frame, eye X/Y/Z, forward X/Y/Z, then field of view.
    /// </summary>
    private static JsonNode Sample(int frame, Camera.Rig rig) => new JsonArray
    {
        frame, Round(rig.Eye.X), Round(rig.Eye.Y), Round(rig.Eye.Z),
        Round(rig.Fwd.X), Round(rig.Fwd.Y), Round(rig.Fwd.Z), Round(rig.FovDeg),
    };

    /// <summary>
    /// All emitted coordinates are rounded to four decimal places.
    /// </summary>
    static double Round(double v) => Math.Round(v, 4);

    /// <summary>
    /// Accumulates one entity's keyframes: vis holds [frame, 0 or 1], move holds [frame, x, y, z,
    /// yaw], and state holds [frame, pose, doing, gesture, speaking, mount target].
    /// </summary>
    private sealed class Track
    {
        private readonly string _id, _prefab;
        private readonly JsonArray _move = [], _state = [], _vis = [];
        /// <summary>
        /// _pose starts as a string that no built state key can equal, because every key contains
        /// separators, so the first shown frame always records a state.
        /// </summary>
        private string _name = "", _species = "", _pose = "\0";
        private double _height;
        /// <summary>
        /// _shown starts false, so an entity that is hidden when first seen adds no vis entry until
        /// it becomes visible.
        /// </summary>
        private bool _actor, _player, _shown;
        private (double X, double Y, double Z, double Yaw)? _at;

        public Track(string id, string prefab) { _id = id; _prefab = prefab; }

        public void Fold(int frame, World.World world, Entity e)
        {
            _name = e.Name;
            _height = e.Height;
            _actor = e.Person;
            _player = e.Controller == ControllerKind.Float;
            var shown = !e.Hidden;
            if (shown != _shown)
            {
                _vis.Add(new JsonArray { frame, shown ? 1 : 0 });
                _shown = shown;
            }
            // Hidden frames record no motion or state, and _at keeps the last visible pose for
            // when the entity reappears.
            if (!shown) return;
            var position = world.WorldPosition(e);
            // Yaw is unwrapped against the previous keyframe so it never jumps at the 360
            // boundary: previous 350 and new rotation 10 give a turn of +20 and a stored yaw of
            // 370.
            var yaw = _at is { } prior ? prior.Yaw + Turn(prior.Yaw, world.WorldRotationAt(e, world.Time).Y) : world.WorldRotationAt(e, world.Time).Y;
            if (_at is not { } before || Apart(before, position, yaw))
            {
                _move.Add(new JsonArray { frame, Round(position.X), Round(position.Y), Round(position.Z), Round(yaw) });
                _at = (position.X, position.Y, position.Z, yaw);
            }
            var mounted = e.Support is { Mounted: true } support ? support.Target : "";
            var pose = e.Pose is { Length: > 0 } explicitPose ? explicitPose : e.Support is { Mounted: true } latent ? latent.Pose : "";
            // Fields are joined with the 0x1F unit separator; the speaking flag follows the mount
            // target directly.
            var state = pose + "\x1F" + e.Doing + "\x1F" + e.Gesture + "\x1F" + mounted + (e.Speaking ? 1 : 0);
            if (state == _pose) return;
            _state.Add(new JsonArray { frame, pose, e.Doing, e.Gesture, e.Speaking ? 1 : 0, mounted });
            _pose = state;
        }

        public void Close(int frames)
        {
            // An entity still shown at the end gets [frames, 0], so every visible span has an end
            // frame.
            if (_shown && frames > 0) _vis.Add(new JsonArray { frames, 0 });
        }

        public JsonObject ToJson() => new()
        {
            ["id"] = _id, ["name"] = _name, ["prefab"] = _prefab,
            ["kind"] = _actor ? "actor" : "prop", ["player"] = _player,
            ["species"] = _species, ["height"] = Round(_height),
            ["vis"] = _vis, ["move"] = _move, ["state"] = _state,
        };

        private static bool Apart((double X, double Y, double Z, double Yaw) a, Vec3 p, double yaw) =>
            Math.Abs(a.X - p.X) > 1E-3 || Math.Abs(a.Y - p.Y) > 1E-3
            || Math.Abs(a.Z - p.Z) > 1E-3 || Math.Abs(a.Yaw - yaw) > 0.1;

        private static double Turn(double from, double to)
        {
            // C# % keeps the sign of the dividend, so delta lies within (-360, 360) before being
            // folded into [-180, 180]; for example, from 350 to 10 gives -340, which becomes +20.
            var delta = (to - from) % 360;
            if (delta > 180) delta -= 360;
            if (delta < -180) delta += 360;
            return delta;
        }
    }
}
