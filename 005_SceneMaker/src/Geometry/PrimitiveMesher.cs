/*
 * Turns a declarative geometry definition into triangle mesh data. Build dispatches on the
 * geometry kind to one generator. That generator reads its named arguments through the shared
 * readers at the bottom, checks them, and fills a vertex list plus a triangle list of vertex
 * indices. The readers throw SceneCompileException when an argument is missing or has the wrong
 * shape, so a generator either returns a complete mesh or throws. Absent numeric arguments fall
 * back to defaults, sizes must be positive, and counts are clamped to a minimum. Plane, sprite,
 * box, cylinder and sphere are centred on the origin, with y as the up axis for the solids.
 */
using System;
using System.Collections.Generic;

namespace SceneMaker.Geometry
{
    public static class PrimitiveMesher
    {
        /// <summary>
        /// A null definition throws ArgumentNullException, and a kind with no case here throws
        /// SceneCompileException rather than returning an empty mesh.
        /// </summary>
        public static MeshData Build(GeometryDef geometry)
        {
            if (geometry == null) throw new ArgumentNullException(nameof(geometry));
            switch (geometry.Kind)
            {
                case GeometryKind.Mesh: return Mesh(geometry.Args);
                case GeometryKind.Plane: return Plane(geometry.Args);
                case GeometryKind.Box: return Box(geometry.Args);
                case GeometryKind.Cylinder: return Cylinder(geometry.Args);
                case GeometryKind.Sphere: return Sphere(geometry.Args);
                case GeometryKind.Extrude: return Extrude(geometry.Args);
                case GeometryKind.Lathe: return Lathe(geometry.Args);
                case GeometryKind.Sprite: return Sprite(geometry.Args);
                default: throw new SceneCompileException("unknown geometry kind");
            }
        }

        /// <summary>
        /// Each face of n indices is fan-split around its first index into n − 2 triangles, so a
        /// face [0,1,2,3] yields (0,1,2) and (0,2,3). The fan covers a face's area exactly when the
        /// face is convex.
        /// </summary>
        static MeshData Mesh(IReadOnlyDictionary<string, SceneValue> args)
        {
            var vertices = Vec3List(args, "vertices");
            var facesValue = List(args, "faces");
            var tris = new List<Tri>();
            foreach (var faceValue in facesValue)
            {
                // Every face must itself be a list; one bare number or a list shorter than three
                // fails the whole mesh.
                if (faceValue.Kind != SceneValueKind.List) throw new SceneCompileException("mesh faces must be lists");
                var face = faceValue.AsList;
                if (face.Count < 3) throw new SceneCompileException("mesh face needs at least 3 indices");
                // Index checks each index against the vertex count read above, so vertices have to
                // be read before faces.
                var a = Index(face[0], vertices.Count);
                for (var i = 1; i < face.Count - 1; i++) tris.Add(new Tri(a, Index(face[i], vertices.Count), Index(face[i + 1], vertices.Count)));
            }
            return new MeshData(vertices, tris, null);
        }

        /// <summary>
        /// Flat quad in the XZ plane at y = 0, with width along x and height along z. The defaults
        /// give a 1 × 1 square with corners at ±0.5.
        /// </summary>
        static MeshData Plane(IReadOnlyDictionary<string, SceneValue> args)
        {
            var w = Positive(Number(args, "width", 1), "plane.width");
            var h = Positive(Number(args, "height", 1), "plane.height");
            var hw = w / 2;
            var hh = h / 2;
            return new MeshData(
                new[] { new Vec3(-hw, 0, -hh), new Vec3(hw, 0, -hh), new Vec3(hw, 0, hh), new Vec3(-hw, 0, hh) },
                new[] { new Tri(0, 1, 2), new Tri(0, 2, 3) }, null);
        }

        /// <summary>
        /// Same quad as Plane but standing in the XY plane at z = 0, so height runs along y.
        /// </summary>
        static MeshData Sprite(IReadOnlyDictionary<string, SceneValue> args)
        {
            var w = Positive(Number(args, "width", 1), "sprite.width");
            var h = Positive(Number(args, "height", 1), "sprite.height");
            var hw = w / 2;
            var hh = h / 2;
            return new MeshData(
                new[] { new Vec3(-hw, -hh, 0), new Vec3(hw, -hh, 0), new Vec3(hw, hh, 0), new Vec3(-hw, hh, 0) },
                new[] { new Tri(0, 1, 2), new Tri(0, 2, 3) }, null);
        }

