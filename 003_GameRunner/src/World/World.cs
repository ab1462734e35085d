using SceneMaker;
using SceneMaker.Geometry;

namespace World;

/// <summary>
/// The running world: its entities, the spawned prefab records behind them, the clock and run
/// state, who holds control, what the camera is doing, and the game tables it was built from.
/// Events change it through <see cref="Stage"/>; <see cref="WorldStore"/> snapshots it.
/// </summary>
public sealed class World
{
    /// <summary>Parent, holder and socket chains are followed at most this deep, so a cycle
    /// cannot hang a query.</summary>
    private const int MaxDepth = 32;

    private readonly List<Entity> _entities = new();
    private readonly Dictionary<string, Entity> _byId = new(StringComparer.Ordinal);
    private readonly List<SpawnRecord> _spawns = new();
    private readonly List<MountRequest> _mounts = new();

    public PrefabTable Prefabs { get; set; } = PrefabTable.Empty;
    /// <summary>The formula functions bound to this world, built on first use.</summary>
    internal Cel.FunctionRegistry? Registry { get; set; }
    /// <summary>The mind whose formulas are running, which its sense functions read.</summary>
    internal Entity? Sensing { get; set; }
    public Programs Programs { get; set; } = new();
    public IReadOnlyDictionary<string, Persona> Personas { get; set; } = new Dictionary<string, Persona>(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, DuetDef> Duets { get; set; } = new Dictionary<string, DuetDef>(StringComparer.Ordinal);

    /// <summary>Reads an entity's look as named text fields, for prompts and descriptions.</summary>
    public Func<Entity, IReadOnlyDictionary<string, string>>? Describe { get; set; }
    /// <summary>The posture a pose names, or null for a pose that is not a supported posture.</summary>
    public Func<string, PostureDef?>? Posture { get; set; }
    /// <summary>Where an actor lands on an anchor that offers a pose, or null when it cannot rest
    /// there.</summary>
    public Func<World, Entity, Entity, SupportPlacement?>? ResolveSupport { get; set; }

    /// <summary>Every entity, in the order it arrived.</summary>
    public IReadOnlyList<Entity> Entities => _entities;
    public Entity? Player => PlayerId == null ? null : Get(PlayerId);
    internal string? PlayerId { get; private set; }

    public Entity? Get(string? id) => id != null && _byId.TryGetValue(id, out var e) ? e : null;

    /// <summary>What the entity carries, or null when its hands are free.</summary>
    public Entity? HeldBy(string id) => _entities.FirstOrDefault(e => e.Holder == id);

    /// <summary>Hands the player's input to an entity. The body the player leaves goes back to its
    /// own mind, or to nobody.</summary>
    public void AttachPlayer(string id)
    {
        if (Player is { Controller: ControllerKind.Float } previous)
            previous.Controller = previous.Mind != null ? ControllerKind.Ai : ControllerKind.None;
        PlayerId = id;
        if (Get(id) is { } e) e.Controller = ControllerKind.Float;
    }

    /// <summary>Beats played.</summary>
    public int Turn { get; set; }
    /// <summary>World clock, seconds.</summary>
    public double Time { get; set; }
    public long Seed { get; set; }
    /// <summary>The ending reached, or empty while the story runs.</summary>
    public string Outcome { get; set; } = "";
    /// <summary>The cue waiting to be played, or empty.</summary>
    public string PendingCue { get; private set; } = "";
    /// <summary>The bindings the pending cue plays with.</summary>
    public IReadOnlyDictionary<string, SceneValue>? PendingBindings { get; private set; }
    /// <summary>A generated play the host is asked to enter, or empty.</summary>
    public string PendingEnter { get; set; } = "";

    /// <summary>Queues a cue to play next with its bindings; an empty cue clears the queue.</summary>
    public void QueueCue(string cue, IReadOnlyDictionary<string, SceneValue>? bindings = null)
    {
        PendingCue = cue;
        PendingBindings = bindings;
    }

    /// <summary>Turns asked of minds, oldest first.</summary>
    public List<TurnRequest> PendingTurns { get; } = new();

    /// <summary>Asks an entity to take a turn answering the event <paramref name="seq"/>.</summary>
    public void RequestTurn(Entity entity, int seq, string speaker) => PendingTurns.Add(new TurnRequest(entity.Id, seq, speaker));

    public Clocks Clocks { get; } = new();

    public ControlCapture CapturedControl { get; set; }
    public bool MovementCaptured => CapturedControl != ControlCapture.Player;
    public bool InteractionCaptured => CapturedControl == ControlCapture.Full;
    /// <summary>The camera entity the view is cut to; empty for the player's own eyes.</summary>
    public string ActiveCamera { get; set; } = "";
    public CameraShot? Shot { get; set; }
    public CameraFollow? CameraFollow { get; set; }
    public CinematicCue? Cinematic { get; set; }
    /// <summary>The atmosphere as the story moved it; all leaves unset until a Direct writes one.</summary>
    public EnvironmentState Environment { get; set; } = new();
    /// <summary>Running visual effects by instance id.</summary>
    public Dictionary<string, VisualEffectCue> VisualEffects { get; } = new(StringComparer.Ordinal);

    /// <summary>The prefab records placed in the world, one per instance id.</summary>
    public IReadOnlyList<SpawnRecord> Spawns => _spawns;
    /// <summary>Changes whenever a record is placed or removed.</summary>
    public int SpawnSeq { get; internal set; }
    /// <summary>Entities that arrived or departed since the host last drained these, with their
    /// fade seconds.</summary>
    public List<(Entity Entity, float Seconds)> Arrived { get; } = new();
    public List<(Entity Entity, float Seconds)> Departed { get; } = new();

    /// <summary>
    /// Places a prefab instance: the prefab's entity tree, the root taking the record's id,
    /// position and rotation, each child its own id. An id already in the world is replaced. A
    /// prefab the table does not hold places one bare entity. An entity the player controls takes
    /// the player over unless <paramref name="holdPlayer"/> keeps the current one.
    /// </summary>
    public void Spawn(SpawnRecord record, bool holdPlayer = false)
    {
        var def = Prefabs.Defs.GetValueOrDefault(record.Prefab);
        var id = record.Id is { Length: > 0 } given ? given : def?.Id ?? record.Prefab;
        var root = Place(def, id, record.Parent.Length > 0 ? record.Parent : null, record.Pos, record.Rot, record.Tn ?? 0, holdPlayer);
        _spawns.Add(record with { Id = id });
        if (record.Support.Length > 0 && Get(record.Support) is { } seat) Settle(root, seat);
        SpawnSeq++;
    }

    /// <summary>Takes an entity, everything parented under it and their records out of the world,
    /// fading over <paramref name="seconds"/>.</summary>
    public void Remove(string id, float seconds = 0)
    {
        if (Get(id) is not { } entity) return;
        var gone = new List<Entity> { entity };
        for (var i = 0; i < gone.Count; i++)
            gone.AddRange(_entities.Where(e => e.ParentId == gone[i].Id && !gone.Contains(e)));
        foreach (var e in gone)
        {
            _entities.Remove(e);
            _byId.Remove(e.Id);
            Departed.Add((e, seconds));
            if (e.Id == PlayerId) PlayerId = null;
        }
        _spawns.RemoveAll(s => gone.Any(e => e.Id == s.Id));
        SpawnSeq++;
    }

    /// <summary>Asks the host to mount a child stage on a surface; an empty cue unmounts it.</summary>
    public void Mount(string surface, string cue, IReadOnlyDictionary<string, SceneValue>? bindings = null) =>
        _mounts.Add(new MountRequest(surface, cue, bindings ?? new Dictionary<string, SceneValue>(StringComparer.Ordinal)));

    /// <summary>The mount requests made since the last call, oldest first.</summary>
    public IReadOnlyList<MountRequest> TakeMounts()
    {
        var taken = _mounts.ToList();
        _mounts.Clear();
        return taken;
    }

    /// <summary>Rests an actor on a seat that offers a pose and that nobody else rests on.</summary>
    internal bool Settle(Entity actor, Entity seat)
    {
        if (seat.Anchor is not { Pose.Length: > 0 } anchor) return false;
        if (_entities.Any(o => o != actor && o.Support?.Target == seat.Id)) return false;
        if (ResolveSupport?.Invoke(this, actor, seat) is not { } place) return false;
        actor.Position = place.Position;
        actor.Rotation = new Vec3(actor.Rotation.X, place.Yaw, actor.Rotation.Z);
        actor.Support = new Support(seat.Id, true, anchor.Pose);
        return true;
    }

    internal void Add(Entity e)
    {
        _entities.Add(e);
        _byId[e.Id] = e;
    }

    internal void Restore(IEnumerable<SpawnRecord> spawns, string? player)
    {
        _spawns.AddRange(spawns);
        PlayerId = player;
    }

    private Entity Place(EntityDef? def, string id, string? parent, Vec3? pos, Vec3? rot, float seconds, bool holdPlayer)
    {
        if (Get(id) != null) Remove(id);
        var e = new Entity(id) { ParentId = parent, Position = pos ?? def?.Transform.Position ?? Vec3.Zero, Rotation = rot ?? def?.Transform.Rotation ?? Vec3.Zero };
        if (def != null)
        {
            e.Scale = def.Transform.Scale;
            e.AngularVelocity = def.Transform.AngularVelocity;
            e.Light = def.Light;
            e.Camera = def.Camera;
            e.Opaque = def.Geometry != null;
            if (def.Collider is { Kind: not ColliderKind.None } collider)
            {
                e.Collidable = e.Solid = true;
                e.ColliderOffset = collider.Center;
                e.HalfExtents = collider.Kind == ColliderKind.Sphere
                    ? new Vec3(collider.Radius, collider.Radius, collider.Radius) : collider.Size * 0.5;
            }
            foreach (var (key, value) in def.Components) Stage.Component(this, e, key, value);
        }
        // A character is what has a mind or a controller; a figure is a character or a body.
        e.Person |= e.Mind != null || e.Controller != ControllerKind.None;
        e.Animate |= e.Person || e.Body.Length > 0;
        var asset = e.Body.Length > 0 ? e.Body : def?.Geometry is { } geometry ? SceneCompiler.ModelAsset(geometry) : "";
        if (asset.Length > 0 && Prefabs.Models?.Invoke(asset) is { } model)
        {
            if (e.Body.Length > 0 && e.Height == 0 && model.Rig is { } rig) e.Height = rig.Height;
            var marks = LandmarkSet.Read(model);
            foreach (var socket in marks.Of(LandmarkKind.Socket)) e.Sockets[socket.Id] = new EntitySocket(socket.Id, socket.Position);
            if (marks.Of(LandmarkKind.Grip).FirstOrDefault() is { } grip) e.Grip = new Grip(grip.World);
        }
        Add(e);
        Arrived.Add((e, seconds));
        if (e.Controller == ControllerKind.Float && !holdPlayer) AttachPlayer(id);
        foreach (var child in def?.Children ?? [])
            Place(child, child.Id, id, null, null, seconds, holdPlayer);
        return e;
    }

    public Vec3 WorldPosition(Entity e) => WorldPositionAt(e, Time);

    /// <summary>Where the entity stands in world space at a moment: in its carrier's socket while
    /// held, else its position in its parent's frame.</summary>
    public Vec3 WorldPositionAt(Entity e, double seconds) => PositionAt(e, seconds, 0);

    /// <summary>The entity's rotation in degrees at a moment, its carrier's or parent's added.</summary>
    public Vec3 WorldRotationAt(Entity e, double seconds) => RotationAt(e, seconds, 0);

    /// <summary>A point of the entity's own space in world space, now.</summary>
    public Vec3 WorldPoint(Entity e, Vec3 local) => FrameAt(e, Time, 0).TransformPoint(local);

    /// <summary>A socket in world space: the named socket, or the fallback point of the entity's
    /// own space when it has none, moved by the offset in that space; now, or at
    /// <paramref name="seconds"/>.</summary>
    public Vec3 SocketPosition(Entity e, string socket, Vec3 fallback = default, Vec3 offset = default, double? seconds = null) =>
        SocketAt(e, socket, fallback, offset, seconds ?? Time, 0);

    /// <summary>Turns a vector about +Y by <paramref name="radians"/>; a quarter turn takes +Z to
    /// +X, as a yaw does.</summary>
    public static Vec3 RotateY(Vec3 v, double radians)
    {
        double c = Math.Cos(radians), s = Math.Sin(radians);
        return new Vec3(c * v.X + s * v.Z, v.Y, c * v.Z - s * v.X);
    }

    private Vec3 PositionAt(Entity e, double seconds, int depth)
    {
        if (depth < MaxDepth && Carrier(e) is { } carrier)
            return e.Holder == carrier.Id
                ? SocketAt(carrier, e.HeldSocket ?? "", Vec3.Zero, Vec3.Zero, seconds, depth + 1)
                : FrameAt(carrier, seconds, depth + 1).TransformPoint(e.Position);
        return e.Position;
    }

    private Vec3 RotationAt(Entity e, double seconds, int depth) =>
        depth < MaxDepth && Carrier(e) is { } carrier
            ? RotationAt(carrier, seconds, depth + 1) + e.RotationAt(seconds)
            : e.RotationAt(seconds);

    private Vec3 SocketAt(Entity e, string socket, Vec3 fallback, Vec3 offset, double seconds, int depth) =>
        FrameAt(e, seconds, depth).TransformPoint((e.GetSocket(socket)?.Local ?? fallback) + offset);

    private Mat4 FrameAt(Entity e, double seconds, int depth) =>
        Mat4.FromTransform(new TransformDef(PositionAt(e, seconds, depth), RotationAt(e, seconds, depth), e.Scale));

    /// <summary>Who carries the entity, else its parent.</summary>
    private Entity? Carrier(Entity e)
    {
        var carrier = e.Holder != null ? Get(e.Holder) : null;
        carrier ??= e.ParentId != null ? Get(e.ParentId) : null;
        return carrier == e ? null : carrier;
    }
}
