namespace GameRunner;

using System.Numerics;
using SceneMaker;
using World;

/// <summary>
/// Shared lighting model: an authored sky/ground hemisphere plus one directional sun,
/// with world point/spot/directional lights added on top. Renderers call Illuminate so
/// they agree on shading.
/// </summary>
public static class Lighting {
    public static readonly Vector3 DefaultSky = new(0.32f, 0.38f, 0.52f);
    public static readonly Vector3 DefaultGround = new(0.34f, 0.28f, 0.22f);
    public static readonly Vector3 DefaultSun = new(1.0f, 0.92f, 0.78f);
    public static readonly Vector3 DefaultDir = Vector3.Normalize(new Vector3(-0.35f, 0.85f, 0.45f));

    public static Vector3 Sky { get; private set; } = DefaultSky;
    public static Vector3 Ground { get; private set; } = DefaultGround;
    public static Vector3 Sun { get; private set; } = DefaultSun;
    public static Vector3 Dir { get; private set; } = DefaultDir;

    /// <summary>
    /// Start from EnvironmentDef.Default so Apply has an authored fallback before Configure runs.
    /// </summary>
    static EnvironmentDef _authored = EnvironmentDef.Default;

    /// <summary>The darker of the two hemisphere colors per channel; banding only quantizes above it.</summary>
    public static Vector3 Floor => Vector3.Min(Sky, Ground);

    const float AmbientExposure = 2.3f;
    /// <summary>
    /// Each authored color is converted to linear and then multiplied by its exposure in Rgb.
    /// </summary>
    const float SunExposure = 3.1f;    // keeps a lit face above ambient but still out of saturation
    const float AuthoredLightScale = 0.18f; // one point/spot reads as a highlight, not a neon banner — authored intensity × scale

    /// <summary>Stores the cartridge's authored lighting and applies it. World lighting
    /// applied later overrides it field by field, unset fields falling back to it.</summary>
    public static void Configure(EnvironmentDef environment) { _authored = environment; Apply(null); }

    /// <summary>
    /// Field by field the world state wins, then authored, then the built-in default; a null state
    /// means authored only.
    /// </summary>
    static void Apply(EnvironmentState? state) {
        var a = _authored.Ambient;
        var sky = state?.AmbientSky ?? a?.Sky;
        Sky = Rgb(sky, AmbientExposure) ?? DefaultSky;
        var ground = state?.AmbientGround ?? a?.Ground;
        Ground = Rgb(ground, AmbientExposure) ?? DefaultGround;
        var sun = state?.SunColor ?? _authored.Sun?.Color;
        Sun = Rgb(sun, SunExposure) ?? DefaultSun;
        var dir = state?.SunDirection ?? _authored.Sun?.Direction;
        var v = dir is { } d ? new Vector3((float)d.X, (float)d.Y, (float)d.Z) : DefaultDir;
        // A zero-length sun direction can't be normalized and falls back to DefaultDir instead of
        // producing NaN.
        Dir = v.LengthSquared() > 1e-8f ? Vector3.Normalize(v) : DefaultDir;
    }

    static Vector3? Rgb(ColorDef? c, float exposure) =>
        c is null ? null : RenderColor.Linear(c) * exposure;

    /// <summary>
    /// Shades a surface color under the hemisphere and sun. With two or more bands the
    /// light is quantized into flat steps, but only above the ambient floor, so a dim
    /// surface stays smoothly shaded rather than collapsing into one dark step.
    /// </summary>
    public static (float R, float G, float B) Shade(float r, float g, float b, Vector3 normal, int bands = 0) {
        var (lr, lg, lb) = Illuminate(normal);
        var f = Floor;
        return Surface(r, g, b, Banded(lr, f.X, bands), Banded(lg, f.Y, bands), Banded(lb, f.Z, bands));
    }

    /// <summary>
    /// Maps n.Y from -1..1 onto 0..1: straight up gives pure Sky, straight down pure Ground,
    /// sideways the midpoint.
    /// </summary>
    public static Vector3 Hemisphere(Vector3 n) => Vector3.Lerp(Ground, Sky, n.Y * 0.5f + 0.5f);

    static (float R, float G, float B) Surface(float r, float g, float b, float lr, float lg, float lb) {
        var c = RenderColor.Surface(RenderColor.Linear(new Vector3(r, g, b)), new Vector3(lr, lg, lb), MaterialLook.Default);
        return (c.X, c.Y, c.Z);
    }

    public static (float R, float G, float B) Illuminate(Vector3 normal) {
        // A degenerate normal returns full white so the surface shows unlit color rather than NaN.
        if (normal.LengthSquared() < 1e-10f) return (1f, 1f, 1f);
        var n = Vector3.Normalize(normal);
        var sky = Hemisphere(n);
        var sun = MathF.Max(0f, Vector3.Dot(n, Dir));
        var l = sky + sun * Sun;
        return (l.X, l.Y, l.Z);
    }

