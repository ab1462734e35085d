using System;
using System.Collections.Generic;
using SceneMaker;
using World;

namespace GameRunner;

/// <summary>Shared 3D camera mathematics and world-shot cameras for texel and pixel renderers.</summary>
public static class Camera
{
    /// <summary>Eye height above the origin for an animate entity without a body.</summary>
    public const double HumanoidEyeOffset = 0.7;

    /// <summary>Fraction of a bodied entity's height at which its eyes sit.</summary>
    public const double EyeHeight = 0.93;
    public readonly record struct Rig(Vec3 Eye, Vec3 Fwd, double FovDeg, double Near, double Far);
    private static readonly Rig Default = new(new Vec3(0, 1.6, 0), new Vec3(0, 0, -1), 65, 0.05, 200);

    /// <summary>Neither a camera shot, a follow rig nor an active camera is set, so the camera is the player's eyes.</summary>
    public static bool FirstPerson(World.World world) =>
        world.Shot == null && world.CameraFollow == null && world.ActiveCamera.Length == 0;

    /// <summary>Resolve the effective 3D camera: a camera shot, a follow rig, or the active camera.</summary>
    public static Rig Resolve(World.World world, Entity? player, int tick = 0, double aspect = 16.0 / 9.0, Func<Entity, string, Vec3?>? visual = null)
    {
        if (world.Shot is { } shot)
        {
            // p is the eased shot progress, used for every blend below.
            double p = Easing.Apply((Ease)shot.Ease, shot.Progress(tick));
            var from = Base(world, shot.From, player, visual);
            var to = Base(world, shot.To, player, visual);
            // Without its own fov values the shot blends between the two camera fovs; near and far
            // come from the start camera.
            double fov = shot.HasFov ? shot.FovFrom : from.FovDeg;
            double toFov = shot.HasFov ? shot.FovTo : to.FovDeg;
            double shotFov = fov + (toFov - fov) * p;
            if (shot.Around.Length > 0 && world.Get(shot.Around) is { } orbitTarget)
                return Orbit(world, shot, from, to, p, world.WorldPosition(orbitTarget), shotFov, visual);
            return new Rig(
                Vec3.Lerp(from.Eye, to.Eye, p),
                Normalize(Vec3.Lerp(from.Fwd, to.Fwd, p)),
                shotFov,
                from.Near,
                from.Far);
        }
        if (world.CameraFollow is { } follow) return Follow(world, follow, player, aspect, visual);
        return Base(world, world.ActiveCamera, player, visual);
    }

    /// <summary>Resolve the camera of a stage's world.</summary>
    public static Rig Resolve(StageInstance stage, double aspect, Func<Entity, string, Vec3?>? visual = null) =>
        Resolve(stage.World, stage.World.Player, stage.World.Turn, aspect, visual);

    private static Rig Orbit(World.World world, CameraShot shot, Rig a, Rig b, double p, Vec3 pivot,
        double fov, Func<Entity, string, Vec3?>? visual)
    {
        Vec3 start = a.Eye - pivot, end = b.Eye - pivot;
        double startAngle = Math.Atan2(start.X, start.Z), endAngle = Math.Atan2(end.X, end.Z);
        // A fixed Degrees value sets the sweep and its direction. Otherwise the shortest signed
        // turn from the start bearing to the end bearing is used.
        double delta = (shot.Degrees != 0 ? shot.Degrees * Math.PI / 180.0 : Wrap(endAngle - startAngle)) * p;
        double angle = startAngle + delta;
        double radius = Lerp(Math.Sqrt(start.X * start.X + start.Z * start.Z), Math.Sqrt(end.X * end.X + end.Z * end.Z), p);
        Vec3 eye = new(pivot.X + Math.Sin(angle) * radius, Lerp(a.Eye.Y, b.Eye.Y, p), pivot.Z + Math.Cos(angle) * radius);
        var target = world.Get(shot.To);
        Vec3 basis = target?.Watch?.Target is { Length: > 0 }
            ? Aim(world, target, eye, visual)
            : World.World.RotateY(Vec3.Lerp(a.Fwd, b.Fwd, p), delta);  // rigid orbit
        return new Rig(eye, Normalize(basis), fov, a.Near, a.Far);
    }

