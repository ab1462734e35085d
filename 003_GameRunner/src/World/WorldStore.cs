/*
 * Turns a world into plain data and back. Capture copies the clock, the pending cue and turns, the
 * floors, control, the camera, effects, entities and spawn records into a WorldDto, writing each
 * entity through its own Capture. Restore builds a new World from those fields and refills its
 * queues and clocks. It then adds the stored entities directly, without placing prefabs, and ends
 * by handing back the spawn records and the player id. Data values such as bindings, state,
 * readings and actions travel as strings through DataValues.Encode and Decode; vectors travel as
 * three-element arrays.
 */
using SceneMaker;

namespace World;

/// <summary>
/// Snapshots of a world as plain data, and the worlds they restore. A world restored from its
/// snapshot has the same entities, records, clock, control and camera state; the game tables and
/// hooks are bound again by whoever restores it.
/// </summary>
public static class WorldStore
{
    /// <summary>
    /// Lists and dictionaries are copied into new ones, so a later change to the world does not
    /// alter a snapshot already taken. The camera shot, cinematic cue, environment, mount requests
    /// and the arrived and departed lists are not part of the snapshot, so a restored world starts
    /// with them at their defaults.
    /// </summary>
    public static WorldDto Capture(World world) => new()
    {
        Time = world.Time,
        Turn = world.Turn,
        Seed = world.Seed,
        Outcome = world.Outcome,
        PendingCue = world.PendingCue,
        PendingBindings = world.PendingBindings?.ToDictionary(kv => kv.Key, kv => DataValues.Encode(kv.Value), StringComparer.Ordinal),
        PendingEnter = world.PendingEnter,
        PendingTurns = world.PendingTurns.ToList(),
        Floors = new Dictionary<string, int>(world.Clocks.All, StringComparer.Ordinal),
        Player = world.PlayerId,
        ActiveCamera = world.ActiveCamera,
        CameraFollow = world.CameraFollow,
        ControlCapture = world.CapturedControl,
        VisualEffects = world.VisualEffects.Values.ToList(),
        Entities = world.Entities.Select(Capture).ToList(),
        Spawns = world.Spawns.ToList(),
        SpawnSeq = world.SpawnSeq,
    };

    /// <summary>A new world in the snapshot's state; a field the snapshot leaves null keeps the
    /// new world's default.</summary>
    public static World Restore(WorldDto dto)
    {
        // A null Time restores as 0 and a null ActiveCamera as empty. A null ControlCapture
        // restores as ControlCapture.Player, which leaves both MovementCaptured and
        // InteractionCaptured false.
        var world = new World
        {
            Time = dto.Time ?? 0,
            Turn = dto.Turn,
            Seed = dto.Seed,
            Outcome = dto.Outcome,
            PendingEnter = dto.PendingEnter,
            ActiveCamera = dto.ActiveCamera ?? "",
            CameraFollow = dto.CameraFollow,
            CapturedControl = dto.ControlCapture ?? ControlCapture.Player,
            SpawnSeq = dto.SpawnSeq,
        };
        // PendingCue has a private setter, so QueueCue is the way to set it here. Null bindings
        // stay null, and otherwise each value is decoded back from its encoded string.
        world.QueueCue(dto.PendingCue, dto.PendingBindings?.ToDictionary(kv => kv.Key, kv => DataValues.Decode(kv.Value), StringComparer.Ordinal));
        world.PendingTurns.AddRange(dto.PendingTurns);
        // Each stored floor seq is replayed through Clocks.Spoke with that entity's id.
        foreach (var (id, seq) in dto.Floors) world.Clocks.Spoke(id, seq);
        // Effects are keyed by their own Id; if two stored effects share an id, the later one is
        // kept.
        foreach (var effect in dto.VisualEffects ?? []) world.VisualEffects[effect.Id] = effect;
        // Entities go in through Add rather than Spawn. No prefab is reapplied, nothing is queued
        // on Arrived, and no player is attached, so each entity keeps its stored controller and
        // fields. Two stored entities with the same id both enter the list, but lookup by id finds
        // only the last one.
        foreach (var e in dto.Entities) world.Add(Restore(e));
        // This runs after the entities are added, so Player resolves when the stored id matches
        // one of them and returns null otherwise. A null spawn list restores as empty.
        world.Restore(dto.Spawns ?? [], dto.Player);
        return world;
    }

