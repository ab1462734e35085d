using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SceneMaker;
using SceneMaker.Geometry;

namespace GameRunner;

// Where a mesh becomes interleaved vertex data.
//
// Every producer of geometry bakes through this file, and nothing below it knows where a triangle came from. Lighting
// is baked per vertex, flat by default or smoothed when bands are asked for, and colour is carried per vertex.
public static class MeshBaker
{
    // SOLID: x y z  r g b  lr lg lb. The surface colour and the light it receives are kept apart.
    // TEXTURED: x y z  r g b  lr lg lb  u v.
    public const int SolidStride = 9;
    public const int TexturedStride = 11;

    // TOON: the same vertex layouts as the lit ones.
    public const int ToonSolidStride = SolidStride;
    public const int ToonTexturedStride = TexturedStride;

    // Smoothing has to stop short of a real corner, or an extruded wall stops reading as a wall. 60 degrees between
    // adjacent faces is the tolerance above which a crease is preserved: a box's sides are 90 apart and stay crisp,
    // while the flats of a faceted dome are a few degrees apart and lose their seams.
    private const float CreaseCos = 0.5f;

    /// <summary>Flat shading. <paramref name="bands"/> >= 2 smooths instead -- see <see cref="Smooth"/>.</summary>
    public static float[] Solid(
        MeshData mesh, ColorDef color, Func<Vec3, Vec3> vertex, Func<Vec3, Vec3> shade,
        IReadOnlyList<RenderLight> lights, int bands = 0)
    {
        if (bands >= 2) return Smooth(mesh, color, vertex, shade, lights, null);

        // One triangle is three unshared vertices of SolidStride floats each, so a mesh of 10
        // triangles yields 10 * 3 * 9 = 270 floats.
        var verts = new float[mesh.Triangles.Count * 3 * SolidStride];
        var j = 0;
        foreach (var t in mesh.Triangles)
        {
            // `vertex` places the geometry; `shade` gives the space the face normal and the lit position are taken in.
            var a = vertex(mesh.Vertices[t.A]);
            var b = vertex(mesh.Vertices[t.B]);
            var c = vertex(mesh.Vertices[t.C]);
            var n = shade(mesh.Vertices[t.A]);
            var nb = shade(mesh.Vertices[t.B]);
            var nc = shade(mesh.Vertices[t.C]);
            // Unnormalised on purpose: its length is the parallelogram area, and the winding A, B,
            // C decides which way it faces.
            var normal = Vector3.Cross(Num(nb - n), Num(nc - n));
            // The light is taken once at the centroid, so all three corners of a flat face get the
            // same rgb.
            var rgb = Lighting.Illuminate((Num(n) + Num(nb) + Num(nc)) / 3f, normal, lights);
            Write(verts, ref j, a, color, rgb);
            Write(verts, ref j, b, color, rgb);
            Write(verts, ref j, c, color, rgb);
        }
        return verts;
    }

    /// <summary>
    /// Same bake with UVs, for a mesh whose material is a texture. A mesh that carries its own
    /// <see cref="MeshData.Uv"/> uses them as they are; otherwise each triangle is projected with
    /// <see cref="MeshTexturing.Triangle"/>.
    /// </summary>
    public static float[] Textured(
        MeshData mesh, ColorDef color, Func<Vec3, Vec3> vertex, Func<Vec3, Vec3> shade, double scale,
        IReadOnlyList<RenderLight> lights, int bands = 0)
    {
        // Smoothing changes only the normals; the UVs are the same ones the flat bake writes.
        if (bands >= 2) return Smooth(mesh, color, vertex, shade, lights, MeshTexturing.Triangle, scale);

        // 11 floats per vertex, so 10 triangles take 10 * 3 * 11 = 330.
        var verts = new float[mesh.Triangles.Count * 3 * TexturedStride];
        var j = 0;
        foreach (var t in mesh.Triangles)
        {
            var n = shade(mesh.Vertices[t.A]);
            var nb = shade(mesh.Vertices[t.B]);
            var nc = shade(mesh.Vertices[t.C]);
            var normal = Vector3.Cross(Num(nb - n), Num(nc - n));
            var rgb = Lighting.Illuminate((Num(n) + Num(nb) + Num(nc)) / 3f, normal, lights);
            // Computed once per triangle, so uv[0..2] line up with corners A, B, C in the order
            // they are written.
            var uv = Unwrap(mesh, t, scale);
            Write(verts, ref j, vertex(mesh.Vertices[t.A]), color, rgb, uv[0]);
            Write(verts, ref j, vertex(mesh.Vertices[t.B]), color, rgb, uv[1]);
            Write(verts, ref j, vertex(mesh.Vertices[t.C]), color, rgb, uv[2]);
        }
        return verts;
    }