        /// <summary>
        /// Box centred on the origin. Vertices 0–3 form the bottom ring at −height/2 and 4–7 the
        /// top ring at +height/2, in the same corner order.
        /// </summary>
        static MeshData Box(IReadOnlyDictionary<string, SceneValue> args)
        {
            // A radius argument is rejected outright instead of being ignored.
            if (args.ContainsKey("radius")) throw new SceneCompileException("box.radius is not in v0; use box or explicit mesh");
            var width = Positive(Number(args, "width", 1), "box.width");
            var height = Positive(Number(args, "height", 1), "box.height");
            var depth = Positive(Number(args, "depth", 1), "box.depth");
            // skew shifts only the top ring, by X along x and Y along z, turning the box into a
            // slanted prism. With skew (0.5, 0) and width 1, the top spans x from 0 to 1 while the
            // bottom spans −0.5 to 0.5.
            var skew = Vec2(args, "skew", SceneMaker.Vec2.Zero);
            var hx = width / 2;
            var hy = height / 2;
            var hz = depth / 2;
            var vertices = new[]
            {
                new Vec3(-hx, -hy, -hz), new Vec3(hx, -hy, -hz), new Vec3(hx, -hy, hz), new Vec3(-hx, -hy, hz),
                new Vec3(-hx + skew.X, hy, -hz + skew.Y), new Vec3(hx + skew.X, hy, -hz + skew.Y), new Vec3(hx + skew.X, hy, hz + skew.Y), new Vec3(-hx + skew.X, hy, hz + skew.Y),
            };
            // Two triangles per face, twelve in all: bottom, top, then four side quads, each
            // joining a bottom edge to the top vertices above it.
            var tris = new []
            {
                new Tri(0,2,1), new Tri(0,3,2), new Tri(4,5,6), new Tri(4,6,7),
                new Tri(0,1,5), new Tri(0,5,4), new Tri(1,2,6), new Tri(1,6,5),
                new Tri(2,3,7), new Tri(2,7,6), new Tri(3,0,4), new Tri(3,4,7),
            };
            return new MeshData(vertices, tris, null);
        }

        static MeshData Cylinder(IReadOnlyDictionary<string, SceneValue> args)
        {
            var height = Positive(Number(args, "height", 1), "cylinder.height");
            // radiusTop and radiusBottom each fall back to radius, then to 0.5. So {radius: 2,
            // radiusTop: 0} gives a cone with base radius 2 and its apex at the top.
            var ringRadius = NonNegative(Number(args, "radiusTop", Number(args, "radius", 0.5)), "cylinder.radiusTop");
            var baseRadius = NonNegative(Number(args, "radiusBottom", Number(args, "radius", 0.5)), "cylinder.radiusBottom");
            // One radius may be zero, which makes a cone, but not both.
            if (ringRadius == 0 && baseRadius == 0) throw new SceneCompileException("cylinder needs radiusTop or radiusBottom");
            // sides is clamped to at least 3. The default of 16 gives 32 ring vertices plus 2
            // centre vertices.
            var sides = Math.Max(3, Int(args, "sides", 16));
            var skew = Vec2(args, "skew", SceneMaker.Vec2.Zero);
            var hy = height / 2;
            var by = -hy;
            var vertices = new List<Vec3>();
            // The bottom ring takes indices 0..sides−1 and the top ring sides..2·sides−1, using
            // the same angles, so vertex i + sides sits above vertex i.
            for (var i = 0; i < sides; i++)
            {
                var a = i * Math.PI * 2 / sides;
                vertices.Add(new Vec3(Math.Cos(a) * baseRadius, by, Math.Sin(a) * baseRadius));
            }
            for (var i = 0; i < sides; i++)
            {
                var a = i * Math.PI * 2 / sides;
                vertices.Add(new Vec3(Math.Cos(a) * ringRadius + skew.X, hy, Math.Sin(a) * ringRadius + skew.Y));
            }
            // Each centre index is read before its Add, so it equals the slot the vertex lands in:
            // 2·sides for the bottom and 2·sides + 1 for the top.
            var bottomCenter = vertices.Count;
            vertices.Add(new Vec3(0, by, 0));
            var topCenter = vertices.Count;
            vertices.Add(new Vec3(skew.X, hy, skew.Y));
            var tris = new List<Tri>();
            for (var i = 0; i < sides; i++)
            {
                // j wraps to 0 on the last side so the surface closes.
                var j = (i + 1) % sides;
                var b0 = i;
                var b1 = j;
                var t0 = i + sides;
                var t1 = j + sides;
                tris.Add(new Tri(b0, b1, t1));
                tris.Add(new Tri(b0, t1, t0));
                // Caps are skipped on a zero-radius end, where every ring vertex coincides with
                // the centre.
                if (baseRadius > 0) tris.Add(new Tri(bottomCenter, b1, b0));
                if (ringRadius > 0) tris.Add(new Tri(topCenter, t0, t1));
            }
            return new MeshData(vertices, tris, null);
        }