    /// <summary>
    /// Only the persona of the mind is stored, and only the target id of the watch. The grip frame
    /// is flattened by row: index i reads row i / 4 and column i % 4, so index 6 is row 1, column
    /// 2. Sockets are keyed by socket name.
    /// </summary>
    private static EntityDto Capture(Entity e) => new()
    {
        Id = e.Id, Name = e.Name, Desc = e.Desc, ParentId = e.ParentId, Persona = e.Mind?.Persona,
        Person = e.Person, Animate = e.Animate, Hidden = e.Hidden, Perceivable = e.Perceivable, Takeable = e.Takeable,
        Solid = e.Solid, Opaque = e.Opaque, Collidable = e.Collidable,
        Position = Array(e.Position), Rotation = Array(e.Rotation), Scale = Array(e.Scale),
        AngularVelocity = Array(e.AngularVelocity), HalfExtents = Array(e.HalfExtents), ColliderOffset = Array(e.ColliderOffset),
        Height = e.Height, Holder = e.Holder, HeldSocket = e.HeldSocket,
        Grip = e.Grip is { } grip ? Enumerable.Range(0, 16).Select(i => grip.Frame[i / 4, i % 4]).ToArray() : null,
        Sockets = e.Sockets.Values.ToDictionary(s => s.Name, s => Array(s.Local), StringComparer.Ordinal),
        Body = e.Body, Hair = e.Hair, Wearing = new Dictionary<string, string>(e.Worn, StringComparer.Ordinal),
        Mouth = e.Mouth, Portrait = e.Portrait, Voice = e.Voice, Pose = e.Pose, Doing = e.Doing,
        Gesture = e.Gesture, GestureSeq = e.GestureSeq, Speaking = e.Speaking, Light = e.Light, Camera = e.Camera,
        Controller = e.Controller, Anchor = e.Anchor, Support = e.Support, Watch = e.Watch?.Target, Seek = e.Seek,
        State = e.Data.ToDictionary(kv => kv.Key, kv => DataValues.Encode(kv.Value), StringComparer.Ordinal),
        Emotions = e.Emotions.Select(x => new EmotionDto { Name = x.Name, Strokes = x.Strokes.ToList() }).ToList(),
        Actions = e.ActionSource is { } actions ? DataValues.Encode(actions) : null,
        Readings = e.Readings.ToDictionary(kv => kv.Key, kv => DataValues.Encode(kv.Value), StringComparer.Ordinal),
    };

    private static Entity Restore(EntityDto d)
    {
        // The mind is rebuilt as a new Mind from the persona alone, and the watch as a new Watch
        // on the stored target. The grip is rebuilt with Mat4.FromRows from the same row order
        // that Capture wrote.
        var e = new Entity(d.Id)
        {
            Name = d.Name, Desc = d.Desc, ParentId = d.ParentId, Mind = d.Persona is { } persona ? new Mind(persona) : null,
            Person = d.Person, Animate = d.Animate, Hidden = d.Hidden, Perceivable = d.Perceivable, Takeable = d.Takeable,
            Solid = d.Solid, Opaque = d.Opaque, Collidable = d.Collidable,
            Position = Vector(d.Position), Rotation = Vector(d.Rotation), Scale = Vector(d.Scale),
            AngularVelocity = Vector(d.AngularVelocity), HalfExtents = Vector(d.HalfExtents), ColliderOffset = Vector(d.ColliderOffset),
            Height = d.Height, Holder = d.Holder, HeldSocket = d.HeldSocket,
            Grip = d.Grip is { } grip ? new Grip(Mat4.FromRows(grip)) : null,
            Body = d.Body, Hair = d.Hair, Mouth = d.Mouth, Portrait = d.Portrait, Voice = d.Voice, Pose = d.Pose,
            Doing = d.Doing, Gesture = d.Gesture, GestureSeq = d.GestureSeq, Speaking = d.Speaking, Light = d.Light,
            Camera = d.Camera, Controller = d.Controller, Anchor = d.Anchor, Support = d.Support,
            Watch = d.Watch is { } watched ? new Watch(watched) : null, Seek = d.Seek,
            ActionSource = d.Actions is { } actions ? DataValues.Decode(actions) : null,
        };
        // Sockets, worn items, state, emotions and readings are filled into the new entity's own
        // collections after construction instead of being assigned. Each emotion's strokes are
        // copied into a new list.
        foreach (var (name, local) in d.Sockets) e.Sockets[name] = new EntitySocket(name, Vector(local));
        foreach (var (slot, worn) in d.Wearing) e.Worn[slot] = worn;
        foreach (var (key, value) in d.State) e.Data[key] = DataValues.Decode(value);
        foreach (var emotion in d.Emotions) e.Emotions.Add((emotion.Name, emotion.Strokes.ToList()));
        foreach (var (key, value) in d.Readings) e.Readings[key] = DataValues.Decode(value);
        return e;
    }