    /// <summary>Hemisphere and sunlight plus every world light's direct contribution at one
    /// surface point, each light weighted by its Lambert term and falloff.</summary>
    public static (float R, float G, float B) Illuminate(
            Vector3 point, Vector3 normal, IReadOnlyList<RenderLight> lights) {
        // Same guard as the normal-only overload, so world lights never add to a degenerate
        // normal.
        if (normal.LengthSquared() < 1e-10f) return (1f, 1f, 1f);
        var bc = Illuminate(normal);   // floor + sun
        if (lights.Count == 0) return bc;
        var n = Vector3.Normalize(normal);
        var r = bc.R; var g = bc.G; var b = bc.B;
        foreach (var l in lights) {
            var a = Amount(l, point, n);
            // Light values add with no clamp, so a sum can pass 1 per channel.
            if (a <= 0) continue;          // facing away or out of reach
            r += a * l.R; g += a * l.G; b += a * l.B;
        }
        return (r, g, b);
    }

    /// <summary>
    /// The single brightest light at a point, by luma, with its direction and color. The
    /// brightest light rather than a sum keeps a marched figure's carving a shadow rather
    /// than a wash.
    /// </summary>
    public static FigureLight Probe(Vector3 point, IReadOnlyList<RenderLight> lights) {
        // With no lights, or all at zero luma, None is returned.
        var best = FigureLight.None;
        // Rec. 709 luma weights.
        const float red = 0.2126f, green = 0.7152f, blue = 0.0722f;
        var brightest = 0f;
        foreach (var l in lights) {
            var (dir, atten) = Incident(l, point);
            var c = new Vector3(l.R, l.G, l.B) * atten;
            var luma = Vector3.Dot(c, new Vector3(red, green, blue));
            // Strict comparison keeps the earlier light on a tie.
            if (luma <= brightest) continue;
            brightest = luma;
            best = new FigureLight(dir, c);
        }
        return best;
    }

    static float Banded(float strength, float floor, int bands) {
        if (bands < 2) return strength;
        // Capping the floor at 0.99 keeps 1 - lo above zero for the divide below.
        var lo = Math.Min(floor, 0.99f);
        var t = Math.Clamp((strength - lo) / (1f - lo), 0f, 1f);
        var steps = bands - 1;
        // Example: bands 3, floor 0.2, strength 0.5 → t 0.375, rounds to step 1 of 2, giving 0.2 +
        // 0.5·0.8 = 0.6.
        return lo + MathF.Round(t * steps) / steps * (1f - lo);
    }

    /// <summary>Every entity's light resolved to runner space; a hidden entity's light
    /// keeps its slot with zero intensity.</summary>
    public static List<RenderLight> WorldLights(World world) {
        var lights = new List<RenderLight>();
        foreach (var e in world.Entities) {
            var l = e.Light;
            if (l is null) continue;
            var pos = world.WorldPosition(e);
            var dir = Direction(e, world.Time);
            // Negative intensity and angle clamp to zero; the color channels go to linear one by
            // one.
            lights.Add(new RenderLight(l.Kind, ToNum(pos), dir,
                e.Hidden ? 0f : Math.Max(0, (float)l.Intensity),
                (float)l.Range, (float)Math.Max(0, l.Angle),
                RenderColor.Linear((float)l.Color.R),
                RenderColor.Linear((float)l.Color.G),
                RenderColor.Linear((float)l.Color.B)));
        }
        return lights;
    }

    /// <summary>Re-applies the world's lighting and re-collects its lights when the
    /// signature has changed; returns whether it did.</summary>
    public static bool Refresh(World world, ref long signature, ref IReadOnlyList<RenderLight> lights) {
        var current = Signature(world);
        // An unchanged signature skips both Apply and the list rebuild, so lights keeps the same
        // list instance.
        if (current == signature) return false;
        signature = current;
        Apply(world.Environment);
        lights = WorldLights(world);
        return true;
    }

    /// <summary>Covers the inputs Apply and WorldLights read: environment colors and sun
    /// direction, and for each light its entity id, visibility, pose and light component.</summary>
    public static long Signature(World world) {
        var h = Fnv.Offset;
        var env = world.Environment;
        // An unset color hashes -1, so unset differs from a set black.
        h = Color(h, env.AmbientSky); h = Color(h, env.AmbientGround);
        h = Color(h, env.SunColor);
        // Unlike the colors, an unset sun direction adds nothing to the hash.
        if (env.SunDirection is { } sd) h = Fnv.Vec(h, sd.X, sd.Y, sd.Z);
        foreach (var e in world.Entities) {
            var l = e.Light;
            if (l is null) continue;
            var pos = world.WorldPosition(e);
            // Rotation is the entity's own at world.Time, matching Direction, not its world
            // rotation.
            var rot = e.RotationAt(world.Time);
            h = Fnv.Text(h, e.Id); h = Fnv.Add(h, e.Hidden ? 1 : 0);
            h = Fnv.Vec(h, pos.X, pos.Y, pos.Z);
            h = Fnv.Vec(h, rot.X, rot.Y, rot.Z);
            h = Fnv.Add(h, (int)l.Kind);
            h = Fnv.Vec(h, l.Intensity, l.Range, l.Angle);
            h = Fnv.Vec(h, l.Color.R, l.Color.G, l.Color.B);
        }
        return h;
    }

