using SceneMaker;

namespace World;

/// <summary>An entity's mind: the persona it thinks with.</summary>
public sealed record Mind(string Persona);

/// <summary>
/// A resting place an entity offers: the pose taken on it (a seat's "seated"), and whom a body
/// resting there faces and watches.
/// </summary>
public sealed record Anchor(string Pose, string FacingTarget, string WatchTarget);

/// <summary>What a body rests on: the anchor entity, whether it is mounted there yet, and the pose
/// it takes.</summary>
public sealed record Support(string Target, bool Mounted, string Pose);

/// <summary>Whom an entity keeps its eyes on.</summary>
public sealed record Watch(string Target);

/// <summary>Where an entity is headed: "roam" wanders, "entity" goes to the target.</summary>
public sealed record Seek(string Kind, string Target);

/// <summary>A named attachment point in the entity's own space.</summary>
public sealed record EntitySocket(string Name, Vec3 Local);

/// <summary>The grip frame of a takeable item, in the item's own space: where a hand closes on
/// it.</summary>
public sealed class Grip(Mat4 frame)
{
    public Mat4 Frame { get; } = frame;

    /// <summary>A point of the item relative to its grip, so a held item sits with its grip in
    /// the hand.</summary>
    public Vec3 ToLocal(Vec3 point) => Frame.Inverted().TransformPoint(point);
}

/// <summary>One stroke of an emotion: a level from <see cref="Start"/>, durable when
/// <see cref="Seconds"/> is 0, otherwise cooling to zero over that many seconds.</summary>
public sealed record EmotionStroke(float Level, double Start, double Seconds);