    // A mesh's own UVs when it carries them, otherwise the triangle projected on its own at `scale`.
    private static TexCoord[] Unwrap(MeshData mesh, Tri t, double scale)
    {
        var uv = mesh.Uv;
        // Without mesh UVs each triangle is projected alone, so neighbouring faces need not meet
        // at matching UVs.
        if (uv is null) return MeshTexturing.Triangle(mesh.Vertices[t.A], mesh.Vertices[t.B], mesh.Vertices[t.C], scale);
        return new[]
        {
            new TexCoord(uv[t.A].X, uv[t.A].Y),
            new TexCoord(uv[t.B].X, uv[t.B].Y),
            new TexCoord(uv[t.C].X, uv[t.C].Y),
        };
    }

    private static readonly ColorDef White = new(1, 1, 1, 1);

    private static Vector3 Num(Vec3 v) => new((float)v.X, (float)v.Y, (float)v.Z);

    /// <summary>
    /// An unlit white bake whose UVs come from one projection of the whole mesh (<see cref="MeshTexturing.Unwrap"/>),
    /// so the texture spans the surface once.
    /// </summary>
    public static float[] Canvas(MeshData mesh, Func<Vec3, Vec3> vertex)
    {
        // Unwrap returns three UVs per triangle in triangle order, which is why slot i * 3 + k
        // belongs to corner k of triangle i.
        var uv = MeshTexturing.Unwrap(mesh);
        var verts = new float[mesh.Triangles.Count * 3 * TexturedStride];
        var j = 0;
        for (var i = 0; i < mesh.Triangles.Count; i++)
        {
            var t = mesh.Triangles[i];
            // The light is fixed at (1, 1, 1), so the texture shows at its own colour whatever the
            // lights are.
            Write(verts, ref j, vertex(mesh.Vertices[t.A]), White, (1, 1, 1), uv[i * 3 + 0]);
            Write(verts, ref j, vertex(mesh.Vertices[t.B]), White, (1, 1, 1), uv[i * 3 + 1]);
            Write(verts, ref j, vertex(mesh.Vertices[t.C]), White, (1, 1, 1), uv[i * 3 + 2]);
        }
        return verts;
    }

    /// <summary>Smooth shading: one normal per corner, then a per-vertex light.</summary>
    private static float[] Smooth(
        MeshData mesh, ColorDef color, Func<Vec3, Vec3> vertex, Func<Vec3, Vec3> shade,
        IReadOnlyList<RenderLight> lights, Func<Vec3, Vec3, Vec3, double, TexCoord[]>? texture, double scale = 1)
    {
        // Every vertex is taken into the shading space once, and everything downstream works on those points.
        var normals = mesh.Vertices.Select(v => Num(shade(v))).ToArray();
        // Corner normals are indexed n * 3 + i, in the same triangle and corner order as the loop
        // below.
        var smooth = CornerNormals(mesh, normals);
        // The stride follows whether a texture function was passed, so the UV pair written below
        // always has room.
        var verts = new float[mesh.Triangles.Count * 3 * (texture is null ? SolidStride : TexturedStride)];
        var col = ((float)color.R, (float)color.G, (float)color.B);
        var j = 0;
        for (var n = 0; n < mesh.Triangles.Count; n++)
        {
            var t = mesh.Triangles[n];
            var corners = new[] { t.A, t.B, t.C };
            // The texture argument is only tested for null; the UVs themselves always come from
            // Unwrap, the same as the flat bake.
            var uv = texture is null ? null : Unwrap(mesh, t, scale);
            for (var i = 0; i < 3; i++)
            {
                var v = corners[i];
                var rgb = Lighting.Illuminate(normals[v], smooth[n * 3 + i], lights);
                Write(verts, ref j, vertex(mesh.Vertices[v]), col, rgb);
                // The UV goes straight after the nine floats Write puts down, giving the
                // TexturedStride layout.
                if (uv is not null) { verts[j++] = (float)uv[i].U; verts[j++] = (float)uv[i].V; }
            }
        }
        return verts;
    }