        /// <summary>
        /// Ellipsoid built as rings + 1 latitude rows of segments vertices each, running from the
        /// bottom pole at −radiusY to the top pole.
        /// </summary>
        static MeshData Sphere(IReadOnlyDictionary<string, SceneValue> args)
        {
            // Each axis radius falls back to radius, then to 0.5, so radius alone gives a sphere
            // and radiusY alone stretches or flattens it.
            var rx = Positive(Number(args, "radiusX", Number(args, "radius", 0.5)), "sphere.radiusX");
            var ry = Positive(Number(args, "radiusY", Number(args, "radius", 0.5)), "sphere.radiusY");
            var rz = Positive(Number(args, "radiusZ", Number(args, "radius", 0.5)), "sphere.radiusZ");
            var segments = Math.Max(3, Int(args, "segments", 16));
            // The defaults of 16 segments and 8 rings give 9 × 16 = 144 vertices and 16 + 16 + 6 ×
            // 32 = 224 triangles.
            var rings = Math.Max(2, Int(args, "rings", 8));
            var vertices = new List<Vec3>();
            for (var y = 0; y <= rings; y++)
            {
                // a1 runs from −π/2 to π/2. Its sine sets the row's height and its cosine the
                // row's radius, so the first and last rows each collapse to one point repeated
                // segments times.
                var a1 = -Math.PI / 2 + Math.PI * y / rings;
                var ry2 = Math.Sin(a1);
                var rr = Math.Cos(a1);
                for (var i = 0; i < segments; i++)
                {
                    var a2 = Math.PI * 2 * i / segments;
                    vertices.Add(new Vec3(Math.Cos(a2) * rr * rx, ry2 * ry, Math.Sin(a2) * rr * rz));
                }
            }
            var tris = new List<Tri>();
            for (var y = 0; y < rings; y++)
            {
                for (var i = 0; i < segments; i++)
                {
                    var j = (i + 1) % segments;
                    // Row y starts at index y·segments. a and b are neighbours on the lower row,
                    // and d and c are the vertices directly above them.
                    var a = y * segments + i;
                    var b = y * segments + j;
                    var c = (y + 1) * segments + j;
                    var d = (y + 1) * segments + i;
                    // On the bottom row a and b coincide at the pole, and on the top row c and d
                    // do, so only the non-degenerate half of the quad is emitted there.
                    if (y == 0) tris.Add(new Tri(a, c, d));
                    else if (y == rings - 1) tris.Add(new Tri(a, b, d));
                    else { tris.Add(new Tri(a, b, c)); tris.Add(new Tri(a, c, d)); }
                }
            }
            return new MeshData(vertices, tris, null);
        }