    private static double Lerp(double a, double b, double p) => a + (b - a) * p;

    private static double Wrap(double radians)
    {
        // The C# % keeps the sign of the dividend, so the result falls within (-2π, 2π) and is
        // then folded into (-π, π].
        double turn = Math.PI * 2, wrapped = radians % turn;
        if (wrapped > Math.PI) wrapped -= turn;
        if (wrapped <= -Math.PI) wrapped += turn;
        return wrapped;
    }

    private static Rig Follow(World.World world, CameraFollow rig, Entity? player, double aspect,
        Func<Entity, string, Vec3?>? visual) =>
        rig.Framing ? Frame(world, rig, player, aspect, visual) : FixedFollow(world, rig, player, visual);

    private static Rig FixedFollow(World.World world, CameraFollow rig, Entity? player, Func<Entity, string, Vec3?>? visual)
    {
        Entity? subject = world.Get(rig.Target) ?? player;
        if (subject == null) return Default;
        Vec3 forward = Flat(subject.Forward);
        Vec3 right = new(forward.Z, 0, -forward.X);
        Vec3 chest = visual?.Invoke(subject, "chest") ?? world.WorldPosition(subject);
        // Distance has a floor of 0.1 so the eye never sits at the chest point.
        Vec3 eye = chest - forward * Math.Max(0.1, rig.Distance) + right * rig.Side +
                   new Vec3(0, rig.Height, 0);
        Vec3 focus = (visual?.Invoke(subject, "eyes") ?? chest) + new Vec3(0, rig.AimHeight, 0);
        CameraDef? lens = player?.Camera;
        // Explicit rig values win, then the player's lens, then 0.05/200/65. Far always stays
        // above near.
        double near = Math.Max(0.001, rig.Near > 0 ? rig.Near : lens?.Near ?? 0.05);
        double far = Math.Max(near + 0.001, rig.Far > 0 ? rig.Far : lens?.Far ?? 200);
        return new Rig(eye, Normalize(focus - eye), rig.Fov > 0 ? rig.Fov : lens?.Fov ?? 65, near, far);
    }

    private static Rig Frame(World.World world, CameraFollow rig, Entity? player, double aspect,
        Func<Entity, string, Vec3?>? visual)
    {
        var subjects = Subjects(world, rig, player);
        Entity? anchor = subjects.Count > 0 ? subjects[0] : player;
        if (anchor == null) return Default;
        Vec3 center = Center(world, subjects, visual), forward = Flat(anchor.Forward);
        Vec3 right = new(forward.Z, 0, -forward.X);
        double near = Math.Max(0.001, rig.Near > 0 ? rig.Near : player?.Camera?.Near ?? 0.05);
        double far = Math.Max(near + 0.001, rig.Far > 0 ? rig.Far : player?.Camera?.Far ?? 200);
        double min = rig.MinFov > 0 ? rig.MinFov : (rig.Fov > 0 ? rig.Fov : 35);
        Rig Make(double distance)
        {
            Vec3 eye = center - forward * distance + right * rig.Side + new Vec3(0, rig.Height, 0);
            Vec3 focus = center + new Vec3(0, rig.AimHeight, 0);
            return new Rig(eye, Normalize(focus - eye), min, near, far);
        }
        double max = Math.Max(min, rig.MaxFov > 0 ? rig.MaxFov : 75);
        double preferred = Math.Max(0.1, rig.Distance);
        Rig current = Make(preferred);
        double required = RequiredFov(world, current, subjects, aspect, rig.Margin, visual);
        if (required > max)
        {
            // Ratio of half-angle tangents: moving the eye back by this factor lets the subjects
            // fit inside max. For example a required 90° against a max of 75° gives tan45/tan37.5
            // ≈ 1.30.
            double zoom = Math.Tan(required * Math.PI / 360) / Math.Tan(max * Math.PI / 360);
            current = Make(preferred * Math.Max(1, zoom));
            // The fit is measured again after moving back, because the side and height offsets do
            // not scale with distance; the result is then clamped to min..max.
            required = RequiredFov(world, current, subjects, aspect, rig.Margin, visual);
        }
        return current with { FovDeg = Math.Clamp(required, min, max) };
    }