    /// <summary>
    /// One normal per corner. A corner's normal is the average of the unit normals of the faces meeting there, except
    /// that faces turned more than <see cref="CreaseCos"/> apart keep their own: a seam that stayed is what makes a cube
    /// read as a cube, and a seam that went is what makes a cylinder read as a cylinder. Both at once is why this is not
    /// a single smoothed normal per vertex.
    /// </summary>
    private static Vector3[] CornerNormals(MeshData mesh, IReadOnlyList<Vector3> points)
    {
        var face = new Vector3[mesh.Triangles.Count];
        // Lists of face indices per vertex. A triangle that repeats a vertex puts the same face in
        // that list twice, which doubles its weight.
        var touching = Enumerable.Range(0, mesh.Vertices.Count).Select(_ => new List<int>()).ToArray();
        for (var i = 0; i < mesh.Triangles.Count; i++)
        {
            var t = mesh.Triangles[i];
            // A degenerate face has no direction of its own and falls back to straight up.
            var c = Vector3.Cross(points[t.B] - points[t.A], points[t.C] - points[t.A]);
            face[i] = c.LengthSquared() > 1e-10f ? Vector3.Normalize(c) : Vector3.UnitY;
            touching[t.A].Add(i); touching[t.B].Add(i); touching[t.C].Add(i);
        }

        var smooth = new Vector3[mesh.Triangles.Count * 3];
        for (var n = 0; n < mesh.Triangles.Count; n++)
        {
            var t = mesh.Triangles[n];
            var corners = new[] { t.A, t.B, t.C };
            for (var i = 0; i < 3; i++)
            {
                var sum = Vector3.Zero;
                foreach (var m in touching[corners[i]])
                    if (Vector3.Dot(face[n], face[m]) >= CreaseCos) sum += face[m];
                // A corner can land exactly on a pair of opposite faces and cancel to nothing; the face's own normal is the
                // honest answer there, and NaN here would paint the whole triangle the ambient colour.
                smooth[n * 3 + i] = sum.LengthSquared() > 1e-10f ? Vector3.Normalize(sum) : face[n];
            }
        }
        return smooth;
    }

    /// <summary>
    /// Narrows the double ColorDef to floats; the alpha is dropped.
    /// </summary>
    private static void Write(float[] verts, ref int j, Vec3 p, ColorDef color, (float R, float G, float B) light) =>
        Write(verts, ref j, p, ((float)color.R, (float)color.G, (float)color.B), light);

    private static void Write(float[] verts, ref int j, Vec3 p, (float R, float G, float B) color, (float R, float G, float B) light)
    {
        verts[j++] = (float)p.X; verts[j++] = (float)p.Y; verts[j++] = (float)p.Z;
        verts[j++] = color.R; verts[j++] = color.G; verts[j++] = color.B;
        verts[j++] = light.R; verts[j++] = light.G; verts[j++] = light.B;
    }

    private static void Write(float[] verts, ref int j, Vec3 p, ColorDef color, (float R, float G, float B) light, TexCoord uv)
    {
        Write(verts, ref j, p, color, light);
        verts[j++] = (float)uv.U;
        verts[j++] = (float)uv.V;
    }
}