        /// <summary>
        /// Prism from a 2D outline. The profile is copied to a front face at z = +depth/2 (indices
        /// 0..n−1) and a back face at −depth/2 (n..2n−1).
        /// </summary>
        static MeshData Extrude(IReadOnlyDictionary<string, SceneValue> args)
        {
            var profile = Vec2List(args, "profile");
            if (profile.Count < 3) throw new SceneCompileException("extrude.profile needs at least 3 points");
            var depth = Positive(Number(args, "depth", 1), "extrude.depth");
            var back = -depth / 2;
            var front = depth / 2;
            var vertices = new List<Vec3>();
            foreach (var point in profile) vertices.Add(new Vec3(point.X, point.Y, front));
            foreach (var point in profile) vertices.Add(new Vec3(point.X, point.Y, back));
            var tris = new List<Tri>();
            // The front cap is fanned from point 0. The back cap uses the same fan with the last
            // two indices swapped, so it winds the opposite way.
            for (var i = 1; i < profile.Count - 1; i++) tris.Add(new Tri(0, i, i + 1));
            var offset = profile.Count;
            for (var i = 1; i < profile.Count - 1; i++) tris.Add(new Tri(offset, offset + i + 1, offset + i));
            // Each outline edge i→j becomes a side quad of two triangles, with j wrapping so the
            // last point joins the first. A four-point profile gives 8 vertices and 2 + 2 + 8 = 12
            // triangles.
            for (var i = 0; i < profile.Count; i++)
            {
                var j = (i + 1) % profile.Count;
                tris.Add(new Tri(i, offset + j, j));
                tris.Add(new Tri(i, offset + i, offset + j));
            }
            return new MeshData(vertices, tris, null);
        }

        /// <summary>
        /// Surface of revolution about the y axis. Each profile point (X, Y) becomes a ring of
        /// radius X at height Y, and consecutive rings are joined.
        /// </summary>
        static MeshData Lathe(IReadOnlyDictionary<string, SceneValue> args)
        {
            var profile = Vec2List(args, "profile");
            if (profile.Count < 2) throw new SceneCompileException("lathe.profile needs at least 2 points");
            var sides = Math.Max(3, Int(args, "sides", 16));
            var vertices = new List<Vec3>();
            var rings = new int[profile.Count];
            for (var i = 0; i < profile.Count; i++)
            {
                // A zero radius collapses the point to one vertex on the axis, which is allowed
                // only at the first or last profile point.
                var radius = NonNegative(profile[i].X, "lathe.profile radius");
                if (radius == 0 && i != 0 && i != profile.Count - 1) throw new SceneCompileException("lathe.profile radius 0 only at the ends");
                // rings[i] records where point i's vertices start. A collapsed point adds one
                // vertex and any other point adds sides, so the offsets are not uniform.
                rings[i] = vertices.Count;
                if (radius == 0) vertices.Add(new Vec3(0, profile[i].Y, 0));
                else for (var j = 0; j < sides; j++) { var a = j * Math.PI * 2 / sides; vertices.Add(new Vec3(Math.Cos(a) * radius, profile[i].Y, Math.Sin(a) * radius)); }
            }
            var tris = new List<Tri>();
            for (var i = 0; i < profile.Count - 1; i++)
            {
                var ringA = rings[i];
                var ringB = rings[i + 1];
                var atCenterA = profile[i].X == 0;
                var atCenterB = profile[i + 1].X == 0;
                // Two adjacent axis points enclose no surface and add nothing.
                if (atCenterA && atCenterB) continue;
                for (var j = 0; j < sides; j++)
                {
                    var j0 = j;
                    var j1 = (j + 1) % sides;
                    // A collapsed end joins the neighbouring ring as a fan of single triangles,
                    // while two full rings join as quads.
                    if (atCenterA) tris.Add(new Tri(ringA, ringB + j1, ringB + j0));
                    else if (atCenterB) tris.Add(new Tri(ringA + j0, ringA + j1, ringB));
                    else { tris.Add(new Tri(ringA + j0, ringA + j1, ringB + j1)); tris.Add(new Tri(ringA + j0, ringB + j1, ringB + j0)); }
                }
            }
            // An end with positive radius gets a flat cap: a centre vertex appended after all
            // rings and fanned to that ring, with opposite winding at the two ends. For the
            // profile [(0,0),(1,0),(1,2),(0,2)] with 16 sides, no caps are added: 34 vertices and
            // 16 + 32 + 16 = 64 triangles.
            if (profile[0].X > 0)
            {
                var c = vertices.Count;
                vertices.Add(new Vec3(0, profile[0].Y, 0));
                for (var j = 0; j < sides; j++) tris.Add(new Tri(c, rings[0] + (j + 1) % sides, rings[0] + j));
            }
            var last = profile.Count - 1;
            if (profile[last].X > 0)
            {
                var c = vertices.Count;
                vertices.Add(new Vec3(0, profile[last].Y, 0));
                for (var j = 0; j < sides; j++) tris.Add(new Tri(c, rings[last] + j, rings[last] + (j + 1) % sides));
            }
            return new MeshData(vertices, tris, null);
        }

