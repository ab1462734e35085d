using SceneMaker;

namespace World;

/// <summary>
/// Walking on the <see cref="Grid"/>: the player turns by a fixed angle and steps one cell at a
/// time along where they face; people with somewhere to go (<see cref="Entity.Seek"/>) walk there
/// cell by cell. A step or a turn plays out over time and is logged when it ends, observed as an
/// action is: a Move carrying the new position or a Turn carrying the new yaw, so a replay puts
/// the body where it got to. Solid things and other people bar the way.
/// </summary>
public sealed class GridMovement
{
    /// <summary>Walking pace, metres a second.</summary>
    private const double WalkSpeed = 1.6;
    /// <summary>Turning pace, degrees a second.</summary>
    private const double TurnSpeed = 360;
    /// <summary>A heading within this sine of an axis steps along it; past it the step is
    /// diagonal (sin 22.5°).</summary>
    private const double Diagonal = 0.3827;

    private readonly World _world;
    private readonly double _cell, _turn;
    private readonly IReadOnlyDictionary<string, ActionSpec> _actions;
    private readonly Dictionary<string, Motion> _motions = new(StringComparer.Ordinal);
    private Grid? _grid;
    private int _gridSeq;
    /// <summary>Where each roamer is headed, and how many places have been picked.</summary>
    private readonly Dictionary<string, (int X, int Z)> _roams = new(StringComparer.Ordinal);
    private int _roamed;

    private GridMovement(World world, double cell, double turn, IReadOnlyDictionary<string, ActionSpec> actions)
    {
        _world = world;
        _cell = cell;
        _turn = turn;
        _actions = actions;
    }

    /// <summary>Movement for a world, on cells of <paramref name="cell"/> metres, turning
    /// <paramref name="turn"/> degrees at a time. A Move or Turn is seen as an action is: a
    /// cartridge's built-in action of that verb decides who notices it.</summary>
    public static GridMovement Attach(World world, double cell, double turn, IReadOnlyDictionary<string, ActionSpec> actions) =>
        new(world, cell, turn, actions);

    /// <summary>There is a stage to walk on.</summary>
    public bool Any => Floor(_world).Any;

    /// <summary>Carries on the player's step or turn, or starts the one the intent asks for: a turn
    /// first, else a step where the way is open.</summary>
    public void StepPlayer(World world, Entity player, GridIntent intent, float dt, EventLog log)
    {
        if (!_motions.ContainsKey(player.Id))
        {
            if (intent.Turn != 0) BeginTurn(player, player.Rotation.Y + _turn * Math.Sign(intent.Turn));
            else if (intent.Step != 0)
            {
                var (dx, dz) = Heading(player.Rotation.Y);
                BeginStep(world, player, dx * Math.Sign(intent.Step), dz * Math.Sign(intent.Step));
            }
        }
        Play(world, player, dt, log);
    }

    /// <summary>Walks everyone else who seeks something a step toward it: next to the entity they
    /// seek, or to a free cell picked at random when they roam. The one the player is engaged with
    /// finishes the step it is on and takes no other.</summary>
    public void StepNpcs(World world, float dt, EventLog log, string engagement)
    {
        foreach (var e in world.Entities.ToList())
        {
            if (e == world.Player || e.Hidden || !e.Person) continue;
            if (!_motions.ContainsKey(e.Id) && e.Id != engagement && e.Seek is { } seek && Goal(world, e, seek) is { } goal)
                if (Toward(world, e, goal) is { } step) BeginStep(world, e, step.X, step.Z);
            Play(world, e, dt, log);
        }
    }

    /// <summary>Turns the player to face the NPC.</summary>
    public void FacePlayer(World world, Entity player, Entity npc)
    {
        var to = world.WorldPosition(npc) - world.WorldPosition(player);
        if (to.X * to.X + to.Z * to.Z < 1e-9) return;
        if (_motions.TryGetValue(player.Id, out var walking) && walking.Step) return;
        var yaw = Math.Atan2(to.X, to.Z) * 180 / Math.PI;
        // The shorter way round.
        var delta = ((yaw - player.Rotation.Y) % 360 + 540) % 360 - 180;
        BeginTurn(player, player.Rotation.Y + delta);
    }

    private Grid Floor(World world)
    {
        if (_grid == null || _gridSeq != world.SpawnSeq)
        {
            _grid = Grid.Build(world, _cell, world.Player?.Position.Y ?? 0);
            _gridSeq = world.SpawnSeq;
        }
        return _grid;
    }

    /// <summary>The cell step a yaw points along, one of eight.</summary>
    private static (int X, int Z) Heading(double yaw)
    {
        var r = yaw * Math.PI / 180;
        double x = Math.Sin(r), z = Math.Cos(r);
        return (Math.Abs(x) > Diagonal ? Math.Sign(x) : 0, Math.Abs(z) > Diagonal ? Math.Sign(z) : 0);
    }

    private void BeginTurn(Entity e, double yaw) =>
        _motions[e.Id] = new Motion(false, e.Position, e.Position, e.Rotation.Y, yaw, Math.Abs(yaw - e.Rotation.Y) / TurnSpeed);

