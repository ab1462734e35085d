using SceneMaker;

namespace World;

/// <summary>Resting places: where a body sits on an anchor that offers a pose, which way it faces,
/// and where it stands before it sits.</summary>
public static class Anchors
{
    /// <summary>How far in front of a seat's edge a sitter stands before sitting.</summary>
    private const double Stride = 0.4;

    /// <summary>The anchor offers a pose to rest in.</summary>
    public static bool IsSupport(Anchor? anchor) => anchor is { Pose.Length: > 0 };

    /// <summary>The top middle of the anchor's collider in world space: where a body rests.</summary>
    public static Vec3 SupportPosition(World world, Entity anchor) =>
        world.WorldPoint(anchor, anchor.ColliderOffset + new Vec3(0, anchor.HalfExtents.Y, 0));

    /// <summary>The yaw in degrees a body resting on the anchor turns to: toward the entity the
    /// anchor faces, else the anchor's own.</summary>
    public static double Yaw(World world, Entity anchor)
    {
        if (anchor.Anchor?.FacingTarget is { Length: > 0 } facing && world.Get(facing) is { } target)
        {
            var to = world.WorldPosition(target) - SupportPosition(world, anchor);
            if (to.X * to.X + to.Z * to.Z > 1e-9) return Math.Atan2(to.X, to.Z) * 180 / Math.PI;
        }
        return world.WorldRotationAt(anchor, world.Time).Y;
    }

    /// <summary>Where a sitter stands before resting, at height <paramref name="y"/>: a stride out
    /// from the anchor's edge on the side it faces.</summary>
    public static Vec3 ApproachPosition(World world, Entity anchor, double y)
    {
        var seat = SupportPosition(world, anchor);
        var ahead = World.RotateY(new Vec3(0, 0, Math.Max(anchor.HalfExtents.X, anchor.HalfExtents.Z) + Stride), Yaw(world, anchor) * Math.PI / 180);
        return new Vec3(seat.X + ahead.X, y, seat.Z + ahead.Z);
    }
}