    /// <summary>
    /// The vector is packed as [x, y, z], the layout Vector reads back.
    /// </summary>
    private static double[] Array(Vec3 v) => [v.X, v.Y, v.Z];

    /// <summary>
    /// Vector reads only the first three elements. A longer array loses its extras, and an array
    /// shorter than three throws IndexOutOfRangeException.
    /// </summary>
    private static Vec3 Vector(double[] v) => new(v[0], v[1], v[2]);
}

/// <summary>A world as plain data. Null clock, camera, control and effects fields leave a
/// restored world at its defaults.</summary>
public sealed class WorldDto
{
    /// <summary>
    /// Time is nullable so a missing clock can restore as 0.
    /// </summary>
    public double? Time { get; set; }
    public int Turn { get; set; }
    public long Seed { get; set; }
    public string Outcome { get; set; } = "";
    public string PendingCue { get; set; } = "";
    /// <summary>The pending cue's bindings, each value as encoded data.</summary>
    public Dictionary<string, string>? PendingBindings { get; set; }
    public string PendingEnter { get; set; } = "";
    public List<TurnRequest> PendingTurns { get; set; } = new();
    /// <summary>Each entity's floor seq (<see cref="Clocks.FloorSeq"/>).</summary>
    public Dictionary<string, int> Floors { get; set; } = new(StringComparer.Ordinal);
    public string? Player { get; set; }
    public string? ActiveCamera { get; set; }
    public CameraFollow? CameraFollow { get; set; }
    /// <summary>
    /// A null value restores as ControlCapture.Player.
    /// </summary>
    public ControlCapture? ControlCapture { get; set; }
    public List<VisualEffectCue>? VisualEffects { get; set; }
    public List<EntityDto> Entities { get; set; } = new();
    /// <summary>
    /// A null list restores as no spawn records.
    /// </summary>
    public List<SpawnRecord>? Spawns { get; set; }
    public int SpawnSeq { get; set; }
}

/// <summary>An entity as plain data: vectors as [x, y, z], state values as encoded data.</summary>
public sealed class EntityDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public string? ParentId { get; set; }
    public string? Persona { get; set; }
    public bool Person { get; set; }
    public bool Animate { get; set; }
    public bool Hidden { get; set; }
    /// <summary>
    /// A new EntityDto starts perceivable, unlike the other flags, which start false.
    /// </summary>
    public bool Perceivable { get; set; } = true;
    public bool Takeable { get; set; }
    public bool Solid { get; set; }
    public bool Opaque { get; set; }
    public bool Collidable { get; set; }
    public double[] Position { get; set; } = [0, 0, 0];
    public double[] Rotation { get; set; } = [0, 0, 0];
    /// <summary>
    /// Scale starts at one on each axis, so an entity that never set it keeps its natural size; the
    /// other vectors start at zero.
    /// </summary>
    public double[] Scale { get; set; } = [1, 1, 1];
    public double[] AngularVelocity { get; set; } = [0, 0, 0];
    public double[] HalfExtents { get; set; } = [0, 0, 0];
    public double[] ColliderOffset { get; set; } = [0, 0, 0];
    public double Height { get; set; }
    public string? Holder { get; set; }
    public string? HeldSocket { get; set; }
    /// <summary>The grip frame's sixteen values in row order.</summary>
    public double[]? Grip { get; set; }
    public Dictionary<string, double[]> Sockets { get; set; } = new(StringComparer.Ordinal);
    public string Body { get; set; } = "";
    public string Hair { get; set; } = "";
    public Dictionary<string, string> Wearing { get; set; } = new(StringComparer.Ordinal);
    public string Mouth { get; set; } = "";
    public string Portrait { get; set; } = "";
    public string Voice { get; set; } = "";
    public string Pose { get; set; } = "";
    public string Doing { get; set; } = "";
    public string Gesture { get; set; } = "";
    public int GestureSeq { get; set; }
    public bool Speaking { get; set; }
    public LightDef? Light { get; set; }
    public CameraDef? Camera { get; set; }
    public ControllerKind Controller { get; set; }
    public Anchor? Anchor { get; set; }
    public Support? Support { get; set; }
    public string? Watch { get; set; }
    public Seek? Seek { get; set; }
    public Dictionary<string, string> State { get; set; } = new(StringComparer.Ordinal);
    public List<EmotionDto> Emotions { get; set; } = new();
    /// <summary>The prefab's actions component as encoded data, or null.</summary>
    public string? Actions { get; set; }
    /// <summary>What the entity last sensed, each reading as encoded data.</summary>
    public Dictionary<string, string> Readings { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>One emotion's strokes.</summary>
public sealed class EmotionDto
{
    public string Name { get; set; } = "";
    public List<EmotionStroke> Strokes { get; set; } = new();
}