    private void BeginStep(World world, Entity e, int dx, int dz)
    {
        var grid = Floor(world);
        var (x, z) = grid.CellOf(world.WorldPosition(e));
        if (!grid.CanStep(x, z, dx, dz) || Occupied(world, grid, e, (x + dx, z + dz))) return;
        var to = grid.Center(x + dx, z + dz, e.Position.Y);
        var from = e.Position;
        var length = Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Z - from.Z) * (to.Z - from.Z));
        _motions[e.Id] = new Motion(true, from, to, e.Rotation.Y, e.Rotation.Y, length / WalkSpeed);
    }

    /// <summary>Moves a motion on by <paramref name="dt"/>; one that ends puts the body where it
    /// was going and is logged.</summary>
    private void Play(World world, Entity e, float dt, EventLog log)
    {
        if (!_motions.TryGetValue(e.Id, out var m)) return;
        m.Elapsed += dt;
        var p = m.Seconds <= 0 ? 1 : Math.Min(1, m.Elapsed / m.Seconds);
        e.Position = Vec3.Lerp(m.From, m.To, p);
        e.Rotation = new Vec3(e.Rotation.X, m.FromYaw + (m.ToYaw - m.FromYaw) * p, e.Rotation.Z);
        if (p < 1) return;
        _motions.Remove(e.Id);
        var verb = m.Step ? "Move" : "Turn";
        var value = m.Step ? SceneValue.List([SceneValue.Number(m.To.X), SceneValue.Number(m.To.Y), SceneValue.Number(m.To.Z)]) : SceneValue.Number(m.ToYaw);
        log.Add(e.Id, verb, EventRoles.None, DataValues.Encode(value), ActionEvents.Observers(world, e, _actions.GetValueOrDefault(verb), EventRoles.None));
    }

    /// <summary>Another person stands in the cell or is stepping into it.</summary>
    private bool Occupied(World world, Grid grid, Entity mover, (int X, int Z) cell) =>
        world.Entities.Any(o => o != mover && o.Person && !o.Hidden &&
            (grid.CellOf(world.WorldPosition(o)) == cell || _motions.TryGetValue(o.Id, out var m) && m.Step && grid.CellOf(m.To) == cell));

    /// <summary>The cell a seeker heads for: the entity it seeks, until beside it; or, while it
    /// roams, a free cell within a few metres picked from the world's seed, and another once
    /// there.</summary>
    private (int X, int Z)? Goal(World world, Entity e, Seek seek)
    {
        var grid = Floor(world);
        var at = grid.CellOf(world.WorldPosition(e));
        if (seek.Kind != "roam")
        {
            if (world.Get(seek.Target) is not { } target) return null;
            var there = grid.CellOf(world.WorldPosition(target));
            return Math.Max(Math.Abs(there.X - at.X), Math.Abs(there.Z - at.Z)) <= 1 ? null : there;
        }
        if (_roams.TryGetValue(e.Id, out var roam) && roam != at) return roam;
        var random = new Random(unchecked((int)(world.Seed ^ (long)Ids.Hash(e.Id)) + _roamed++));
        var p = world.WorldPosition(e) + new Vec3((random.NextDouble() - 0.5) * 8, 0, (random.NextDouble() - 0.5) * 8);
        _roams[e.Id] = grid.Nearest(p);
        return _roams[e.Id] == at ? null : _roams[e.Id];
    }

    /// <summary>The first step of a shortest open walk toward the goal, or null when none leads
    /// nearer. The goal cell itself may be taken (the sought one stands there).</summary>
    private (int X, int Z)? Toward(World world, Entity e, (int X, int Z) goal)
    {
        var grid = Floor(world);
        var start = grid.CellOf(world.WorldPosition(e));
        var first = new Dictionary<(int, int), (int X, int Z)> { [start] = (0, 0) };
        var frontier = new Queue<(int X, int Z)>([start]);
        (int X, int Z)? best = null;
        var nearest = Distance(start, goal);
        while (frontier.Count > 0)
        {
            var c = frontier.Dequeue();
            for (var dx = -1; dx <= 1; dx++)
                for (var dz = -1; dz <= 1; dz++)
                {
                    var n = (X: c.X + dx, Z: c.Z + dz);
                    if ((dx, dz) == (0, 0) || first.ContainsKey(n) || !grid.CanStep(c.X, c.Z, dx, dz) || Occupied(world, grid, e, n)) continue;
                    first[n] = c == start ? (dx, dz) : first[c];
                    if (Distance(n, goal) < nearest) (best, nearest) = (first[n], Distance(n, goal));
                    frontier.Enqueue(n);
                }
        }
        return best;
    }

    private static int Distance((int X, int Z) a, (int X, int Z) b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Z - b.Z));

    private sealed class Motion(bool step, Vec3 from, Vec3 to, double fromYaw, double toYaw, double seconds)
    {
        public bool Step { get; } = step;
        public Vec3 From { get; } = from;
        public Vec3 To { get; } = to;
        public double FromYaw { get; } = fromYaw;
        public double ToYaw { get; } = toYaw;
        public double Seconds { get; } = seconds;
        public double Elapsed { get; set; }
    }
}
