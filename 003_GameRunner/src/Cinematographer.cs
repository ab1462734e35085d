using System;
using System.Collections.Generic;
using System.Linq;
using SceneMaker;
using World;

namespace GameRunner;

/// <summary>
/// Places cameras on people with an eye for what is in the way: a single on one subject, dealt
/// from one side of where it faces, and a wide that takes in the subject and those around it.
/// Bodies and anything with a collider block a view; a camera never stands inside one.
/// </summary>
public static class Cinematographer
{
    /// <summary>Horizontal field of view of a wide, degrees.</summary>
    private const double WideHorizontal = 70;
    /// <summary>People this near the watched subject are in its wide.</summary>
    private const double Company = 4;
    /// <summary>Half a body's width and a body's height when it has none of its own.</summary>
    private const double BodyHalfWidth = 0.25, BodyHeight = 1.7;

    /// <summary>How to frame a single: the eye <see cref="Dolly"/> metres from the subject's eyes,
    /// <see cref="Angle"/> degrees off the way it faces, at <see cref="Height"/> of its height,
    /// raised <see cref="Lift"/> metres and moved <see cref="Shift"/> metres across the view; the
    /// lens between <see cref="FovA"/> and <see cref="FovB"/>. <see cref="HoldSide"/> keeps to the
    /// side asked for instead of trying the other when it is blocked.</summary>
    public sealed record Deal(double Dolly, double Angle, double Height, double FovA, double FovB, double Lift, double Shift,
        bool HoldSide);

    /// <summary>A single's eye and the side (+1 or -1) it was dealt from.</summary>
    public sealed record Placement(Vec3 Eye, int Side);

    /// <summary>A wide's eye, the point between the people it takes in (null when the subject is
    /// alone) and the subject it watches.</summary>
    public sealed record WidePlacement(Vec3 Eye, Vec3? LookAt, string Watch);

    /// <summary>Someone a camera may single out: a visible person.</summary>
    public static bool Subject(Entity e) => e.Person && !e.Hidden;

    /// <summary>A single on <paramref name="subject"/> from <paramref name="side"/> (the other side
    /// too unless the deal holds it; either when 0), or null when every side's view is blocked.</summary>
    public static Placement? Single(World.World world, Entity subject, Deal deal, int side)
    {
        var eyes = Camera.MountEye(world, subject);
        var floor = world.WorldPosition(subject);
        var yaw = world.WorldRotationAt(subject, world.Time).Y * Math.PI / 180;
        var first = side < 0 ? -1 : 1;
        foreach (var s in deal.HoldSide && side != 0 ? [first] : new[] { first, -first })
        {
            var away = World.World.RotateY(new Vec3(0, 0, 1), yaw + s * deal.Angle * Math.PI / 180);
            var across = new Vec3(away.Z, 0, -away.X);
            var eye = new Vec3(eyes.X, floor.Y + deal.Height * Tall(subject) + deal.Lift, eyes.Z) + away * deal.Dolly + across * deal.Shift;
            if (Clear(world, subject.Id, eye, eyes)) return new Placement(eye, s);
        }
        return null;
    }

    /// <summary>A wide on the watched subject and the people near it, from the subject's front on
    /// <paramref name="side"/> (either when 0), far enough back to take them all in; null when the
    /// subject is missing or no side has a clear view of it.</summary>
    public static WidePlacement? Wide(World.World world, string watch, int side)
    {
        if (world.Get(watch) is not { } subject) return null;
        var at = world.WorldPosition(subject);
        var group = world.Entities.Where(e => Subject(e) && Vec3.Distance(world.WorldPosition(e), at) <= Company).ToList();
        if (!group.Contains(subject)) group.Add(subject);
        var heads = group.Select(e => Camera.MountEye(world, e)).ToList();
        var centre = heads.Aggregate(Vec3.Zero, (sum, h) => sum + h) * (1.0 / heads.Count);
        var reach = heads.Max(h => Vec3.Distance(h, centre)) + 1;
        var back = Math.Max(3, reach / Math.Tan(WideHorizontal * Math.PI / 360));
        var yaw = world.WorldRotationAt(subject, world.Time).Y * Math.PI / 180;
        var first = side < 0 ? -1 : 1;
        foreach (var s in new[] { first, -first })
        {
            var away = World.World.RotateY(new Vec3(0, 0, 1), yaw + s * 35 * Math.PI / 180);
            var eye = centre + away * back + new Vec3(0, 0.6, 0);
            if (Clear(world, watch, eye, Camera.MountEye(world, subject)))
                return new WidePlacement(eye, group.Count > 1 ? centre : null, watch);
        }
        return null;
    }

    /// <summary>The eye stands in the open and nothing but the speaker stands between it and the
    /// point it looks at.</summary>
    public static bool Clear(World.World world, string speaker, Vec3 eye, Vec3 look) =>
        !Blocked(world, speaker, eye, look) &&
        !Blockers(world, speaker).Any(b => eye.X >= b.Min.X && eye.X <= b.Max.X && eye.Y >= b.Min.Y && eye.Y <= b.Max.Y && eye.Z >= b.Min.Z && eye.Z <= b.Max.Z);

    /// <summary>Some body or collider other than the speaker's crosses the line from the eye to
    /// the head.</summary>
    public static bool Blocked(World.World world, string speaker, Vec3 eye, Vec3 head) =>
        Blockers(world, speaker).Any(b => b.Crosses(eye, head));

    /// <summary>The vertical field of view, degrees, that spans a wide's horizontal field at this
    /// aspect.</summary>
    public static double WideFovFor(double aspect) =>
        2 * Math.Atan(Math.Tan(WideHorizontal * Math.PI / 360) / Math.Max(0.1, aspect)) * 180 / Math.PI;

    private static double Tall(Entity e) => e.Height > 0 ? e.Height : BodyHeight;

    /// <summary>What can stand in a view: every visible body but the speaker's, and every visible
    /// collider.</summary>
    private static IEnumerable<Bounds3> Blockers(World.World world, string speaker)
    {
        foreach (var e in world.Entities)
        {
            if (e.Hidden || e.Id == speaker) continue;
            if (e.Person)
            {
                var p = world.WorldPosition(e);
                yield return new Bounds3(p - new Vec3(BodyHalfWidth, 0, BodyHalfWidth), p + new Vec3(BodyHalfWidth, Tall(e), BodyHalfWidth));
            }
            else if (e.Collidable) yield return Grid.Box(world, e);
        }
    }
}
