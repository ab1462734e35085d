using SceneMaker;

namespace World;

/// <summary>
/// The floor people walk on, in square cells of <see cref="Cell"/> metres centred on multiples of
/// it. The grid spans the collidable stage; a cell is taken when a solid thing stands in it
/// between a step above the floor and head height, grown by a body's half width. People are not
/// part of it: they move.
/// </summary>
public sealed class Grid
{
    /// <summary>A thing whose top is no higher than this above the floor is stood on.</summary>
    private const double StepHeight = 0.25;
    /// <summary>A thing whose bottom is this high above the floor is walked under.</summary>
    private const double Headroom = 1.8;
    /// <summary>Half a body's width: how near a cell's centre may come to a solid thing.</summary>
    private const double Clearance = 0.25;

    private readonly int _x0, _z0, _w, _h;
    private readonly bool[] _taken;

    private Grid(double cell, int x0, int z0, int w, int h)
    {
        Cell = cell;
        (_x0, _z0, _w, _h) = (x0, z0, w, h);
        _taken = new bool[w * h];
    }

    public double Cell { get; }

    /// <summary>There is a stage to walk on.</summary>
    public bool Any => _w > 0 && _h > 0;

    /// <summary>The grid of the world's collidable, visible things, for feet at height
    /// <paramref name="y"/>.</summary>
    public static Grid Build(World world, double cell, double y)
    {
        var boxes = world.Entities.Where(e => e.Collidable && !e.Hidden && !e.Person).Select(e => (e, Box(world, e))).ToList();
        if (boxes.Count == 0) return new Grid(cell, 0, 0, 0, 0);
        var x0 = (int)Math.Ceiling(boxes.Min(b => b.Item2.Min.X) / cell);
        var z0 = (int)Math.Ceiling(boxes.Min(b => b.Item2.Min.Z) / cell);
        var x1 = (int)Math.Floor(boxes.Max(b => b.Item2.Max.X) / cell);
        var z1 = (int)Math.Floor(boxes.Max(b => b.Item2.Max.Z) / cell);
        var grid = new Grid(cell, x0, z0, Math.Max(0, x1 - x0 + 1), Math.Max(0, z1 - z0 + 1));
        foreach (var (e, box) in boxes)
        {
            var (min, max) = (box.Min, box.Max);
            if (!e.Solid || max.Y <= y + StepHeight || min.Y >= y + Headroom) continue;
            for (var x = 0; x < grid._w; x++)
                for (var z = 0; z < grid._h; z++)
                {
                    double cx = (x + x0) * cell, cz = (z + z0) * cell;
                    if (cx > min.X - Clearance && cx < max.X + Clearance && cz > min.Z - Clearance && cz < max.Z + Clearance)
                        grid._taken[z * grid._w + x] = true;
                }
        }
        return grid;
    }

    public (int X, int Z) CellOf(Vec3 p) => ((int)Math.Floor(p.X / Cell + 0.5), (int)Math.Floor(p.Z / Cell + 0.5));

    /// <summary>The middle of a cell, at height <paramref name="y"/>.</summary>
    internal Vec3 Center(int x, int z, double y) => new(x * Cell, y, z * Cell);

    /// <summary>The cell is on the stage and nothing solid stands in it.</summary>
    public bool Free(int x, int z)
    {
        int i = x - _x0, j = z - _z0;
        return i >= 0 && j >= 0 && i < _w && j < _h && !_taken[j * _w + i];
    }

    /// <summary>One step from a cell to a neighbour is open: the neighbour is free, and a diagonal
    /// step cuts no corner.</summary>
    public bool CanStep(int x, int z, int dx, int dz) =>
        Free(x + dx, z + dz) && (dx == 0 || dz == 0 || Free(x + dx, z) && Free(x, z + dz));

    /// <summary>The free cell nearest a point; the point's own cell when none is free.</summary>
    public (int X, int Z) Nearest(Vec3 p)
    {
        var best = CellOf(p);
        var distance = double.MaxValue;
        for (var i = 0; i < _w; i++)
            for (var j = 0; j < _h; j++)
            {
                if (_taken[j * _w + i]) continue;
                double dx = (i + _x0) * Cell - p.X, dz = (j + _z0) * Cell - p.Z, d = dx * dx + dz * dz;
                if (d < distance) (best, distance) = ((i + _x0, j + _z0), d);
            }
        return best;
    }

    /// <summary>An entity's collider as a world-space box about all eight corners.</summary>
    internal static Bounds3 Box(World world, Entity e)
    {
        var h = e.HalfExtents;
        var corners = new List<Vec3>(8);
        for (var k = 0; k < 8; k++)
            corners.Add(world.WorldPoint(e, e.ColliderOffset + new Vec3((k & 1) == 0 ? -h.X : h.X, (k & 2) == 0 ? -h.Y : h.Y, (k & 4) == 0 ? -h.Z : h.Z)));
        return Bounds3.FromPoints(corners);
    }
}
