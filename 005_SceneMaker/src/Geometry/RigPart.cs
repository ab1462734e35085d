/*
 * Immutable records for the merged skinned mesh: RigMorph holds one sparse morph target, and
 * RigPart holds one primitive's vertex and index ranges plus its colour and texture.
 */
namespace SceneMaker.Geometry
{
    public sealed class RigMorph
    {
        public RigMorph(string name, int[] vertices, Vec3[] positions, Vec3[] normals)
        {
            Name = name;
            Vertices = vertices;
            Positions = positions;
            Normals = normals;
        }

        public string Name { get; }
        public int[] Vertices { get; }     // the base vertices this target moves
        public Vec3[] Positions { get; }   // offset per moved vertex, aligned with Vertices
        /// <summary>
        /// Aligned with Vertices. It is null when the first part declaring the target had no normal
        /// deltas.
        /// </summary>
        public Vec3[] Normals { get; }
    }

    public sealed class RigPart
    {
        public RigPart(string name, int firstVertex, int vertexCount, int firstIndex, int indexCount, ColorDef color, string texture)
        {
            Name = name;
            FirstVertex = firstVertex;
            VertexCount = vertexCount;
            FirstIndex = firstIndex;
            IndexCount = indexCount;
            Color = color;
            Texture = texture;
        }

        public string Name { get; }
        /// <summary>
        /// FirstVertex and FirstIndex are offsets into the RigMesh arrays, and IndexCount counts
        /// indices, three per triangle.
        /// </summary>
        public int FirstVertex { get; }
        public int VertexCount { get; }
        public int FirstIndex { get; }
        public int IndexCount { get; }
        public ColorDef Color { get; }
        public string Texture { get; }
    }
}
