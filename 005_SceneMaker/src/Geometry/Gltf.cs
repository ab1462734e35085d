/*
 * Turns a glTF 2.0 asset, given as raw bytes, into a model of triangle parts plus its node tree,
 * skins, animation clips, cameras and lights. Read unwraps the binary container when its header
 * matches, parses the JSON, and hands both to a Reader. The Reader first loads every buffer, then
 * walks the scene's node tree from its roots, emitting one part per triangle primitive with its
 * vertices already moved by the node's accumulated transform. Accessor reads go through bounds
 * checks and running totals that throw SceneLoadException on malformed or oversized input. The
 * Reader caches world matrices, parents, skins and registered images as it goes, and reads the
 * remaining tables once the walk is done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;

namespace SceneMaker.Geometry;

/// <summary>
/// Reads a glTF asset into parts a scene can place. Every part keeps its own triangles and a transform,
/// so the scene can move it like any other primitive. Alongside the parts it reads the node tree, skins,
/// animation clips, cameras and lights the asset carries.
/// </summary>
public static class Gltf
{
    /// <summary>Limits on what one asset may carry, against files crafted to exhaust memory.</summary>
    public const int MaxVertices = 2_000_000;
    /// <summary>
    /// This and the vertex limit are running totals across every primitive of the asset, checked as
    /// each primitive is read, not limits per part.
    /// </summary>
    public const int MaxTriangles = 2_000_000;
    public const int MaxParts = 4096;
    /// <summary>
    /// Bounds both the recursion of the node walk and the steps taken up a parent chain when
    /// looking for a joint.
    /// </summary>
    public const int MaxDepth = 64;
    /// <summary>The most extras one node is read for.</summary>
    public const int MaxExtras = 32;
    /// <summary>
    /// Counted per primitive: morph targets past this many are ignored rather than rejected.
    /// </summary>
    public const int MaxMorphs = 64;
    private const string LightsExtension = "KHR_lights_punctual";

    /// <summary>
    /// Compared as whole 32-bit words read by BitConverter from the container header and from each
    /// chunk header.
    /// </summary>
    private const uint Magic = 0x46546C67;
    private const uint JsonChunk = 0x4E4F534A;
    private const uint BinChunk = 0x004E4942;

    /// <summary>Read one glTF 2.0 asset, either the container (.glb) or its JSON text (.gltf).</summary>
    public static GltfModel Read(byte[] bytes)
    {
        // Any bytes that do not start with the container marker are treated as JSON text, so a
        // .gltf file and a .glb take the same entry point.
        if (bytes is null) throw new ArgumentNullException(nameof(bytes));
        var json = Unwrap(bytes, out var bin);
        JsonNode? node;
        // Parse errors are rewrapped, so callers only need to catch SceneLoadException for bad
        // JSON.
        try { node = JsonNode.Parse(json); }
        catch (System.Text.Json.JsonException e) { throw new SceneLoadException("glTF: " + e.Message); }
        // A top-level array or scalar parses fine but has no tables to read, so it is rejected
        // here.
        if (node is not JsonObject root)
            throw new SceneLoadException("glTF: the document is not an object");
        return new Reader(root, bin).Model();
    }

    private static string Unwrap(byte[] bytes, out byte[]? bin)
    {
        bin = null;
        // Input shorter than four bytes cannot hold the marker, so it is decoded as UTF-8 JSON
        // text.
        if (bytes.Length < 4 || BitConverter.ToUInt32(bytes, 0) != Magic)
            return System.Text.Encoding.UTF8.GetString(bytes);
        // The container header is 12 bytes: the marker and two more 32-bit words, which are
        // skipped rather than checked.
        if (bytes.Length < 12) throw new SceneLoadException("glTF: the container is truncated");
        string? json = null;
        var at = 12;
        // Each chunk starts with an 8-byte header, its length and then its type; the loop stops
        // once fewer than 8 bytes remain, so trailing bytes are ignored.
        while (at + 8 <= bytes.Length)
        {
            // The checked cast makes a length above int.MaxValue throw an overflow instead of
            // wrapping to a negative number.
            var length = checked((int)BitConverter.ToUInt32(bytes, at));
            var type = BitConverter.ToUInt32(bytes, at + 4);
            at += 8;
            if (length < 0 || at + length > bytes.Length)
                throw new SceneLoadException("glTF: a chunk runs past the end of the file");
            // Only the first JSON chunk and the first binary chunk are kept; repeats and chunks of
            // any other type are stepped over.
            if (type == JsonChunk && json is null)
                json = System.Text.Encoding.UTF8.GetString(bytes, at, length);
            else if (type == BinChunk && bin is null)
            {
                // Copied out, so the binary chunk is held apart from the whole file array.
                bin = new byte[length];
                Buffer.BlockCopy(bytes, at, bin, 0, length);
            }
            // Chunks are padded to a four-byte boundary: a length of 10 adds 2 bytes of padding,
            // so the next header starts 12 bytes on, while a length of 8 adds none.
            at += length + (4 - length % 4) % 4;
        }
        // A container that passes the header checks but has no JSON chunk cannot be read at all.
        return json ?? throw new SceneLoadException("glTF: the container carries no JSON chunk");
    }

    /// <summary>A string inside a JSON value, or null where there is none.</summary>
    private static string? Text(JsonArray array, int index)
        => array[index] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>A string inside a JSON object, or null where there is none.</summary>
    private static string? Text(JsonObject? node, string key)
        => node is not null && node[key] is JsonValue value && value.TryGetValue<string>(out var text)
            ? text : null;

    /// <summary>
    /// Missing or non-numeric values give the fallback; fractional numbers are truncated toward
    /// zero by the cast, so 2.7 reads as index 2.
    /// </summary>
    private static int Integer(JsonObject? node, string key, int fallback)
        => (int)Value(node?[key], fallback);

    /// <summary>
    /// Shared by every numeric read, so booleans, strings and nulls all fall back rather than
    /// throw.
    /// </summary>
    private static double Value(JsonNode? node, double fallback)
        => node is JsonValue value && value.TryGetValue<double>(out var number) ? number : fallback;

    /// <summary>The empty property bag, shared by the many nodes that carry none.</summary>
    public static readonly IReadOnlyDictionary<string, string> EmptyExtras =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Turns the JSON document and its binary chunk into parts.</summary>
    private sealed class Reader
    {
        private readonly JsonObject _root;
        private readonly byte[]? _bin;
        /// <summary>
        /// One byte array per entry of the buffers table, in order, so a view's buffer index can be
        /// used on it directly.
        /// </summary>
        private readonly List<byte[]> _buffers = new();
        private readonly List<GltfPart> _parts = new();
        /// <summary>
        /// Image bytes keyed by the name Texture gives them, filled during the walk and handed to
        /// the model as they are.
        /// </summary>
        private readonly Dictionary<string, byte[]> _images = new(StringComparer.Ordinal);
        /// <summary>
        /// World matrix of each node the walk has reached; it also marks nodes as visited, so a
        /// node listed under two parents or in a cycle is emitted only once.
        /// </summary>
        private readonly Dictionary<int, Mat4> _world = new();
        /// <summary>
        /// Filled on first use by Parents and by Skins, then reused by the walk and by the tables
        /// read after it.
        /// </summary>
        private int[]? _parents;
        private GltfSkin[]? _skins;
        /// <summary>
        /// Running totals compared against MaxVertices and MaxTriangles.
        /// </summary>
        private int _vertices, _triangles;

        public Reader(JsonObject root, byte[]? bin) { _root = root; _bin = bin; }

        public GltfModel Model()
        {
            // Buffers must be loaded before the walk, since emitting a part reads accessors
            // through their views.
            LoadBuffers();
            // Every root starts from the identity with no hinge driver; the empty driver name
            // marks parts that are not under a hinge.
            foreach (var root in SceneRoots()) Walk(root, Mat4.Identity, 0, "", Mat4.Identity, Mat4.Identity);
            // The parts and images are complete here because the walk has finished; the other
            // tables are read now, with Skins reusing its cache if the walk already filled it.
            return new GltfModel(_parts, _images, Nodes(), Skins(), Clips(), Cameras(), Lights());
        }

        private void LoadBuffers()
        {
            foreach (var entry in Array("buffers"))
            {
                var uri = Text(entry as JsonObject, "uri");
                // A buffer without a uri refers to the container's binary chunk; a plain JSON
                // asset has none, so it becomes an empty array and any non-empty view into it
                // fails its range check.
                if (uri is null) _buffers.Add(_bin ?? System.Array.Empty<byte>());
                else _buffers.Add(Inline(uri));
            }
            // An asset that declares no buffers but came with a binary chunk still gets that chunk
            // as buffer 0.
            if (_buffers.Count == 0 && _bin is not null) _buffers.Add(_bin);
        }

        private static byte[] Inline(string uri)
        {
            // The marker is searched anywhere in the string, and the prefix check below also
            // requires a data URI; for "data:application/octet-stream;base64,AAAA" the decoded
            // text starts 7 characters after the marker, at "AAAA".
            var comma = uri.IndexOf("base64,", StringComparison.Ordinal);
            if (!uri.StartsWith("data:", StringComparison.Ordinal) || comma < 0)
                throw new SceneLoadException("glTF: buffers must be embedded, not referenced by path");
            // Convert.FromBase64String throws FormatException on text that is not valid base64.
            return Convert.FromBase64String(uri.Substring(comma + 7));
        }

        /// <summary>
        /// Yields the node indices the walk starts from: the listed nodes of the chosen scene, or
        /// every parentless node when there is no usable scene.
        /// </summary>
        private IEnumerable<int> SceneRoots()
        {
            var nodes = Array("nodes");
            var scenes = Array("scenes");
            // The default scene is 0; a missing or out-of-range scene index, or a scene without a
            // nodes array, falls back to all parentless nodes.
            var at = Integer(_root, "scene", 0);
            var scene = at >= 0 && at < scenes.Count ? scenes[at] as JsonObject : null;
            var roots = scene?["nodes"] as JsonArray;
            if (roots is null)
                for (var i = 0; i < nodes.Count; i++)
                {
                    // Parents is called once per node here but is computed only once and cached.
                    if (Parents()[i] < 0) yield return i;
                }
            else
                foreach (var entry in roots)
                {
                    var index = (int)Value(entry, -1);
                    // Out-of-range indices and entries that are not objects are skipped silently
                    // rather than rejected.
                    if (index >= 0 && index < nodes.Count && nodes[index] is JsonObject) yield return index;
                }
        }

        /// <summary>
        /// Depth-first walk that composes world matrices from parent to child and emits the node's
        /// mesh primitives. The driver arguments carry the nearest hinge above, its world matrix
        /// and that matrix's inverse down through the subtree.
        /// </summary>
        private void Walk(int index, Mat4 parent, int depth, string driver, Mat4 driverWorld,
                          Mat4 driverInverse)
        {
            // Depth counts from 0 at a root, so 65 levels from a root down are allowed and one
            // more throws.
            if (depth > MaxDepth) throw new SceneLoadException("glTF: the node tree is nested too deeply");
            // A node already reached keeps its first world matrix and is neither emitted nor
            // descended into again.
            if (_world.ContainsKey(index)) return;
            var nodes = Array("nodes");
            if (nodes[index] is not JsonObject node) return;
            // Parent times local, so a child's own transform is applied to its points first and
            // its parent's after.
            var world = parent * Local(node);
            _world[index] = world;
            var name = Text(node, "name") ?? "";
            // A node whose name classifies as a hinge landmark becomes the driver for itself and
            // every descendant until a deeper hinge replaces it.
            if (Landmarks.Classify(name, out var kind, out _) && kind == LandmarkKind.Hinge)
            {
                driver = name;
                driverWorld = world;
                driverInverse = world.Inverted();
            }
            var mesh = Integer(node, "mesh", -1);
            if (mesh >= 0)
            {
                var skin = Integer(node, "skin", -1);
                // A skinned mesh keeps its vertices untransformed and leaves placement to its
                // joints. Under a hinge, the world matrix is taken relative to the hinge, so a
                // mesh whose world equals the hinge's gets the identity. Otherwise the full world
                // matrix is used.
                var driven = skin >= 0 ? Mat4.Identity : driver.Length > 0 ? driverInverse * world : world;
                Emit(index, mesh, driven, name, skin, driver, driverWorld);
            }
            // Children are visited after the node's own mesh, with this node's world as their
            // parent matrix.
            if (node["children"] is not JsonArray children) return;
            foreach (var child in children)
            {
                var at = (int)Value(child, -1);
                // Child entries that are not numbers read as -1 and are skipped along with
                // out-of-range ones.
                if (at >= 0 && at < nodes.Count) Walk(at, world, depth + 1, driver, driverWorld, driverInverse);
            }
        }

        /// <summary>
        /// Reads the node's translation, rotation and scale as stored, defaulting to zero, the
        /// identity quaternion and one; a node given only as a matrix reads all defaults here.
        /// </summary>
        private static void Trs(JsonObject node, out Vec3 t, out Quat r, out Vec3 s)
        {
            t = Triple(node?["translation"], 0);
            s = Triple(node?["scale"], 1);
            // A rotation with other than four entries gives the identity; a w component that is
            // not a number reads as 1.
            r = node?["rotation"] is JsonArray q && q.Count == 4
                ? new Quat(Value(q[0], 0), Value(q[1], 0), Value(q[2], 0), Value(q[3], 1))
                : Quat.Identity;
        }

        /// <summary>
        /// A node's local matrix, from its 16-entry matrix when present, otherwise from
        /// translation, rotation and scale.
        /// </summary>
        private static Mat4 Local(JsonObject node)
        {
            if (node?["matrix"] is JsonArray matrix && matrix.Count == 16)
            {
                // glTF lists the matrix column by column; this copy lays it out row by row for
                // FromRows, so the translation stored at glTF positions 12, 13 and 14 lands at
                // positions 3, 7 and 11. An entry that is not a number takes the identity's value
                // at that place.
                var columns = new double[16];
                for (var col = 0; col < 4; col++)
                    for (var row = 0; row < 4; row++)
                        columns[col * 4 + row] = Value(matrix[row * 4 + col], col == row ? 1 : 0);
                return Mat4.FromRows(columns);
            }
            var t = Triple(node?["translation"], 0);
            var s = Triple(node?["scale"], 1);
            var rotation = node?["rotation"] is JsonArray q && q.Count == 4
                ? Mat4.FromQuaternion(Value(q[0], 0), Value(q[1], 0), Value(q[2], 0), Value(q[3], 1))
                : Mat4.Identity;
            // Scale, then rotation, then translation are applied to a point: with scale 2 and
            // translation (1, 0, 0), the point (1, 0, 0) becomes (2, 0, 0) and then (3, 0, 0).
            return Mat4.Translation(t) * rotation * Mat4.Scale(s);
        }

        /// <summary>
        /// Turns each triangle primitive of one mesh into a part, with its positions and normals
        /// moved by the given transform and its uvs, material colour, texture, skin bindings and
        /// morphs attached.
        /// </summary>
        private void Emit(int node, int mesh, Mat4 world, string name, int skin, string driver,
                          Mat4 driverWorld)
        {
            var meshes = Array("meshes");
            // Negative mesh indices never reach here, since Walk only calls this for a mesh index
            // of 0 or more.
            if (mesh >= meshes.Count) return;
            var primitives = (meshes[mesh] as JsonObject)?["primitives"] as JsonArray;
            if (primitives is null) return;
            // A part takes the node's name, then the mesh's name, then "mesh" and the mesh index,
            // such as "mesh3".
            if (name.Length == 0) name = Text(meshes[mesh] as JsonObject, "name")
                                         ?? "mesh" + mesh.ToString(CultureInfo.InvariantCulture);
            foreach (var entry in primitives)
            {
                if (entry is not JsonObject primitive) continue;
                // Only mode 4 is kept, and a missing mode reads as 4; primitives of any other mode
                // are skipped.
                if (Integer(primitive, "mode", 4) != 4) continue;
                if (primitive["attributes"] is not JsonObject attributes) continue;
                var position = Integer(attributes, "POSITION", -1);
                if (position < 0) continue;
                // Reads three numbers per vertex; an accessor with fewer than three components
                // throws.
                var p = Floats(position, 3);
                var count = p.Length / 3;
                if (count == 0) continue;
                // The vertex total is raised before any later check can skip the primitive, so a
                // primitive that yields no faces still counts against the limit.
                _vertices += count;
                if (_vertices > MaxVertices) throw new SceneLoadException("glTF: too many vertices");
                var transform = world;
                // Both joints and weights must be present and sized to the vertex count; otherwise
                // the part is bound rigidly to a joint, if one is found at or above its node.
                var joints = Bindings(attributes, "JOINTS_0", count);
                var weights = Bindings(attributes, "WEIGHTS_0", count);
                if (joints is null || weights is null)
                {
                    if (RigidBinding(node, count, out skin, out joints, out weights, out var bind))
                        transform = bind * world;
                }
                var vertices = new Vec3[count];
                for (var i = 0; i < count; i++)
                    vertices[i] = transform.TransformPoint(new Vec3(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]));
                var normalAccessor = Integer(attributes, "NORMAL", -1);
                Vec3[]? normals = null;
                if (normalAccessor >= 0)
                {
                    var n = Floats(normalAccessor, 3);
                    // Normals whose count differs from the positions are dropped rather than
                    // rejected; uvs below follow the same rule.
                    if (n.Length / 3 == count)
                    {
                        normals = new Vec3[count];
                        for (var i = 0; i < count; i++)
                            normals[i] = transform.TransformDirection(new Vec3(n[i * 3], n[i * 3 + 1], n[i * 3 + 2]));
                    }
                }
                var uvAccessor = Integer(attributes, "TEXCOORD_0", -1);
                Vec2[]? uvs = null;
                if (uvAccessor >= 0)
                {
                    var u = Floats(uvAccessor, 2);
                    if (u.Length / 2 == count)
                    {
                        uvs = new Vec2[count];
                        for (var i = 0; i < count; i++) uvs[i] = new Vec2(u[i * 2], u[i * 2 + 1]);
                    }
                }
                // Faces takes the vertex count so it can reject indices past it.
                var faces = Faces(Integer(primitive, "indices", -1), count);
                if (faces.Length == 0) continue;
                _triangles += faces.Length;
                if (_triangles > MaxTriangles) throw new SceneLoadException("glTF: too many triangles");
                // Checked after the triangle total and before the part is added, so the 4097th
                // part throws.
                if (_parts.Count >= MaxParts) throw new SceneLoadException("glTF: too many parts");
                // A missing material gives -1, which BaseColor reads as white and Texture as no
                // texture.
                var material = Integer(primitive, "material", -1);
                _parts.Add(new GltfPart(name, new MeshData(vertices, faces, uvs), normals,
                    BaseColor(material), Texture(material), skin, joints, weights,
                    Morphs(primitive, meshes[mesh] as JsonObject, count, transform),
                    driver, driverWorld));
            }
        }

        /// <summary>
        /// A part whose bindings are missing moves rigidly with the nearest joint among its node and its
        /// ancestors. Where there is none it stays a static part, and inventing a pose for it would move it
        /// somewhere its asset never asked for.
        /// </summary>
        private bool RigidBinding(int node, int count, out int skin, out double[]? joints,
                                  out double[]? weights, out Mat4 bind)
        {
            // Every out is set first, so a false return leaves the skin at -1, no bindings and the
            // identity bind.
            skin = -1;
            joints = null;
            weights = null;
            bind = Mat4.Identity;
            var parents = Parents();
            var skins = Skins();
            // Walks from the node itself up through its parents; the guard stops after MaxDepth +
            // 1 steps, so a cycle in the parent table cannot loop forever.
            for (int n = node, guard = 0; n >= 0 && guard++ <= MaxDepth; n = parents[n])
            {
                // Skins are searched in order, and joints within each in order, so the first skin
                // listing the node wins.
                for (var s = 0; s < skins.Length; s++)
                {
                    var bound = skins[s].Joints;
                    for (var j = 0; j < bound.Count; j++)
                    {
                        if (bound[j] != n) continue;
                        skin = s;
                        // A joint's world matrix times its inverse bind matrix is its skinning
                        // matrix; inverting that gives bind. This reads _world for the node, which
                        // the walk has filled for the node and the ancestors it passed through.
                        bind = (_world[n] * skins[s].InverseBind[j]).Inverted();
                        joints = new double[count * 4];
                        weights = new double[count * 4];
                        for (var v = 0; v < count; v++)
                        {
                            // Each vertex gets the joint with weight 1 in its first slot and zeros
                            // in the other three: for j = 2 and three vertices, joints read
                            // 2,0,0,0 three times and weights 1,0,0,0 three times.
                            joints[v * 4] = j;
                            weights[v * 4] = 1;
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Each node's parent, or -1 for the roots.</summary>
        private int[] Parents()
        {
            if (_parents is not null) return _parents;
            var nodes = Array("nodes");
            var parents = new int[nodes.Count];
            // Every node starts as a root; only a children list can give it a parent.
            for (var i = 0; i < parents.Length; i++) parents[i] = -1;
            for (var n = 0; n < nodes.Count; n++)
            {
                if ((nodes[n] as JsonObject)?["children"] is not JsonArray children) continue;
                foreach (var entry in children)
                {
                    var at = (int)Value(entry, -1);
                    // A node listed by several parents keeps the last one in node order.
                    if (at >= 0 && at < parents.Length) parents[at] = n;
                }
            }
            return _parents = parents;
        }

        /// <summary>
        /// Reads a primitive's morph targets as per-vertex position offsets, with optional normal
        /// offsets, moved into the part's frame by the same transform as its vertices.
        /// </summary>
        private IReadOnlyList<GltfMorph> Morphs(JsonObject primitive, JsonObject? mesh, int count, Mat4 transform)
        {
            if (primitive["targets"] is not JsonArray targets || targets.Count == 0)
                return System.Array.Empty<GltfMorph>();
            // Target names come from the mesh's extras; a target without a non-empty name there is
            // dropped, so a mesh without targetNames yields no morphs.
            var names = (mesh?["extras"] as JsonObject)?["targetNames"] as JsonArray;
            var morphs = new List<GltfMorph>();
            // Targets past MaxMorphs are not read, even when earlier ones were skipped.
            for (var t = 0; t < targets.Count && t < MaxMorphs; t++)
            {
                if (targets[t] is not JsonObject target) continue;
                var name = names is not null && t < names.Count ? Text(names, t) : null;
                if (name is null || name.Length == 0) continue;
                var position = Integer(target, "POSITION", -1);
                if (position < 0) continue;
                var p = Floats(position, 3);
                // A target whose position count differs from the primitive's vertex count is
                // skipped.
                if (p.Length / 3 != count) continue;
                var offsets = new Vec3[count];
                for (var i = 0; i < count; i++)
                    offsets[i] = transform.TransformDirection(new Vec3(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]));
                Vec3[]? normals = null;
                var normalAccessor = Integer(target, "NORMAL", -1);
                if (normalAccessor >= 0)
                {
                    var n = Floats(normalAccessor, 3);
                    if (n.Length / 3 == count)
                    {
                        normals = new Vec3[count];
                        for (var i = 0; i < count; i++)
                            normals[i] = transform.TransformDirection(new Vec3(n[i * 3], n[i * 3 + 1], n[i * 3 + 2]));
                    }
                }
                morphs.Add(new GltfMorph(name, offsets, normals));
            }
            return morphs;
        }

        /// <summary>
        /// The JOINTS_0 or WEIGHTS_0 attribute of a vertex, four numbers a vertex, or null where the asset
        /// does not give it or gives it for a different number of vertices.
        /// </summary>
        private double[]? Bindings(JsonObject attributes, string name, int count)
        {
            var accessor = Integer(attributes, name, -1);
            if (accessor < 0) return null;
            // Reads the first four components of each element; an accessor with fewer than four
            // throws.
            var values = Floats(accessor, 4);
            return values.Length / 4 == count ? values : null;
        }

        /// <summary>
        /// Builds one record per node with its name, parent, local matrix, stored translation,
        /// rotation and scale, extras, camera index and light index.
        /// </summary>
        private GltfNode[] Nodes()
        {
            var nodes = Array("nodes");
            var nodes_ = new GltfNode[nodes.Count];
            var parents = Parents();
            for (var i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i] as JsonObject;
                Trs(node!, out var t, out var r, out var s);
                // The matrix stored here is the node's own local one, not the world matrix the
                // walk computed.
                nodes_[i] = new GltfNode(Text(node, "name") ?? "", parents[i], Local(node!), t, r, s,
                    Extras(node), Integer(node, "camera", -1), LightOf(node));
            }
            return nodes_;
        }

        /// <summary>A node's extras, read as named properties with a scalar value, kept as text.</summary>
        private static IReadOnlyDictionary<string, string> Extras(JsonObject? node)
        {
            // Nodes without an extras object share the single empty bag.
            if (node?["extras"] is not JsonObject extras) return EmptyExtras;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in extras)
            {
                // Stops after MaxExtras properties; later ones are not read.
                if (map.Count >= MaxExtras) break;
                // Nested objects and arrays are skipped; only scalar values are kept.
                if (pair.Value is not JsonValue value) continue;
                map[pair.Key] = Scalar(value);
            }
            // An extras object with no scalar values also returns the shared empty bag.
            return map.Count == 0 ? EmptyExtras : map;
        }

        private static string Scalar(JsonValue value)
        {
            // Tried as string first, then bool, then number: 0.1 keeps its shortest round-trip
            // text "0.1" in the invariant culture, and anything else falls back to its JSON text.
            if (value.TryGetValue<string>(out var text)) return text;
            if (value.TryGetValue<bool>(out var flag)) return flag ? "true" : "false";
            if (value.TryGetValue<double>(out var number)) return number.ToString("R", CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// <summary>
        /// Index of the light attached to a node through the lights extension, or -1 where it has
        /// none.
        /// </summary>
        private static int LightOf(JsonObject? node)
        {
            var lights = (node?["extensions"] as JsonObject)?[LightsExtension] as JsonObject;
            return Integer(lights, "light", -1);
        }

        /// <summary>
        /// Reads each camera's name, type and lens, with defaults for anything missing.
        /// </summary>
        private GltfCamera[] Cameras()
        {
            var list = Array("cameras");
            var cameras = new GltfCamera[list.Count];
            for (var i = 0; i < list.Count; i++)
            {
                var definition = list[i] as JsonObject;
                var type = Text(definition, "type") ?? "perspective";
                // The lens parameters sit under a key named after the type, so an "orthographic"
                // camera reads its own object, which has no yfov and takes the 0.8 default.
                var lens = (definition?[type]) as JsonObject;
                cameras[i] = new GltfCamera(Text(definition, "name") ?? "", type, Value(lens?["yfov"], 0.8),
                    Value(lens?["znear"], 0.1), Value(lens?["zfar"], 0));
            }
            return cameras;
        }

        private GltfLight[] Lights()
        {
            // Light definitions live in the root's extension object; nodes point at them by index
            // through LightOf.
            var extension = (_root["extensions"] as JsonObject)?[LightsExtension] as JsonObject;
            var definitions = extension?["lights"] as JsonArray ?? new JsonArray();
            var lights = new GltfLight[definitions.Count];
            for (var i = 0; i < definitions.Count; i++)
            {
                var definition = definitions[i] as JsonObject;
                var spot = definition?["spot"] as JsonObject;
                // Colour defaults to white and is converted from linear light component by
                // component, as BaseColor does. Intensity defaults to 1, range to 0, the inner
                // cone to 0 and the outer cone to a quarter of pi.
                var rgb = Triple(definition?["color"], 1);
                lights[i] = new GltfLight(
                    Text(definition, "name") ?? "",
                    Text(definition, "type") ?? "point",
                    new Vec3(ColorDef.FromLinear(rgb.X), ColorDef.FromLinear(rgb.Y), ColorDef.FromLinear(rgb.Z)),
                    Value(definition?["intensity"], 1),
                    Value(definition?["range"], 0),
                    Value(spot?["innerConeAngle"], 0),
                    Value(spot?["outerConeAngle"], Math.PI / 4));
            }
            return lights;
        }

        /// <summary>
        /// Reads every skin's joint node indices and inverse bind matrices; cached because
        /// RigidBinding may ask for them during the walk and the model asks again after it.
        /// </summary>
        private GltfSkin[] Skins()
        {
            if (_skins is not null) return _skins;
            var list = Array("skins");
            var skins = new GltfSkin[list.Count];
            for (var i = 0; i < list.Count; i++)
            {
                var skin = list[i] as JsonObject;
                var joints = (skin?["joints"] as JsonArray) ?? new JsonArray();
                var nodes = new int[joints.Count];
                // Joint entries that are not numbers become -1.
                for (var j = 0; j < joints.Count; j++) nodes[j] = (int)Value(joints[j], -1);
                var inverse = new Mat4[nodes.Length];
                var accessor = Integer(skin, "inverseBindMatrices", -1);
                // Sixteen numbers per matrix; a skin without the accessor gets the identity for
                // every joint.
                var matrices = accessor >= 0 ? Floats(accessor, 16) : null;
                for (var j = 0; j < nodes.Length; j++)
                {
                    // Joints beyond the matrices the accessor holds also take the identity.
                    if (matrices is null || (j + 1) * 16 > matrices.Length)
                    {
                        inverse[j] = Mat4.Identity;
                        continue;
                    }
                    // Same column-to-row reordering as a node's matrix in Local.
                    var columns = new double[16];
                    for (var col = 0; col < 4; col++)
                        for (var row = 0; row < 4; row++)
                            columns[col * 4 + row] = matrices[j * 16 + row * 4 + col];
                    inverse[j] = Mat4.FromRows(columns);
                }
                skins[i] = new GltfSkin(Text(skin, "name") ?? "", nodes, inverse);
            }
            return _skins = skins;
        }

        /// <summary>
        /// Reads every animation as a clip of node channels for translation, rotation or scale,
        /// with the clip's length taken from its key times.
        /// </summary>
        private GltfClip[] Clips()
        {
            var list = Array("animations");
            var clips = new GltfClip[list.Count];
            for (var a = 0; a < list.Count; a++)
            {
                var animation = list[a] as JsonObject;
                var samplers = (animation?["samplers"] as JsonArray) ?? new JsonArray();
                var channels = (animation?["channels"] as JsonArray) ?? new JsonArray();
                var resolved = new List<GltfChannel>();
                var duration = 0.0;
                foreach (var entry in channels)
                {
                    if (entry is not JsonObject channel) continue;
                    var target = channel["target"] as JsonObject;
                    var node = Integer(target, "node", -1);
                    var path = Text(target, "path");
                    // The sampler index must lie within the samplers array; anything else leaves
                    // the channel without a sampler, and it is skipped.
                    var sampler = samplers.Count > Integer(channel, "sampler", -1)
                               && Integer(channel, "sampler", -1) >= 0
                        ? samplers[Integer(channel, "sampler", -1)] as JsonObject : null;
                    if (node < 0 || path is null || sampler is null) continue;
                    // Channels for any other path, such as morph weights, are dropped.
                    if (path != "translation" && path != "rotation" && path != "scale") continue;
                    // Times are read one number per key; values are read four numbers per key for
                    // rotation and three otherwise.
                    var times = Floats(Integer(sampler, "input", -1), 1);
                    var components = path == "rotation" ? 4 : 3;
                    var values = Floats(Integer(sampler, "output", -1), components);
                    // Values must cover at least one output per key; more are accepted, so
                    // samplers holding several outputs per key pass too.
                    if (times.Length == 0 || values.Length < times.Length * components) continue;
                    resolved.Add(new GltfChannel(node, path, times, values, Text(sampler, "interpolation") ?? "LINEAR"));
                    // Duration is the largest last key time: channels ending at 1.5 and 2.0 give a
                    // clip of 2.0, and a clip with no usable channel has duration 0.
                    if (times[times.Length - 1] > duration) duration = times[times.Length - 1];
                }
                // An unnamed clip is named "clip" plus its index, such as "clip0".
                clips[a] = new GltfClip(Text(animation, "name") ?? "clip" + a.ToString(CultureInfo.InvariantCulture),
                    duration, resolved, Extras(animation));
            }
            return clips;
        }

        /// <summary>
        /// A primitive's indices as triangles. A mesh without indices is its corners in order, three at a
        /// time, where primitives of any other mode have already been skipped.
        /// </summary>
        private Tri[] Faces(int accessor, int vertices)
        {
            if (accessor < 0)
            {
                // Leftover vertices are dropped: seven vertices give two triangles, over corners 0
                // to 2 and 3 to 5.
                var plain = new Tri[vertices / 3];
                for (var t = 0; t < plain.Length; t++) plain[t] = new Tri(t * 3, t * 3 + 1, t * 3 + 2);
                return plain;
            }
            var indices = Integers(accessor);
            // Indices past the last full triple are ignored.
            var faces = new Tri[indices.Length / 3];
            for (var t = 0; t < faces.Length; t++)
            {
                var a = indices[t * 3];
                var b = indices[t * 3 + 1];
                var c = indices[t * 3 + 2];
                // Every index must name one of this primitive's vertices, or the whole asset is
                // rejected.
                if (a < 0 || b < 0 || c < 0 || a >= vertices || b >= vertices || c >= vertices)
                    throw new SceneLoadException("glTF: an index points past the end of its mesh");
                faces[t] = new Tri(a, b, c);
            }
            return faces;
        }

        private ColorDef BaseColor(int material)
        {
            var pbr = Pbr(material);
            var factor = pbr?["baseColorFactor"] as JsonArray;
            // No factor, or one with fewer than three numbers, gives opaque white.
            if (factor is null || factor.Count < 3) return new ColorDef(1, 1, 1, 1);
            // glTF factors are in linear light; the material stores the colour a person chose, in sRGB.
            return ColorDef.FromLinear(Value(factor[0], 1), Value(factor[1], 1), Value(factor[2], 1),
                factor.Count > 3 ? Value(factor[3], 1) : 1);
        }

        /// <summary>The base-colour texture a material names, registered by name, or null where it names none.</summary>
        private string? Texture(int material)
        {
            var pbr = Pbr(material);
            var reference = pbr?["baseColorTexture"] as JsonObject;
            var texture = Integer(reference, "index", -1);
            if (texture < 0) return null;
            var textures = Array("textures");
            if (texture >= textures.Count) return null;
            var source = Integer(textures[texture] as JsonObject, "source", -1);
            var images = Array("images");
            if (source < 0 || source >= images.Count) return null;
            var image = images[source] as JsonObject;
            // Any MIME type other than JPEG, including a missing one, is named with a .png
            // extension.
            var extension = Text(image, "mimeType") == "image/jpeg" ? ".jpg" : ".png";
            // Named by image index, so every material using the same image shares one entry: image
            // 2 as JPEG becomes "2.jpg".
            var name = source.ToString(CultureInfo.InvariantCulture) + extension;
            if (_images.ContainsKey(name)) return name;
            var uri = Text(image, "uri");
            if (uri is not null)
            {
                // A uri must be a base64 data URI, as for buffers; Inline throws otherwise.
                _images[name] = Inline(uri);
                return name;
            }
            var view = Integer(image, "bufferView", -1);
            if (view < 0) return null;
            // Otherwise the bytes are copied out of the named buffer view, and an image with
            // neither gives no texture.
            _images[name] = View(view);
            return name;
        }

        /// <summary>
        /// The metallic-roughness block of a material, or null for a missing index or block.
        /// </summary>
        private JsonObject? Pbr(int material)
        {
            var materials = Array("materials");
            if (material < 0 || material >= materials.Count) return null;
            return (materials[material] as JsonObject)?["pbrMetallicRoughness"] as JsonObject;
        }

        /// <summary>
        /// Reads an accessor as doubles, the requested number per element, taking the first ones of
        /// wider elements: asking for three from a VEC4 reads x, y and z of each.
        /// </summary>
        private double[] Floats(int accessor, int components)
        {
            var spec = Accessor(accessor);
            var count = Integer(spec, "count", 0);
            var type = Components(Text(spec, "type"));
            // Asking for more components than the type holds is rejected, not padded.
            if (type < components)
                throw new SceneLoadException("glTF: an attribute has too few components");
            // A missing componentType reads as 5126, which Scalar reads as a 32-bit float.
            var component = Integer(spec, "componentType", 5126);
            var normalized = spec["normalized"] is JsonValue n && n.TryGetValue<bool>(out var flag) && flag;
            // Without a bufferView the values start as zeros and only the sparse entries below
            // fill them.
            var backed = Integer(spec, "bufferView", -1) >= 0;
            var stride = 0;
            var offset = 0;
            byte[]? bytes = null;
            if (backed)
            {
                // The default stride is the packed element size, so a VEC3 of 4-byte components
                // steps 12 bytes; a byteStride on the view replaces it.
                stride = Stride(spec, type * Width(component));
                bytes = ViewOf(spec);
                offset = Integer(spec, "byteOffset", 0);
                // Only the requested components need fit inside the last element.
                Extent(count, offset, stride, components * Width(component), bytes.Length);
            }
            // The cap on unbacked accessors matters because their count is not limited by any
            // buffer.
            if (count < 0 || (long)count * components > int.MaxValue || (!backed && count > MaxVertices))
                throw new SceneLoadException("glTF: an accessor holds more values than it can");
            var values = new double[count * components];
            if (bytes is not null)
            {
                for (var i = 0; i < count; i++)
                {
                    // Positions count from the start of the copied view, so the accessor's
                    // byteOffset is relative to its view.
                    var at = offset + i * stride;
                    for (var c = 0; c < components; c++)
                        values[i * components + c] = Scalar(bytes, at + c * Width(component), component, normalized);
                }
            }
            // Sparse entries are written last, over either the buffer values or the zeros.
            Sparse(spec, values, count, components, type, component, normalized);
            return values;
        }

        /// <summary>Writes an accessor's sparse entries over what it already holds.</summary>
        private void Sparse(JsonObject spec, double[] values, int count, int components, int size,
                            int component, bool normalized)
        {
            if (spec["sparse"] is not JsonObject sparse) return;
            var changed = Integer(sparse, "count", 0);
            var indices = sparse["indices"] as JsonObject;
            var entries = sparse["values"] as JsonObject;
            if (changed <= 0 || indices is null || entries is null) return;
            // The default index type is 5125, which Scalar reads as an unsigned 32-bit number.
            var indexType = Integer(indices, "componentType", 5125);
            var indexBytes = View(Integer(indices, "bufferView", -1));
            var at = Integer(indices, "byteOffset", 0);
            var valueBytes = View(Integer(entries, "bufferView", -1));
            var more = Integer(entries, "byteOffset", 0);
            // Each sparse value element spans the accessor's full type width, even when fewer
            // components are read from it.
            var width = size * Width(component);
            for (var i = 0; i < changed; i++)
            {
                // An index of 5 with three components writes positions 15, 16 and 17 of values.
                var index = (int)Scalar(indexBytes, at + i * Width(indexType), indexType, false);
                if (index < 0 || index >= count)
                    throw new SceneLoadException("glTF: a sparse index points past the end of its accessor");
                for (var c = 0; c < components; c++)
                    values[index * components + c] = Scalar(valueBytes, more + i * width + c * Width(component),
                        component, normalized);
            }
        }

        /// <summary>
        /// Reads an index accessor as whole numbers, one per element; unlike Floats, it requires a
        /// bufferView and applies no sparse entries.
        /// </summary>
        private int[] Integers(int accessor)
        {
            var spec = Accessor(accessor);
            var count = Integer(spec, "count", 0);
            var component = Integer(spec, "componentType", 5125);
            var stride = Stride(spec, Width(component));
            var bytes = ViewOf(spec);
            var offset = Integer(spec, "byteOffset", 0);
            Extent(count, offset, stride, Width(component), bytes.Length);
            var values = new int[count];
            for (var i = 0; i < count; i++)
                values[i] = (int)Scalar(bytes, offset + i * stride, component, false);
            return values;
        }

        /// <summary>Checks that an accessor's elements all lie inside the bytes of its view.</summary>
        private static void Extent(int count, int offset, int stride, int element, int available)
        {
            if (count < 0) throw new SceneLoadException("glTF: an accessor has a negative count");
            // The last element begins at offset + (count - 1) × stride and must end inside the
            // view: count 3, stride 12 and element 12 need 36 bytes. The long product keeps the
            // check itself from overflowing.
            if (count > 0 && (offset < 0 || offset + (long)(count - 1) * stride + element > available))
                throw new SceneLoadException("glTF: an attribute reads past the end of its buffer");
        }

        /// <summary>
        /// Looks up an accessor by index, throwing for a missing index or an entry that is not an
        /// object.
        /// </summary>
        private JsonObject Accessor(int index)
        {
            var accessors = Array("accessors");
            if (index < 0 || index >= accessors.Count)
                throw new SceneLoadException("glTF: an attribute names an accessor that does not exist");
            return accessors[index] as JsonObject
                   ?? throw new SceneLoadException("glTF: an accessor is not an object");
        }

        /// <summary>
        /// Stride between elements: the view's byteStride when positive, else the packed size
        /// passed in.
        /// </summary>
        private int Stride(JsonObject accessor, int packed)
        {
            var views = Array("bufferViews");
            var view = Integer(accessor, "bufferView", -1);
            if (view < 0 || view >= views.Count) return packed;
            var declared = Integer(views[view] as JsonObject, "byteStride", 0);
            return declared > 0 ? declared : packed;
        }

        private byte[] ViewOf(JsonObject accessor) => View(Integer(accessor, "bufferView", -1));

        /// <summary>
        /// Returns a fresh copy of a buffer view's bytes after checking the view, its buffer and
        /// its range; each call copies again, even for a view already read.
        /// </summary>
        private byte[] View(int index)
        {
            var views = Array("bufferViews");
            if (index < 0 || index >= views.Count) throw new SceneLoadException("glTF: a buffer view does not exist");
            var view = views[index] as JsonObject;
            // A missing buffer index reads as buffer 0.
            var buffer = Integer(view, "buffer", 0);
            if (buffer < 0 || buffer >= _buffers.Count) throw new SceneLoadException("glTF: a buffer does not exist");
            var data = _buffers[buffer];
            var offset = Integer(view, "byteOffset", 0);
            var length = Integer(view, "byteLength", 0);
            if (offset < 0 || length < 0 || offset + length > data.Length)
                throw new SceneLoadException("glTF: a buffer view runs past the end of its buffer");
            var copy = new byte[length];
            Buffer.BlockCopy(data, offset, copy, 0, length);
            return copy;
        }

        /// <summary>
        /// Reads one component at a byte position, widening integers and floats to double and
        /// scaling normalized integers.
        /// </summary>
        private static double Scalar(byte[] bytes, int at, int component, bool normalized)
        {
            var width = Width(component);
            // Bounds are checked on every read, so a large stride or offset still cannot read
            // outside the array.
            if (at < 0 || at + width > bytes.Length)
                throw new SceneLoadException("glTF: an attribute reads past the end of its buffer");
            switch (component)
            {
                // Signed normalized values are divided by their maximum and clamped at -1: a
                // signed byte of -128 gives -1 rather than about -1.008.
                case 5120: return Norm((sbyte)bytes[at], 127, normalized);
                case 5121: return Norm(bytes[at], 255, normalized);
                case 5122: return Norm(BitConverter.ToInt16(bytes, at), 32767, normalized);
                case 5123: return Norm(BitConverter.ToUInt16(bytes, at), 65535, normalized);
                // 32-bit integers and floats ignore the normalized flag.
                case 5125: return BitConverter.ToUInt32(bytes, at);
                case 5126: return BitConverter.ToSingle(bytes, at);
                default: throw new SceneLoadException("glTF: unknown component type");
            }
        }

        /// <summary>
        /// Unsigned values are never below 0, so the clamp only affects signed ones.
        /// </summary>
        private static double Norm(double value, double scale, bool normalized)
            => normalized ? Math.Max(-1, value / scale) : value;

        /// <summary>
        /// Byte width of each component type, matching the reads in Scalar.
        /// </summary>
        private static int Width(int component) => component switch
        {
            5120 or 5121 => 1,
            5122 or 5123 => 2,
            5125 or 5126 => 4,
            _ => throw new SceneLoadException("glTF: unknown component type"),
        };

        /// <summary>
        /// Number of components per element; type names other than these, including a missing one,
        /// are rejected.
        /// </summary>
        private static int Components(string? type) => type switch
        {
            "SCALAR" => 1,
            "VEC2" => 2,
            "VEC3" => 3,
            "VEC4" => 4,
            "MAT4" => 16,
            _ => throw new SceneLoadException("glTF: unknown accessor type '" + type + "'"),
        };

        /// <summary>
        /// A missing or non-array table reads as empty, so every loop over it does nothing.
        /// </summary>
        private JsonArray Array(string key) => _root[key] as JsonArray ?? new JsonArray();

        /// <summary>
        /// Three numbers from an array, each falling back on its own; an array shorter than three
        /// gives the fallback for all of them.
        /// </summary>
        private static Vec3 Triple(JsonNode? node, double fallback)
            => node is JsonArray array && array.Count >= 3
                ? new Vec3(Value(array[0], fallback), Value(array[1], fallback), Value(array[2], fallback))
                : new Vec3(fallback, fallback, fallback);
    }
}