        /// <summary>
        /// Required list argument; an absent key or a non-list value throws, naming the key.
        /// </summary>
        static IReadOnlyList<SceneValue> List(IReadOnlyDictionary<string, SceneValue> args, string key)
        {
            if (!args.TryGetValue(key, out var value) || value.Kind != SceneValueKind.List) throw new SceneCompileException("geometry." + key + " must be a list");
            return value.AsList;
        }

        static IReadOnlyList<Vec3> Vec3List(IReadOnlyDictionary<string, SceneValue> args, string key)
        {
            var values = List(args, key);
            var output = new List<Vec3>();
            foreach (var value in values) output.Add(ToVec3(value, key));
            return output;
        }

        static IReadOnlyList<Vec2> Vec2List(IReadOnlyDictionary<string, SceneValue> args, string key)
        {
            var values = List(args, key);
            var output = new List<Vec2>();
            foreach (var value in values) output.Add(ToVec2(value, key));
            return output;
        }

        /// <summary>
        /// Returns fallback only when the key is absent; a value that is present but malformed
        /// still throws.
        /// </summary>
        static Vec2 Vec2(IReadOnlyDictionary<string, SceneValue> args, string key, Vec2 fallback)
        {
            if (!args.TryGetValue(key, out var value)) return fallback;
            return ToVec2(value, key);
        }

        static Vec2 ToVec2(SceneValue value, string key)
        {
            if (value.Kind != SceneValueKind.List || value.AsList.Count != 2) throw new SceneCompileException("geometry." + key + " must have 2 numbers");
            return new Vec2(ToDouble(value.AsList[0], key), ToDouble(value.AsList[1], key));
        }

        static Vec3 ToVec3(SceneValue value, string key)
        {
            if (value.Kind != SceneValueKind.List || value.AsList.Count != 3) throw new SceneCompileException("geometry." + key + " must have 3 numbers");
            return new Vec3(ToDouble(value.AsList[0], key), ToDouble(value.AsList[1], key), ToDouble(value.AsList[2], key));
        }

        static double Number(IReadOnlyDictionary<string, SceneValue> args, string key, double fallback)
        {
            if (!args.TryGetValue(key, out var value)) return fallback;
            return ToDouble(value, key);
        }

        /// <summary>
        /// Accepts a number within 1e-7 of an integer and rounds it, so 16.00000001 reads as 16 and
        /// 16.5 throws.
        /// </summary>
        static int Int(IReadOnlyDictionary<string, SceneValue> args, string key, int fallback)
        {
            if (!args.TryGetValue(key, out var value)) return fallback;
            var number = ToDouble(value, key);
            if (Math.Abs(number - Math.Round(number)) > 0.0000001) throw new SceneCompileException("geometry." + key + " must be an integer");
            return (int)Math.Round(number);
        }

        static double ToDouble(SceneValue value, string key)
        {
            if (value.Kind == SceneValueKind.Number) return value.AsNumber;
            throw new SceneCompileException("geometry." + key + " must be a number");
        }

        /// <summary>
        /// Uses the same 1e-7 integer tolerance as Int, and the result must then lie in 0..count−1.
        /// </summary>
        static int Index(SceneValue value, int count)
        {
            var numberValue = ToDouble(value, "faces");
            var number = (int)Math.Round(numberValue);
            if (Math.Abs(numberValue - number) > 0.0000001) throw new SceneCompileException("mesh face index must be an integer");
            if (number < 0 || number >= count) throw new SceneCompileException("mesh face index out of range");
            return number;
        }

        /// <summary>
        /// Zero fails as well as negative values. NaN also fails, because any comparison with it is
        /// false.
        /// </summary>
        static double Positive(double value, string name)
        {
            if (value > 0) return value;
            throw new SceneCompileException(name + " must be > 0");
        }

        static double NonNegative(double value, string name)
        {
            if (value >= 0) return value;
            throw new SceneCompileException(name + " must be >= 0");
        }
    }
}
