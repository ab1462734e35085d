/*
 * Builds and tracks a tree of stages, each a world with its own dialogue session, talker loop,
 * grid movement and recorder, all sharing one harness's manifest and content. StageHarness counts
 * active stages against StageLimits. Attach wraps an already-built loop as a root stage, while
 * Create builds a fresh stack for a mount, and StageInstance.Dispose gives the slot back through
 * Release. StageInstance addresses children by slash-joined paths and ticks itself and its
 * descendants at compounded rates. After each tick it turns mount requests queued in its world
 * into child stages whose worlds hold only the bound entities.
 */
using TalkyLlm;
using World;
using SceneMaker;

namespace GameRunner;

public sealed class StageLimits
{
    public const int DefaultDepth = 8;
    public const int DefaultInstances = 32;

    public StageLimits(int depth = DefaultDepth, int instances = DefaultInstances)
    {
        // Depth 0 permits only root stages; at least one instance must be allowed.
        if (depth < 0) throw new ArgumentOutOfRangeException(nameof(depth));
        if (instances < 1) throw new ArgumentOutOfRangeException(nameof(instances));
        Depth = depth;
        Instances = instances;
    }

    public int Depth { get; }
    public int Instances { get; }
}

public sealed class StageMount(string id, World.World world, string cue = "", IReadOnlyDictionary<string, SceneValue>? bindings = null)
{
    /// <summary>
    /// Id and cue are trimmed, so whitespace-only values count as empty.
    /// </summary>
    public string Id { get; } = id.Trim();
    public World.World World { get; } = world;
    public string Cue { get; } = cue.Trim();
    public IReadOnlyDictionary<string, SceneValue>? Bindings { get; } = bindings;
    /// <summary>
    /// Rate multiplies each tick's dt; 0 pauses the stage.
    /// </summary>
    public double Rate { get; init; } = 1;
    public long? Seed { get; init; }
}

public sealed class StageHarness(GameManifest game, TalkyGameServices talky, RuntimeContent? content = null, StageLimits? limits = null)
{
    readonly GameManifest _game = game;
    readonly TalkyGameServices _talky = talky;

    public RuntimeContent Content { get; } = content ?? new RuntimeContent(game);
    public StageLimits Limits { get; } = limits ?? new();
    public int Active { get; private set; }

    public StageInstance Attach(string id, DialogueSession dialogue, TalkerLoop loop, GridMovement movement, EpisodeRecorder? recorder = null)
    {
        // The loop must hold this exact Content instance, by reference.
        if (!ReferenceEquals(loop.Content, Content)) throw new InvalidOperationException("stage root must share the harness content");
        if (Active >= Limits.Instances) throw new InvalidOperationException($"active stages exceed {Limits.Instances}");
        // An attached root has no cue, no parent and depth 0, and it wraps the loop's existing
        // world.
        var mount = new StageMount(id, loop.World);
        Active++;
        return new StageInstance(this, null, mount, dialogue, loop, movement, recorder, 0);
    }

    public StageInstance Create(StageMount mount) => Create(mount, null);