    static long Color(long h, ColorDef? c) =>
        c is { } v ? Fnv.Vec(h, v.R, v.G, v.B) : Fnv.Add(h, -1);

    /// <summary>A figure's whole spatial state: where it stands, how it faces, how it is
    /// scaled, and what it is held in.</summary>
    public static long TransformSignature(World world, Entity e) {
        var pos = world.WorldPosition(e);
        var rot = world.WorldRotationAt(e, world.Time);
        var h = Fnv.Vec(Fnv.Offset, pos.X, pos.Y, pos.Z);
        h = Fnv.Vec(h, rot.X, rot.Y, rot.Z);
        // Null holder and empty holder hash the same.
        h = Fnv.Text(h, e.Holder ?? "");
        h = Fnv.Text(h, e.HeldSocket ?? "");
        return Fnv.Vec(h, e.Scale.X, e.Scale.Y, e.Scale.Z);
    }

    /// <summary>Lambert term times the light's falloff at one surface point.</summary>
    static float Amount(RenderLight l, Vector3 p, Vector3 n) {
        var (dir, atten) = Incident(l, p);
        var ndotl = MathF.Max(0f, Vector3.Dot(n, dir));
        return ndotl * atten;
    }

    /// <summary>Direction toward the light and its falloff at one point — the part the
    /// per-vertex surface shade and the per-sample march share, so a figure and its floor
    /// can't drift into two lighting models.</summary>
    static (Vector3 Direction, float Attenuation) Incident(RenderLight l, Vector3 p) {
        Vector3 lit;
        float falloff = 1f;
        if (l.Kind == LightKind.Directional) {
            lit = -l.Direction;
        } else /* Point | Spot */ {
            var to = l.Position - p;
            var d2 = to.LengthSquared();
            // A surface at the light's position gets an arbitrary up direction and full strength
            // with no range falloff, avoiding a divide by zero.
            if (d2 < 1e-8f) return (Vector3.UnitY, l.Intensity * AuthoredLightScale);
            var d = MathF.Sqrt(d2);
            lit = to / d;
            // Range 0 or below means no distance falloff; otherwise the falloff is quadratic, e.g.
            // at half range (1 - 0.5)² = 0.25.
            if (l.Range > 0) {
                var f = Math.Clamp(1f - d / l.Range, 0f, 1f);
                falloff = f * f;
            }
            if (l.Kind == LightKind.Spot) {
                // Angle is the full cone in degrees, so half of it gives the edge; the floor of
                // 0.1 keeps the cone nonzero.
                var edge = MathF.Cos(0.017453292f * Math.Max(0.1f, l.Angle) * 0.5f);
                // Goes linearly from 0 at the cone edge to 1 on the axis; the 0.001 floor stops a
                // division by zero for very narrow cones.
                var cone = (Vector3.Dot(-lit, l.Direction) - edge) / Math.Max(0.001f, 1f - edge);
                falloff *= Math.Clamp(cone, 0f, 1f);
            }
        }
        return (lit, l.Intensity * AuthoredLightScale * falloff);
    }

    static Vector3 Direction(Entity e, double seconds) {
        var r = e.RotationAt(seconds);
        var m = Matrix4x4.CreateRotationX(Rad(r.X)) * Matrix4x4.CreateRotationY(Rad(r.Y)) *
                Matrix4x4.CreateRotationZ(Rad(r.Z));
        // Local forward is -Z, rotated X then Y then Z in System.Numerics row-vector order.
        var v = Vector3.TransformNormal(new Vector3(0, 0, -1), m);
        return v.LengthSquared() > 1e-8f ? Vector3.Normalize(v) : new Vector3(0, 0, -1);
    }

    static Vector3 ToNum(Vec3 v) => new((float)v.X, (float)v.Y, (float)v.Z);

    static float Rad(double deg) => (float)(deg * Math.PI / 180);
}

/// <summary>A light resolved to runner space. A directional light shines along Direction,
/// so the direction toward it is -Direction; a spot points along Direction.</summary>
public readonly struct RenderLight {
    public readonly LightKind Kind;
    public readonly Vector3 Position, Direction;
    public readonly float Intensity, Range, Angle;
    public readonly float R, G, B;
    public RenderLight(LightKind kind, Vector3 position, Vector3 direction, float intensity,
        float range, float angle, float r, float g, float b) { Kind = kind; Position = position; Direction = direction;
        Intensity = intensity; Range = range; Angle = angle; R = r; G = g; B = b; }
}