    private static List<Entity> Subjects(World.World world, CameraFollow rig, Entity? fallback)
    {
        // A single Target is used when no Targets list is given; hidden entities are skipped.
        List<string> ids = rig.Targets.Count > 0 ? rig.Targets : [rig.Target];
        var found = new List<Entity>();
        foreach (string id in ids) if (world.Get(id) is { Hidden: false } entity) found.Add(entity);
        // If every listed subject is hidden or missing, the code falls back to Target, shown even
        // when hidden, or else to the fallback entity.
        if (found.Count == 0 && (world.Get(rig.Target) ?? fallback) is { } single) found.Add(single);
        return found;
    }

    private static Vec3 Center(World.World world, IReadOnlyList<Entity> subjects, Func<Entity, string, Vec3?>? visual)
    {
        if (subjects.Count == 0) return Vec3.Zero;
        Vec3 sum = Vec3.Zero;
        foreach (var subject in subjects) sum += visual?.Invoke(subject, "chest") ?? world.WorldPosition(subject);
        return sum * (1.0 / subjects.Count);
    }

    /// <summary>Vertical field of view that keeps each subject's chest and its vertical extent inside the margin.</summary>
    private static double RequiredFov(World.World world, Rig rig, IReadOnlyList<Entity> subjects,
        double aspect, double margin, Func<Entity, string, Vec3?>? visual)
    {
        var (forward, right, upBasis) = Basis(rig);
        // Margin defaults to 0.18 when zero or negative and is clamped to 0..0.8, leaving at least
        // 20% of the half-screen usable. For example a margin of 0.18 leaves 0.82.
        double available = Math.Max(0.1, 1 - Math.Clamp(margin <= 0 ? 0.18 : margin, 0, 0.8));
        double horizontalTangent = Math.Max(0.1, aspect), maximum = 0;
        foreach (var subject in subjects)
        {
            Vec3 chest = visual?.Invoke(subject, "chest") ?? world.WorldPosition(subject);
            // Animate or controlled entities get a tall vertical extent; other entities get a
            // small one.
            double halfHeight = subject.Animate || subject.Controller != ControllerKind.None ? 0.9 : 0.35;
            Vec3[] points =
            [
                chest,
                chest + new Vec3(0, halfHeight, 0),
                chest - new Vec3(0, halfHeight, 0),
            ];
            foreach (Vec3 point in points)
            {
                Vec3 offset = point - rig.Eye;
                double depth = Dot(forward, offset);
                if (depth <= rig.Near) continue;
                // Normalises each offset to the tangent of the half-angle needed to hold it,
                // shrunk by the margin. Horizontal offsets are divided by aspect because the
                // vertical fov sets the horizontal extent through the aspect.
                maximum = Math.Max(maximum, Math.Abs(Dot(right, offset)) / (depth * horizontalTangent * available));
                maximum = Math.Max(maximum, Math.Abs(Dot(upBasis, offset)) / (depth * available));
            }
        }
        // Turns the largest half-angle tangent back into a full vertical fov in degrees; with no
        // point in front of the near plane the rig's own fov is kept.
        return maximum > 0 ? 2 * Math.Atan(maximum) * 180 / Math.PI : rig.FovDeg;
    }

    private static Rig Base(World.World world, string camId, Entity? player, Func<Entity, string, Vec3?>? visual)
    {
        Entity? cam = camId is { Length: > 0 } ? world.Get(camId) : null;
        Entity? c = cam ?? player;
        if (c == null) return Default;
        Vec3 eye = visual?.Invoke(c, "eyes") ?? MountEye(world, c);
        // A named camera aims by its watch target or its rotation; a player without a camera looks
        // with first-person face aim.
        Vec3 f = cam != null ? Aim(world, cam, eye, visual) : FirstPersonAim(world, c, eye, visual);
        CameraDef? cd = c.Camera ?? player?.Camera;
        double near = Math.Max(0.001, cd?.Near ?? 0.05);
        return new Rig(eye, Normalize(f), cd?.Fov ?? 65, near, Math.Max(near + 0.001, cd?.Far ?? 200));
    }