    internal StageInstance Create(StageMount mount, StageInstance? parent)
    {
        // Ids are joined with '/' into stage paths, so a slash inside an id is rejected.
        if (mount.Id.Length == 0 || mount.Id.Contains('/', StringComparison.Ordinal)) throw new ArgumentException("stage id must be a non-empty path segment", nameof(mount));
        var depth = parent is null ? 0 : parent.Depth + 1;
        // With the default depth of 8, stages may nest down to depth 8 under a depth-0 root; a
        // stage at depth 9 throws.
        if (depth > Limits.Depth) throw new InvalidOperationException($"stage depth exceeds {Limits.Depth}");
        if (Active >= Limits.Instances) throw new InvalidOperationException($"active stages exceed {Limits.Instances}");
        // Every check runs before the world is touched, so a rejected mount leaves the world and
        // the Active count unchanged.
        if (mount.Cue.Length > 0 && !Content.TryCue(mount.Cue, out _)) throw new InvalidOperationException($"no runtime cue '{mount.Cue}'");
        if (!double.IsFinite(mount.Rate) || mount.Rate < 0) throw new ArgumentOutOfRangeException(nameof(mount), "stage rate must be finite and non-negative");
        var world = mount.World;
        world.Prefabs = _game.Prefabs;
        world.Programs = Content.Programs;
        world.Personas = _game.Personas;
        world.Duets = _game.Duets;
        // The seed is overwritten only when the mount supplies one.
        if (mount.Seed is { } seed) world.Seed = seed;
        Look.Bind(world);
        var log = new EventLog();
        var dialogue = new DialogueSession(world, _talky.Dialogue, _talky.Decision,
            TalkerLoop.Overhear, log, _game.Actions, _game.Llm, _talky.Sense);
        var loop = new TalkerLoop(_game, _talky, world, dialogue, content: Content);
        var movement = GridMovement.Attach(world, _game.Grid.Cell, _game.Grid.Turn, _game.Actions);
        var recorder = new EpisodeRecorder(world, log);
        // The cue is queued only after the stage's services have been built on this world.
        if (mount.Cue.Length > 0) world.QueueCue(mount.Cue, mount.Bindings);
        // Active rises only after every construction step has succeeded.
        Active++;
        return new StageInstance(this, parent, mount, dialogue, loop, movement, recorder, depth);
    }

    internal void Release() => Active--;
}

/// <summary>One named ledger world, including any mounted children it owns.</summary>
public sealed class StageInstance : IDisposable
{
    readonly StageHarness _harness;
    readonly StageInstance? _parent;
    readonly Dictionary<string, StageInstance> _children = new(StringComparer.Ordinal);
    bool _disposed;

    internal StageInstance(StageHarness harness, StageInstance? parent, StageMount mount, DialogueSession dialogue, TalkerLoop loop, GridMovement movement, EpisodeRecorder? recorder, int depth)
    {
        _harness = harness;
        _parent = parent;
        Id = mount.Id;
        // Paths chain from the root, for example "root/hud/map".
        Path = parent is null ? mount.Id : parent.Path + "/" + mount.Id;
        Cue = mount.Cue;
        World = mount.World;
        Dialogue = dialogue;
        Loop = loop;
        Movement = movement;
        Recorder = recorder;
        Depth = depth;
        Rate = mount.Rate;
    }

    public string Id { get; }
    public string Path { get; }
    public string Cue { get; }
    public int Depth { get; }
    public double Rate { get; }
    public World.World World { get; }
    public DialogueSession Dialogue { get; }
    public TalkerLoop Loop { get; }
    public GridMovement Movement { get; }
    public EpisodeRecorder? Recorder { get; }
    public RuntimeContent Content => _harness.Content;
    public IReadOnlyDictionary<string, StageInstance> Children => _children;

    public StageInstance Mount(StageMount mount)
    {
        Open();
        // Mounting the same id twice throws; the harness then enforces depth, instance count and
        // cue checks.
        if (_children.ContainsKey(mount.Id)) throw new InvalidOperationException($"stage '{Path}/{mount.Id}' is already mounted");
        var child = _harness.Create(mount, this);
        _children[child.Id] = child;
        return child;
    }

    public void Unmount(string id)
    {
        Open();
        // Unknown ids are ignored; Dispose on the child removes it from this dictionary.
        if (!_children.TryGetValue(id, out var child)) return;
        child.Dispose();
    }

