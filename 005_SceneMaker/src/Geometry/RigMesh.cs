/*
 * Merges every renderable skinned primitive of one skin into parallel vertex arrays and one index
 * buffer. Read walks the model's parts in order. For each part it appends the vertices, four
 * clamped joint indices and renormalized weights per vertex, and the triangles offset by the
 * part's first vertex, then records those ranges in a RigPart. Morph targets that share a name
 * across parts merge into one sparse RigMorph whose indices point into the merged buffer. Bounds
 * and MorphVertices are derived once all parts are in.
 */
using System;
using System.Collections.Generic;

namespace SceneMaker.Geometry
{
    /// <summary>
    /// Skinned render mesh for one skin of a model. Every renderable skinned
    /// primitive is baked into a single vertex buffer, together with the
    /// sparse morph-target deltas; a RigPart addresses each primitive within it.
    /// </summary>
    public sealed class RigMesh
    {
        /// <summary>
        /// Positions, Normals and Uv hold one entry per vertex at the same index. Joints and
        /// Weights hold four entries per vertex, at v·4 to v·4+3.
        /// </summary>
        public Vec3[] Positions { get; }
        public Vec3[] Normals { get; }
        public Vec2[] Uv { get; }
        /// <summary>Four skin joint indices per vertex.</summary>
        public ushort[] Joints { get; }
        /// <summary>Four blend weights per vertex, normalized to sum to one.</summary>
        public float[] Weights { get; }
        public int[] Indices { get; }
        public IReadOnlyList<RigPart> Parts { get; }
        public IReadOnlyList<RigMorph> Morphs { get; }
        /// <summary>One past the highest vertex index any morph target touches.</summary>
        public int MorphVertices { get; }
        public Bounds3 Bounds { get; }

        public int VertexCount => Positions.Length;

        private RigMesh(Vec3[] positions, Vec3[] normals, Vec2[] uv, ushort[] joints,
                        float[] weights, int[] indices, IReadOnlyList<RigPart> parts,
                        IReadOnlyList<RigMorph> morphs, int morphVertices, Bounds3 bounds)
        {
            Positions = positions;
            Normals = normals;
            Uv = uv;
            Joints = joints;
            Weights = weights;
            Indices = indices;
            Parts = parts;
            Morphs = morphs;
            MorphVertices = morphVertices;
            Bounds = bounds;
        }

        /// <summary>Named morph target; null when the rig does not declare it.</summary>
        public RigMorph Morph(string name)
        {
            // Linear ordinal search in which the first match wins; Read yields at most one morph
            // per name.
            foreach (RigMorph morph in Morphs)
                if (string.Equals(morph.Name, name, StringComparison.Ordinal)) return morph;
            return null;
        }