    /// <summary>Where a first-person camera faces: its forward, pitched toward the eyes of the first
    /// gaze target that carries face-aim weight, scaled by that weight.</summary>
    private static Vec3 FirstPersonAim(World.World world, Entity player, Vec3 eye, Func<Entity, string, Vec3?>? visual)
    {
        Vec3 fwd = player.Forward;
        Vec3 origin = world.WorldPosition(player);
        IReadOnlyList<Entity> candidates = Perception.GazeTargets(world, player, e =>
            e.Animate && FaceAimWeight(fwd, world.WorldPosition(e) - origin) > 0, 36, 2.5);
        if (candidates.Count == 0) return fwd;
        Entity best = candidates[0];
        double lean = FaceAimWeight(fwd, world.WorldPosition(best) - origin);
        Vec3 target = visual?.Invoke(best, "eyes") ?? MountEye(world, best);
        double ahead = Dot(fwd, target - eye);
        // A target at or behind the eye plane would flip the pitch, so forward is kept.
        if (ahead <= 0.01) return fwd;
        // Only the pitch follows the target, scaled by lean; the yaw stays the player's forward.
        // When lean is 0 the view stays level.
        double bend = Math.Atan2(target.Y - eye.Y, ahead) * lean;
        double ring = Math.Cos(bend);
        // Horizontal parts are scaled by cos(bend) so the result stays unit length when fwd is
        // flat and unit length.
        return new Vec3(fwd.X * ring, Math.Sin(bend), fwd.Z * ring);
    }

    /// <summary>Face-aim weight of an offset from the viewer: falls to 0 at the reach distance and outside
    /// a 13° cone around forward; zero within a micrometre of the eye, where the bearing is meaningless.</summary>
    private static double FaceAimWeight(Vec3 fwd, Vec3 offset)
    {
        const double reach = 2.5;
        const double pitchCone = 13 * Math.PI / 180;
        double distance = Math.Sqrt(offset.X * offset.X + offset.Z * offset.Z);
        if (distance < 1e-6) return 0;
        // Weight reaches 1 at 0.5 units of horizontal distance and 0 at reach, since the falloff
        // width is 2.
        double radial = (reach - distance) / 2;
        double flatCone = Math.Cos(pitchCone);
        // Maps the cosine between forward and the flat offset from cos13° to 1 onto 0 to 1;
        // anything outside the cone gives a negative value.
        double within = (Dot(fwd, offset) / distance - flatCone) / (1 - flatCone);
        return Easing.Apply(Ease.OutQuad, radial) * Easing.Apply(Ease.OutQuad, within);
    }

    /// <summary>A character rides at their own eye height, not the renderer's fixed default.</summary>
    public static Vec3 MountEye(World.World world, Entity e)
    {
        // A bodied entity's eyes sit at 93% of its height; a bodiless animate entity's sit 0.7 up;
        // anything else uses its origin.
        var fallback = e.Body.Length > 0 ? new Vec3(0, e.Height * EyeHeight, 0)
                     : e.Animate ? new Vec3(0, HumanoidEyeOffset, 0) : Vec3.Zero;
        return world.SocketPosition(e, "eyes", fallback, default, null);
    }

    private static Vec3 Aim(World.World world, Entity c, Vec3 eye, Func<Entity, string, Vec3?>? visual)
    {
        if (c.Watch?.Target is { Length: > 0 } who && world.Get(who) is { } target)
        {
            Vec3 to = (visual?.Invoke(target, "eyes") ?? MountEye(world, target)) - eye;
            // A watch target sitting on the eye gives no direction, so the code falls back to the
            // entity's rotation.
            if (Dot(to, to) > 1e-6) return to;
        }
        Vec3 r = world.WorldRotationAt(c, world.Time);
        double pitch = r.X * Math.PI / 180, yaw = r.Y * Math.PI / 180, cp = Math.Cos(pitch);
        // Rotation is read in degrees as X = pitch, Y = yaw; yaw 0 looks along +Z.
        return new Vec3(Math.Sin(yaw) * cp, Math.Sin(pitch), Math.Cos(yaw) * cp);
    }

