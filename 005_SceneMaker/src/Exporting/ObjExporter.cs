/*
 * Writes a compiled scene's meshes as Wavefront OBJ text, and optionally a matching MTL material
 * library. Write walks scene.Meshes once for geometry, putting each vertex into world space
 * through the instance's LocalToWorld matrix. It then walks the list a second time for materials,
 * so the index-based name mat_i pairs each usemtl line with its newmtl entry.
 */
using System;
using System.Globalization;
using System.IO;
using SceneMaker.Geometry;

namespace SceneMaker.Exporting
{
    /// <summary>
    /// Wavefront OBJ writer. The obj carries one object group and one
    /// material per mesh instance, in scene order, so vertex references
    /// stay a running 1-based sum.
    /// </summary>
    public static class ObjExporter
    {
        /// <param name="obj">Writer for the geometry.</param>
        /// <param name="mtl">Optional writer for the material library.</param>
        /// <param name="mtlFileName">When set, the obj references the
        /// material library by this name in a <c>mtllib</c> directive.</param>
        public static void Write(CompiledScene scene, TextWriter obj, TextWriter mtl = null, string mtlFileName = null)
        {
            if (scene == null) throw new ArgumentNullException("scene");
            if (obj == null) throw new ArgumentNullException("obj");
            if (!string.IsNullOrEmpty(mtlFileName))
                obj.WriteLine("mtllib " + mtlFileName);

            // Face indices count from 1 across the whole file, so each mesh's triangle indices are
            // shifted by the vertices already written: a first mesh of 4 vertices uses 1 to 4 and
            // the next mesh starts at 5.
            int vertexBase = 1;
            for (int i = 0; i < scene.Meshes.Count; i++)
            {
                MeshInstance instance = scene.Meshes[i];
                // SafeName keeps the object name to letters, digits, underscores and hyphens.
                obj.WriteLine("o " + SafeName(instance.EntityId));
                obj.WriteLine("usemtl mat_" + i.ToString(CultureInfo.InvariantCulture));

                foreach (Vec3 vertex in instance.Mesh.Vertices)
                {
                    Vec3 world = instance.LocalToWorld.TransformPoint(vertex);
                    obj.Write("v ");
                    obj.Write(F(world.X)); obj.Write(' ');
                    obj.Write(F(world.Y)); obj.Write(' ');
                    obj.WriteLine(F(world.Z));
                }
                foreach (Tri tri in instance.Mesh.Triangles)
                {
                    obj.Write("f ");
                    obj.Write(vertexBase + tri.A); obj.Write(' ');
                    obj.Write(vertexBase + tri.B); obj.Write(' ');
                    obj.WriteLine(vertexBase + tri.C);
                }
                vertexBase += instance.Mesh.Vertices.Count;
            }

            // The mtllib line above depends only on mtlFileName, so it is written even when no
            // material writer is given.
            if (mtl == null) return;
            for (int i = 0; i < scene.Meshes.Count; i++)
                WriteMaterial(mtl, "mat_" + i.ToString(CultureInfo.InvariantCulture), scene.Meshes[i].Material);
        }

        private static void WriteMaterial(TextWriter writer, string name, MaterialDef material)
        {
            // A material without a colour takes the default material's colour, so every entry gets
            // a Kd line; Ke and map_Kd appear only when set.
            ColorDef color = material.Color ?? MaterialDef.Default.Color;
            writer.WriteLine("newmtl " + name);
            writer.WriteLine("Kd " + F(color.R) + " " + F(color.G) + " " + F(color.B));
            if (material.Emissive != null)
                writer.WriteLine("Ke " + F(material.Emissive.R) + " " + F(material.Emissive.G) + " " + F(material.Emissive.B));
            if (!string.IsNullOrEmpty(material.Texture))
                writer.WriteLine("map_Kd " + material.Texture);
            writer.WriteLine();
        }

        private static string F(double value)
        {
            // Invariant culture keeps '.' as the decimal separator, and the pattern drops trailing
            // zeros while keeping up to eight decimals: 1.0 prints as "1" and 0.123456789 as
            // "0.12345679".
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        private static string SafeName(string value)
        {
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                // Anything else becomes an underscore, so "door 1.a" turns into "door_1_a".
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') chars[i] = '_';
            }
            return new string(chars);
        }
    }
}
