using System.Numerics;

namespace GameRunner;

/// <summary>
/// <para>Fits the authored posture tables to a running <see cref="World"/>: postures become the generic tree,
/// and a <see cref="Anchor.Pose">pose</see> becomes a real resting place.</para>
/// </summary>
public static class SupportedPostures
{
    /// <summary>Bind the posture vocabulary and the one seat rule.</summary>
    public static void Bind(World.World world)
    {
        world.Posture = Postures.Get;
        world.ResolveSupport = ResolveSupport;
    }

    /// <summary>
    /// Place an actor on an anchor that names a known pose. A bodiless actor keeps its height; a rigged body is
    /// shifted so its own support point lands on the anchor's support position, turned to the anchor's yaw.
    /// </summary>
    private static World.SupportPlacement? ResolveSupport(World.World w, World.Entity actor, World.Entity anchor)
    {
        var pose = anchor.Anchor?.Pose;
        // Null means no placement: an anchor without a pose, or with an unknown one, is not a
        // resting spot.
        if (string.IsNullOrWhiteSpace(pose) || !Postures.Has(pose))
        {
            return null;
        }

        var seat = World.Anchors.SupportPosition(w, anchor);
        var yaw = World.Anchors.Yaw(w, anchor);

        // An actor with no body has no rig to align, so only X and Z follow the seat and its own
        // height stays.
        if (actor.Body.Length == 0)
        {
            var at = w.WorldPosition(actor);
            return new World.SupportPlacement(new SceneMaker.Vec3(seat.X, at.Y, seat.Z), yaw);
        }

        // A missing model, a missing rig or a rig without a support point for this pose all give
        // null instead of a guess.
        var rig = w.Prefabs.Models?.Invoke(actor.Body)?.Rig;
        if (rig is null)
        {
            return null;
        }

        if (Rigs.SupportPoint(rig, pose) is not { } point)
        {
            return null;
        }

        // The rig's support point is in body space, so it is turned by the anchor's yaw (degrees
        // to radians) before being subtracted; the body origin then lands where that point meets
        // the seat.
        var offset = Vector3.Transform(point, Matrix4x4.CreateRotationY((float)(yaw * Math.PI / 180)));
        return new World.SupportPlacement(new SceneMaker.Vec3(seat.X - offset.X, seat.Y - offset.Y, seat.Z - offset.Z), yaw);
    }
}
