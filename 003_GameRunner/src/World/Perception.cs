using System.Globalization;
using SceneMaker;

namespace World;

/// <summary>
/// Who perceives what: what an observer sees around it, who hears a line, whom the eyes may rest
/// on. Hidden or imperceivable entities are never perceived; distances are in world space.
/// </summary>
public static class Perception
{
    /// <summary>Whether <paramref name="observer"/> perceives <paramref name="other"/> within the
    /// radius.</summary>
    public static bool Aware(World world, Entity observer, Entity other, double radius) =>
        other != observer && !other.Hidden && other.Perceivable
        && Distance(world, observer, other) <= radius;

    /// <summary>Who hears a line: the speaker, the one it is said to, and every person within the
    /// radius of the speaker.</summary>
    public static IReadOnlyCollection<string> Earshot(World world, string speaker, string? listener, double radius)
    {
        var heard = new List<string> { speaker };
        if (!string.IsNullOrEmpty(listener)) heard.Add(listener);
        if (world.Get(speaker) is { } source)
            foreach (var e in world.Entities)
                if ((e.Person || e.Mind != null) && Aware(world, source, e, radius)) heard.Add(e.Id);
        return heard.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>What the observer perceives within the radius, nearest first: every person and
    /// every named or described thing, with its description rendered for the observer and its
    /// place from the observer.</summary>
    public static IReadOnlyList<Percept> Observe(World world, Entity observer, double radius) =>
        world.Entities
            .Where(e => (e.Person || e.Name.Length > 0 || e.Desc.Length > 0) && Aware(world, observer, e, radius))
            .OrderBy(e => Distance(world, observer, e)).ThenBy(e => e.Id, StringComparer.Ordinal)
            .Select(e => new Percept(e, Desc(world, observer, e), Location(world, observer, e)))
            .ToList();

    /// <summary>The voice the view is heard through: the player's own, whose lines come from behind
    /// the camera. Empty with no player.</summary>
    public static string Voice(World world) => world.Player?.Id ?? "";

    /// <summary>Whether a speaker's lines reach the view as a voice with no mouth in it: the
    /// view's own voice, or a speaker who is not there to be seen.</summary>
    public static bool IsVoiceRelay(World world, string id) =>
        id == Voice(world) || world.Get(id) is not { Hidden: false };

    /// <summary>Whom the entity's eyes may rest on: perceivable entities the filter accepts,
    /// within <paramref name="range"/> and <paramref name="degrees"/> of where it faces, the most
    /// nearly ahead first.</summary>
    public static IReadOnlyList<Entity> GazeTargets(World world, Entity looker, Func<Entity, bool> filter, double degrees, double range)
    {
        var origin = world.WorldPosition(looker);
        var forward = Flat(world.WorldPoint(looker, new Vec3(0, 0, 1)) - origin);
        return world.Entities
            .Where(e => Aware(world, looker, e, range) && filter(e))
            .Select(e => (Entity: e, Angle: Angle(forward, Flat(world.WorldPosition(e) - origin))))
            .Where(x => x.Angle <= degrees)
            .OrderBy(x => x.Angle).ThenBy(x => Distance(world, looker, x.Entity))
            .Select(x => x.Entity).ToList();
    }

    private static double Distance(World world, Entity a, Entity b) => (world.WorldPosition(a) - world.WorldPosition(b)).Length;

    /// <summary>The entity's description for the looker; a template renders with the looker, the
    /// entity itself, its name and its state.</summary>
    private static string Desc(World world, Entity looker, Entity e)
    {
        if (!e.Desc.Contains("{{", StringComparison.Ordinal)) return e.Desc;
        var scope = new Dictionary<string, Cel.CelValue>(StringComparer.Ordinal)
        {
            ["looker"] = Scripting.Ref(looker),
            ["self"] = Scripting.Ref(e),
            ["name"] = Scripting.Id(e.Name),
            ["state"] = Scripting.ToCel(SceneValue.Map(e.State)),
            ["data"] = Cel.CelValue.FromMap(Array.Empty<KeyValuePair<string, Cel.CelValue>>()),
        };
        return Scripting.Render(world, e.Desc, scope, new Site(e.Id, "desc", ""));
    }

    /// <summary>Where the entity is from the observer: in whose hands, or how far and which way
    /// ("2.5 m ahead", "1 m to the left").</summary>
    private static string Location(World world, Entity observer, Entity e)
    {
        if (e.Holder == observer.Id) return "in your hands";
        if (e.Holder != null && world.Get(e.Holder) is { } holder) return "held by " + (holder.Name.Length > 0 ? holder.Name : holder.Id);
        var origin = world.WorldPosition(observer);
        var to = Flat(world.WorldPosition(e) - origin);
        var forward = Flat(world.WorldPoint(observer, new Vec3(0, 0, 1)) - origin);
        var side = forward.Z * to.X - forward.X * to.Z; // facing +Z, +X is to the left
        var angle = Angle(forward, to);
        var way = angle <= 45 ? "ahead" : angle >= 135 ? "behind" : side > 0 ? "to the left" : "to the right";
        return Distance(world, observer, e).ToString("0.#", CultureInfo.InvariantCulture) + " m " + way;
    }

    private static Vec3 Flat(Vec3 v) => new(v.X, 0, v.Z);

    /// <summary>The angle between two flat directions in degrees; 0 when either has no length.</summary>
    private static double Angle(Vec3 a, Vec3 b)
    {
        var lengths = a.Length * b.Length;
        if (lengths < 1e-9) return 0;
        var cos = Math.Clamp((a.X * b.X + a.Z * b.Z) / lengths, -1, 1);
        return Math.Acos(cos) * 180 / Math.PI;
    }
}