    public static bool Project(Vec3 p, Rig rig, int w, int h, out int sx, out int sy)
    {
        sx = 0; sy = 0;
        var (f, r, u) = Basis(rig);
        Vec3 d = p - rig.Eye;
        double depth = Dot(f, d);
        // Points behind or within 0.01 of the eye plane are rejected; this also keeps the divide
        // by depth away from zero.
        if (depth < 0.01) return false;
        // Focal scale along the vertical axis: fy = 1 / tan(fov/2). For 90° fov it is 1, so a
        // point one unit up at depth 1 lands at ndcY = 1, the top edge.
        double fy = 1.0 / Math.Tan(rig.FovDeg * Math.PI / 360);
        double aspect = (double)w / Math.Max(1, h);
        // Horizontal scale is fy divided by the aspect ratio, so for 16:9 a horizontal offset
        // spans 16/9 times wider than a vertical one before reaching the edge.
        double ndcX = Dot(r, d) * (fy / aspect) / depth, ndcY = Dot(u, d) * fy / depth;
        sx = (int)((ndcX * 0.5 + 0.5) * w);
        // Screen y grows downward, so ndcY = 1 maps to row 0 and ndcY = -1 to row h.
        sy = (int)((0.5 - ndcY * 0.5) * h);
        return true;
    }

    /// <summary>Unit ray direction through pixel (sx, sy) for the sampled-column sight ray, using the
    /// same aspect-corrected basis Project inverts.</summary>
    public static Vec3 RayDirection(Rig rig, int w, int h, int sx, int sy)
    {
        var (f, r, u) = Basis(rig);
        // This is the reciprocal of Project's fy, so RayDirection undoes Project for the same
        // pixel.
        double fy = Math.Tan(rig.FovDeg * Math.PI / 360);          // == 1 / (1 / tan(fov/2))
        double aspect = (double)w / Math.Max(1, h);
        double ux = (sx * 2.0 / Math.Max(1, w) - 1) * aspect * fy; // view-space offsets, depth along f
        double uy = (1 - sy * 2.0 / Math.Max(1, h)) * fy;
        return Normalize(f + r * ux + u * uy);
    }

    /// <summary>Pixel radius a sphere covers on screen, or 0 when it lies wholly behind the near plane
    /// or wholly outside the viewport.</summary>
    public static double Footprint(Vec3 center, double radius, Rig rig, int w, int h)
    {
        var (f, r, u) = Basis(rig);
        Vec3 d = center - rig.Eye;
        double along = Dot(f, d);
        if (along + radius < rig.Near) return 0;            // Wholly behind the near plane: not drawn.
        double fy = 1.0 / Math.Tan(rig.FovDeg * Math.PI / 360);
        double depth = Math.Max(rig.Near, along);           // Clamped to the near plane.
        // The radius is scaled by the vertical focal length over the depth clamped to near, so a
        // sphere crossing the near plane stays finite.
        double radiusPx = radius * fy / depth * 0.5 * h;
        double aspect = (double)w / Math.Max(1, h);         // The same basis Project inverts, centre included.
        double cx = (Dot(r, d) * (fy / aspect) / depth * 0.5 + 0.5) * w;
        double cy = (0.5 - Dot(u, d) * fy / depth * 0.5) * h;
        // The centre may lie outside the viewport; reject only wholly invisible balls.
        return cx + radiusPx >= 0 && cx - radiusPx <= w && cy + radiusPx >= 0 && cy - radiusPx <= h
            ? radiusPx : 0;
    }

    /// <summary>Whether a ball of half-height <paramref name="halfH"/> about <paramref name="center"/>
    /// lies closer to the eye than <paramref name="radius"/>. Only the ball's vertical gap beyond its
    /// half-height counts toward the distance.</summary>
    public static bool InLens(Vec3 center, double halfH, Rig rig, double radius = 0.55)
    {
        double ux = center.X - rig.Eye.X, uz = center.Z - rig.Eye.Z;
        // Only the vertical gap beyond halfH counts, so an eye inside the ball's height band
        // measures horizontal distance alone.
        double dy = Math.Max(0, Math.Abs(center.Y - rig.Eye.Y) - Math.Max(0, halfH));
        return ux * ux + dy * dy + uz * uz < radius * radius;
    }

