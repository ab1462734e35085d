using SceneMaker;

namespace World;

/// <summary>
/// One thing in the running world: a person, a prop, a camera or a light. Its transform is local
/// to its parent; <see cref="World.WorldPosition"/> resolves it in world space.
/// </summary>
public sealed class Entity(string id)
{
    public string Id { get; } = id;
    public string Name { get; set; } = "";
    /// <summary>How the entity reads to someone looking at it: text, or a template rendered for
    /// the looker.</summary>
    public string Desc { get; set; } = "";
    public Mind? Mind { get; set; }
    public bool Person { get; set; }
    public bool Animate { get; set; }
    public bool Hidden { get; set; }
    public bool Perceivable { get; set; } = true;
    public bool Takeable { get; set; }
    public bool Solid { get; set; }
    public bool Opaque { get; set; }
    public bool Collidable { get; set; }

    public Vec3 Position { get; set; }
    /// <summary>Degrees: X pitch, Y yaw, Z roll; yaw 0 faces +Z.</summary>
    public Vec3 Rotation { get; set; }
    public Vec3 Scale { get; set; } = Vec3.One;
    /// <summary>Spin in degrees per second.</summary>
    public Vec3 AngularVelocity { get; set; }
    public Vec3 HalfExtents { get; set; }
    public Vec3 ColliderOffset { get; set; }
    public double Height { get; set; }
    public string? ParentId { get; set; }
    /// <summary>Who carries this entity, and in which of the carrier's sockets.</summary>
    public string? Holder { get; set; }
    public string? HeldSocket { get; set; }
    public Grip? Grip { get; set; }

    /// <summary>Facing in the entity's own rotation: +Z turned by the rotation.</summary>
    public Vec3 Forward => Mat4.RotationDegrees(Rotation).TransformDirection(new Vec3(0, 0, 1));

    /// <summary>The entity's own rotation after spinning for <paramref name="seconds"/>.</summary>
    public Vec3 RotationAt(double seconds) => Rotation + AngularVelocity * seconds;

    internal Dictionary<string, EntitySocket> Sockets { get; } = new(StringComparer.Ordinal);

    public EntitySocket? GetSocket(string name) => Sockets.TryGetValue(name, out var socket) ? socket : null;

    public string Body { get; set; } = "";
    public string Hair { get; set; } = "";
    internal Dictionary<string, string> Worn { get; } = new(StringComparer.Ordinal);
    /// <summary>What the entity wears, by outfit slot.</summary>
    public IReadOnlyDictionary<string, string> Wearing => Worn;
    public string Mouth { get; set; } = "";
    public string Portrait { get; set; } = "";
    public string Voice { get; set; } = "";
    public string Pose { get; set; } = "";
    public string Doing { get; set; } = "";
    public string Gesture { get; set; } = "";
    /// <summary>Counts gestures, so the same gesture given twice plays twice.</summary>
    public int GestureSeq { get; set; }
    public bool Speaking { get; set; }
    public LightDef? Light { get; set; }
    public CameraDef? Camera { get; set; }
    public ControllerKind Controller { get; set; }

    public Anchor? Anchor { get; set; }
    public Support? Support { get; set; }
    public Watch? Watch { get; set; }
    public Seek? Seek { get; set; }

    internal Dictionary<string, SceneValue> Data { get; } = new(StringComparer.Ordinal);
    /// <summary>Authored story state: typed scalars, lists and maps by name.</summary>
    public IReadOnlyDictionary<string, SceneValue> State => Data;

    /// <summary>What the entity last sensed, by reading key (<see cref="SenseAsk.Key"/>).</summary>
    internal Dictionary<string, SceneValue> Readings { get; } = new(StringComparer.Ordinal);

    private SceneValue? _actionSource;
    private IReadOnlyList<ActionSpec>? _actions;

    /// <summary>The prefab's <c>actions</c> component, kept so a snapshot restores the actions.</summary>
    internal SceneValue? ActionSource { get => _actionSource; set { _actionSource = value; _actions = null; } }

    /// <summary>The actions the entity's prefab declares on it.</summary>
    public IReadOnlyList<ActionSpec> Actions => _actions ??= _actionSource is { } source ? ActionJson.List(source) : [];

    /// <summary>Emotion strokes by emotion name, in the order the names were first felt.</summary>
    internal List<(string Name, List<EmotionStroke> Strokes)> Emotions { get; } = new();
}
