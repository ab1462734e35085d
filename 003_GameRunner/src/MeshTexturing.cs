using SceneMaker;
using SceneMaker.Geometry;

namespace GameRunner;

/// <summary>One UV coordinate.</summary>
public readonly struct TexCoord
{
    public TexCoord(double u, double v)
    {
        U = u;
        V = v;
    }

    public double U { get; }
    public double V { get; }
}

// How a mesh is laid onto its texture.
//
// `Unwrap` gives the whole surface one flat mapping rather than one per face, so a box's sides are pieces of one
// texture instead of unrelated mappings that show seams at every corner. `Triangle` projects a single triangle on its
// own, for meshes without UVs of their own.
public static class MeshTexturing
{
    /// <summary>The texture scale named in `material.Parameters` under any of the names content uses, never below
    /// 1e-6, defaulting to 1.</summary>
    public static double Scale(MaterialDef material)
    {
        foreach (var name in new[] { "textureScale", "texture_scale", "repeat", "tile" })
            if (material.Parameters.TryGetValue(name, out var v)) return Math.Max(1e-6, v.NumberOr(1));
        return 1;
    }

    /// <summary>
    /// One UV per corner, laid flat.
    ///
    /// The whole mesh is projected along its DOMINANT axis -- drop the coordinate its surfaces face away from and
    /// normalise the rest into [0,1] over the mesh's own extent. One projection for every triangle rather than one per
    /// face, because the moment faces project independently a box's four sides each get a different mapping and the
    /// "texture" stops meaning anything across a corner.
    /// </summary>
    public static TexCoord[] Unwrap(MeshData mesh)
    {
        // Sum of |normal| picks the projection axis: each face votes with its area, so a mesh whose faces lean a little
        // either way still projects along the way MOST of it faces rather than whichever was listed first.
        var sum = new Vec3(0, 0, 0);
        foreach (var t in mesh.Triangles)
        {
            // The length of the cross product is twice the triangle's area, which is what gives a
            // bigger face a bigger vote.
            var n = Cross(mesh.Vertices[t.B] - mesh.Vertices[t.A], mesh.Vertices[t.C] - mesh.Vertices[t.A]);
            sum = new Vec3(sum.X + Math.Abs(n.X), sum.Y + Math.Abs(n.Y), sum.Z + Math.Abs(n.Z));
        }
        // Ties go to X first and then Y, so a cube, whose three totals are equal, projects across
        // X.
        var axis = DominantAxis(sum);

        // The extent comes from the mesh's own vertices, so a shared corner gets the same UV in every face it
        // belongs to.
        var minU = double.MaxValue; var minV = double.MaxValue;
        // An empty mesh leaves these at their extremes; no triangle reads them, because the UV
        // array is then empty too.
        double maxU = double.MinValue, maxV = double.MinValue;
        foreach (var p in mesh.Vertices)
        {
            var q = Map(p, axis, 1);
            minU = Math.Min(minU, q.U); minV = Math.Min(minV, q.V);
            maxU = Math.Max(maxU, q.U); maxV = Math.Max(maxV, q.V);
        }
        // A mesh that is flat in one projected direction would divide by zero; the 1e-9 floor
        // keeps that direction finite instead.
        var du = Math.Max(1e-9, maxU - minU);
        var dv = Math.Max(1e-9, maxV - minV);

        TexCoord Norm(Vec3 p)
        {
            var q = Map(p, axis, 1);
            return new TexCoord((q.U - minU) / du, (q.V - minV) / dv);
        }
        var uv = new TexCoord[mesh.Triangles.Count * 3];
        for (var i = 0; i < mesh.Triangles.Count; i++)
        {
            var t = mesh.Triangles[i];
            uv[i * 3 + 0] = Norm(mesh.Vertices[t.A]);
            uv[i * 3 + 1] = Norm(mesh.Vertices[t.B]);
            uv[i * 3 + 2] = Norm(mesh.Vertices[t.C]);
        }
        return uv;
    }

    /// <summary>
    /// Corner UVs for ONE standalone triangle, projected along its own dominant axis and multiplied by
    /// <paramref name="scale"/>. Texture v runs the opposite way to the plane's own vertical.
    /// </summary>
    public static TexCoord[] Triangle(Vec3 a, Vec3 b, Vec3 c, double scale = 1)
    {
        // A degenerate triangle has a zero normal, and the tie rule then projects it across X.
        var axis = DominantAxis(Cross(b - a, c - a));
        return new[] { Map(a, axis, scale), Map(b, axis, scale), Map(c, axis, scale) };
    }

    private static TexCoord Map(Vec3 p, int axis, double scale)
    {
        // A zero scale would collapse every UV to the origin, so it is treated as 1. A negative
        // scale is kept and mirrors the texture.
        var s = Math.Abs(scale) < 1e-9 ? 1 : scale;
        return axis switch
        {
            0 => new TexCoord(p.Z * s, -p.Y * s), // facing across X: the plane is vertical, Y runs up the image
            1 => new TexCoord(p.X * s, p.Z * s),  // flat: the plane is horizontal, and +Z runs DOWN the image
            _ => new TexCoord(p.X * s, -p.Y * s), // facing across Z
        };
    }

    private static int DominantAxis(Vec3 n)
    {
        var ax = Math.Abs(n.X); var ay = Math.Abs(n.Y); var az = Math.Abs(n.Z);
        if (ax >= ay && ax >= az) return 0;
        return ay >= az ? 1 : 2;
    }

    private static Vec3 Cross(Vec3 a, Vec3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