        /// <summary>
        /// Reads the renderable primitives of <paramref name="skin"/>. Parts of
        /// other skins, parts without joints or weights, and parts that are not
        /// renderable landmarks are left out.
        /// </summary>
        public static RigMesh Read(GltfModel model, int skin)
        {
            var positions = new List<Vec3>();
            var normals = new List<Vec3>();
            var uv = new List<Vec2>();
            var joints = new List<ushort>();
            var weights = new List<float>();
            var indices = new List<int>();
            var parts = new List<RigPart>();
            var morphs = new Dictionary<string, (List<int> Indices, List<Vec3> Positions, List<Vec3> Normals, bool HasNormals)>(StringComparer.Ordinal);
            var order = new List<string>();

            foreach (GltfPart part in model.Parts)
            {
                double[] joint = part.Joints;
                double[] weight = part.Weights;
                if (part.Skin != skin || joint == null || weight == null || !Landmarks.IsRenderable(part.Name))
                    continue;

                MeshData mesh = part.Mesh;
                int vertexCount = mesh.Vertices.Count;
                // Both bases are taken before this part appends anything, so they are the part's
                // offsets into the merged arrays.
                int vertexBase = positions.Count;
                int indexBase = indices.Count;
                IReadOnlyList<Vec3> partNormals = part.Normals ?? FlatNormals(mesh);

                for (int v = 0; v < vertexCount; v++)
                {
                    positions.Add(mesh.Vertices[v]);
                    normals.Add(partNormals[v]);
                    // (−1, −1) marks vertices whose part has no texture coordinates.
                    uv.Add(mesh.Uv != null ? mesh.Uv[v] : new Vec2(-1, -1));
                    // Renormalize the blend; four influences per vertex, with
                    // all weight on the first influence when the total is zero.
                    double total = 0;
                    // Example: weights (2, 1, 1, 0) sum to 4 and are stored as (0.5, 0.25, 0.25,
                    // 0).
                    for (int i = 0; i < 4; i++) total += weight[v * 4 + i];
                    for (int i = 0; i < 4; i++)
                    {
                        // Joint values are truncated toward zero, then clamped to 0..65535 to fit
                        // a ushort.
                        joints.Add((ushort)Math.Max(0, Math.Min(ushort.MaxValue, (int)joint[v * 4 + i])));
                        weights.Add((float)(total > 1e-9 ? weight[v * 4 + i] / total : (i == 0 ? 1 : 0)));
                    }
                }
                foreach (Tri tri in mesh.Triangles)
                {
                    // Triangle indices are local to the part, so vertexBase shifts them into the
                    // merged buffer.
                    indices.Add(vertexBase + tri.A);
                    indices.Add(vertexBase + tri.B);
                    indices.Add(vertexBase + tri.C);
                }

                foreach (GltfMorph morph in part.Morphs)
                {
                    (List<int> Indices, List<Vec3> Positions, List<Vec3> Normals, bool HasNormals) accumulator;
                    // The first part carrying a morph name creates its accumulator and fixes both
                    // its place in order and whether it keeps normals. Later parts with that name
                    // append to the same accumulator.
                    if (!morphs.TryGetValue(morph.Name, out accumulator))
                    {
                        accumulator = (new List<int>(), new List<Vec3>(), new List<Vec3>(), morph.Normals != null);
                        morphs[morph.Name] = accumulator;
                        order.Add(morph.Name);
                    }
                    // A vertex is kept only if some position or normal component reaches 1e-6,
                    // which makes each morph sparse.
                    for (int v = 0; v < vertexCount; v++)
                    {
                        Vec3 d = morph.Positions[v];
                        Vec3 n = morph.Normals != null ? morph.Normals[v] : Vec3.Zero;
                        if (Math.Abs(d.X) < 1e-6 && Math.Abs(d.Y) < 1e-6 && Math.Abs(d.Z) < 1e-6
                            && Math.Abs(n.X) < 1e-6 && Math.Abs(n.Y) < 1e-6 && Math.Abs(n.Z) < 1e-6)
                            continue;
                        accumulator.Indices.Add(vertexBase + v);
                        accumulator.Positions.Add(d);
                        // A normal entry is added even when this morph has no normals, so the
                        // three lists stay aligned.
                        accumulator.Normals.Add(n);
                    }
                }

                parts.Add(new RigPart(part.Name, vertexBase, vertexCount, indexBase,
                                      indices.Count - indexBase, part.Color, part.Texture));
            }

            var morphList = new List<RigMorph>(order.Count);
            int morphVertices = 0;
            foreach (string name in order)
            {
                var accumulator = morphs[name];
                // Morphs that moved no vertex in any part are dropped.
                if (accumulator.Indices.Count == 0) continue;
                morphList.Add(new RigMorph(name, accumulator.Indices.ToArray(), accumulator.Positions.ToArray(),
                                           accumulator.HasNormals ? accumulator.Normals.ToArray() : null));
                // Parts are visited in order with a growing vertexBase, so indices arrive in
                // increasing order and the last one is the largest.
                morphVertices = Math.Max(morphVertices, accumulator.Indices[accumulator.Indices.Count - 1] + 1);
            }

            Vec3[] vertexArray = positions.ToArray();
            return new RigMesh(vertexArray, normals.ToArray(), uv.ToArray(), joints.ToArray(),
                               weights.ToArray(), indices.ToArray(), parts, morphList, morphVertices,
                               Bounds3.FromPoints(vertexArray));
        }

        // Parts without source normals: accumulate face normals per vertex.
        private static Vec3[] FlatNormals(MeshData mesh)
        {
            // Each unnormalized cross product is twice its triangle's area in length, so summing
            // them weights each face by area before normalization.
            var area = new Vec3[mesh.Vertices.Count];
            foreach (Tri tri in mesh.Triangles)
            {
                Vec3 normal = Cross(mesh.Vertices[tri.B] - mesh.Vertices[tri.A], mesh.Vertices[tri.C] - mesh.Vertices[tri.A]);
                area[tri.A] = area[tri.A] + normal;
                area[tri.B] = area[tri.B] + normal;
                area[tri.C] = area[tri.C] + normal;
            }
            for (int i = 0; i < area.Length; i++) area[i] = area[i].Normalized;
            return area;
        }

        private static Vec3 Cross(Vec3 a, Vec3 b)
        {
            return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
    }
}