    /// <summary>Project like <see cref="Project"/> when the point is on screen; otherwise return a
    /// screen position at the edge in the point's direction. A point behind the eye is pinned to a side
    /// edge, taken from <paramref name="rearSide"/> when given, else from its side of the gaze.</summary>
    public static bool ProjectClamped(Vec3 p, Rig rig, int w, int h, int margin, out int sx, out int sy, int rearSide = 0)
    {
        if (Project(p, rig, w, h, out sx, out sy))
        {
            if (sx >= 0 && sx < w && sy >= 0 && sy < h) return true;
            // Projected but off screen: the marker is pinned inside the margin band.
            sx = Math.Clamp(sx, margin, w - margin);
            sy = Math.Clamp(sy, margin, h - margin);
            return false;
        }
        var (f, r, u) = Basis(rig);
        Vec3 d = p - rig.Eye;
        // Up is negated because screen y grows downward.
        double depth = Dot(f, d), side = Dot(r, d), up = -Dot(u, d);
        if (depth <= 0)
        {
            // Behind the eye: keep the given side, else the side of the gaze the point lies on.
            int turn = rearSide != 0 ? Math.Sign(rearSide)
                     : side < 0 ? -1 : 1;
            // Run has a floor of 0.1 so that a point almost on the eye does not blow up sy.
            double run = Math.Max(0.1, Math.Sqrt(depth * depth + side * side));
            double fy = 1.0 / Math.Tan(rig.FovDeg * Math.PI / 360);
            sx = turn < 0 ? margin : w - margin;
            sy = Math.Clamp((int)((0.5 + up * fy / run * 0.5) * h), margin, h - margin);
            return false;
        }
        // Walks from screen centre along the point's direction until the first margin edge is
        // reached.
        double cx = w / 2.0, cy = h / 2.0, t = double.MaxValue;
        if (side > 0) t = Math.Min(t, (w - margin - cx) / side);
        if (side < 0) t = Math.Min(t, (margin - cx) / side);
        if (up > 0) t = Math.Min(t, (h - margin - cy) / up);
        if (up < 0) t = Math.Min(t, (margin - cy) / up);
        sx = (int)(cx + side * t);
        sy = (int)(cy + up * t);
        return false;
    }

    /// <summary>Which way a point behind the eye turns: +1 right, -1 left, 0 when it is in front.
    /// Close to the gaze axis the previous side is kept.</summary>
    public static int RearTurn(Vec3 p, Rig rig, int previous = 0)
    {
        var (f, r, u) = Basis(rig);
        Vec3 d = p - rig.Eye;
        double depth = Dot(f, d);
        if (depth > 0) return 0;                     // In front of the eye: the turn is not meaningful.
        double side = Dot(r, d), run = Math.Sqrt(depth * depth + side * side);
        const double rim = 0.08;
        // Near the gaze axis (|side| up to 8% of run) the previous side is kept, so the marker
        // does not flicker between edges.
        if (previous != 0 && Math.Abs(side) <= run * rim) return Math.Sign(previous);
        return side < 0 ? -1 : 1;
    }
    internal static (Vec3 f, Vec3 r, Vec3 u) Basis(Rig rig)
    {
        Vec3 f = Normalize(rig.Fwd);
        Vec3 toEye = new(-f.X, -f.Y, -f.Z);
        Vec3 r = Cross(new Vec3(0, 1, 0), toEye);
        // When looking straight up or down the cross product vanishes, so +X is used as right.
        r = Dot(r, r) < 1e-12 ? new Vec3(1, 0, 0) : Normalize(r);
        return (f, r, Cross(toEye, r));
    }

    private static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static Vec3 Cross(Vec3 a, Vec3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    private static Vec3 Normalize(Vec3 v)
    {
        double len = Math.Sqrt(Dot(v, v));
        // A zero vector normalises to +Z instead of dividing by zero.
        return len < 1e-9 ? new Vec3(0, 0, 1) : new Vec3(v.X / len, v.Y / len, v.Z / len);
    }

    private static Vec3 Flat(Vec3 v) => Normalize(new Vec3(v.X, 0, v.Z));

}