    public void Tick(float dt, Action? act = null)
    {
        Open();
        if (!float.IsFinite(dt) || dt < 0) throw new ArgumentOutOfRangeException(nameof(dt));
        // A rate or dt of 0 leaves the world, mounts and recorder untouched.
        if (Rate == 0 || dt == 0) return; // Paused: the canvas still draws its frozen world.
        // At rate 0.5, a dt of 0.016 simulates 0.008.
        var simulated = (float)(dt * Rate);
        // The default step moves NPCs and passes an empty engagement when the world has no player.
        Loop.Tick(simulated, act ?? (() => Movement.StepNpcs(World, simulated, Dialogue.Events, World.Player is null ? "" : Loop.Engagement)));
        // Mount requests raised during this tick are applied before the recorder captures events.
        MountPending();
        Recorder?.Capture(Dialogue.Events, Loop.Turn);
    }

    /// <summary>Advances this stage and descendants; each mounted parent advances its child once.</summary>
    public void TickTree(float dt, Action? root = null)
    {
        Open();
        // The tree is walked breadth-first, and each queued scale is the product of the ancestors'
        // rates, since Tick then applies the stage's own Rate. With rates 1, 0.5 and 2 down a
        // chain, the grandchild is ticked with 0.5·dt and simulates dt.
        var pending = new Queue<(StageInstance Stage, double Scale)>();
        pending.Enqueue((this, 1));
        while (pending.Count > 0)
        {
            var (stage, scale) = pending.Dequeue();
            // Only this stage receives the caller's action; descendants use their default NPC
            // step.
            stage.Tick((float)(dt * scale), stage == this ? root : null);
            var childScale = scale * stage.Rate;
            // Children are read after the parent's Tick, so stages mounted during that tick are
            // advanced in the same pass.
            foreach (var child in stage._children.Values) pending.Enqueue((child, childScale));
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The list is copied because each child's Dispose removes itself from _children.
        foreach (var child in _children.Values.ToList()) child.Dispose();
        _children.Clear();
        Loop.Stop();
        _disposed = true;
        // Unlinking and releasing happen once, since a second Dispose returns early.
        _parent?._children.Remove(Id);
        _harness.Release();
    }

    void MountPending()
    {
        foreach (var request in World.TakeMounts())
        {
            // A request with an empty cue unmounts the surface instead of mounting one.
            if (request.Cue.Length == 0)
            {
                Unmount(request.Surface);
                continue;
            }
            // A surface that is already mounted is replaced rather than rejected as a duplicate.
            if (_children.TryGetValue(request.Surface, out var replaced)) replaced.Dispose();
            var child = Project(World, request.Bindings);
            _ = Mount(new StageMount(request.Surface, child, request.Cue, request.Bindings)
                { Seed = World.Seed ^ CueTaskSeed.For(Path + "/" + request.Surface) });
        }
    }

    static World.World Project(World.World parent, IReadOnlyDictionary<string, SceneValue> bindings)
    {
        // Binding values are read as entity ids; only those that exist in the parent are kept, and
        // no matches yields an empty world.
        var ids = bindings.Values.Select(global::World.DataValues.EntityId).Where(id => id.Length > 0 && parent.Get(id) is not null).ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) return new World.World();
        var snapshot = global::World.WorldStore.Capture(parent);
        // Time, camera, follow, control capture and visual effects are cleared so the projection
        // starts from the entities alone.
        snapshot.Time = null;
        snapshot.ActiveCamera = null;
        snapshot.CameraFollow = null;
        snapshot.ControlCapture = null;
        snapshot.VisualEffects = null;
        snapshot.Entities = snapshot.Entities.Where(e => ids.Contains(e.Id)).ToList();
        foreach (var entity in snapshot.Entities)
            if (entity.ParentId is not null && !ids.Contains(entity.ParentId)) entity.ParentId = null;
        snapshot.Spawns = snapshot.Spawns?.Where(s => ids.Contains(s.Id)).ToList();
        return global::World.WorldStore.Restore(snapshot);
    }

    void Open()
    {
        // Every public operation except Dispose calls this first.
        if (_disposed) throw new ObjectDisposedException(Path);
    }
}
