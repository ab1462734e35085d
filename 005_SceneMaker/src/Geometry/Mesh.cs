using System;
using System.Collections.Generic;

namespace SceneMaker.Geometry
{
    // One triangle as three vertex indices into the owning mesh.
    public readonly struct Tri
    {
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public Tri(int a, int b, int c) { A = a; B = b; C = c; }
    }

    // A triangle mesh: vertices (model space) plus the faces that join them.
    public sealed class MeshData
    {
        public MeshData(IReadOnlyList<Vec3> vertices, IReadOnlyList<Tri> triangles,
            IReadOnlyList<Vec2> uv = null)
        {
            Vertices = vertices ?? throw new ArgumentNullException(nameof(vertices));
            Triangles = triangles ?? throw new ArgumentNullException(nameof(triangles));
            // Texture coordinates are optional, but when present there must be exactly one per
            // vertex.
            if (uv != null && uv.Count != Vertices.Count)
                throw new ArgumentException("a mesh's texture coordinates must match its vertices", nameof(uv));
            Uv = uv;
            // Bounds are taken once here, so later changes to the vertex list do not update them.
            Bounds = Bounds3.FromPoints(vertices);
        }

        public IReadOnlyList<Vec3> Vertices { get; }
        public IReadOnlyList<Tri> Triangles { get; }

        // One point per vertex, or null. Parallel to Vertices.
        public IReadOnlyList<Vec2> Uv { get; }
        public Bounds3 Bounds { get; }
    }
}
