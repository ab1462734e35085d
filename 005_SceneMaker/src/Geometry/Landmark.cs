using System;
using System.Collections.Generic;
using System.Globalization;

namespace SceneMaker.Geometry
{
    // One thing an asset says about itself: a node by an agreed name.
    // Its world matrix is the point.
    public sealed class Landmark
    {
        public Landmark(LandmarkKind kind, string id, string node, int index, string parent, Mat4 world,
            IReadOnlyDictionary<string, string> extras, Bounds3? bounds,
            GltfCamera lens = null, GltfLight lamp = null)
        {
            Kind = kind;
            Id = id;
            Node = node;
            Index = index;
            // A missing parent becomes "", matching the "not fastened" case from LandmarkSet.Read.
            Parent = parent ?? "";
            World = world;
            Extras = extras ?? Gltf.EmptyExtras;
            Bounds = bounds;
            Lens = lens;
            Lamp = lamp;
        }

        public LandmarkKind Kind { get; }
        public string Id { get; }

        // The full node name.
        public string Node { get; }
        public int Index { get; }

        // The hinge this one is fastened to -- its parent node, when that
        // parent is named hinge_... -- or "" otherwise.
        public string Parent { get; }
        public Mat4 World { get; }
        public IReadOnlyDictionary<string, string> Extras { get; }

        // The union of the mesh parts carrying this node's name, in the
        // file's own metres, or null when no part does.
        public Bounds3? Bounds { get; }

        // Position, facing, up and scale as the world matrix carries them,
        // and the facing's yaw in degrees.
        public Vec3 Position => World.TransformPoint(Vec3.Zero);
        /// <summary>
        /// Facing is the local +Z axis carried into world space. A zero scale on that axis gives a
        /// zero-length vector to Normalized.
        /// </summary>
        public Vec3 Facing => (World.TransformPoint(new Vec3(0, 0, 1)) - Position).Normalized;
        public Vec3 Up => (World.TransformPoint(new Vec3(0, 1, 0)) - Position).Normalized;
        public Vec3 Scale => new Vec3(
            (World.TransformPoint(new Vec3(1, 0, 0)) - Position).Length,
            (World.TransformPoint(new Vec3(0, 1, 0)) - Position).Length,
            (World.TransformPoint(new Vec3(0, 0, 1)) - Position).Length);
        /// <summary>
        /// With no mesh bounds, the landmark's scale stands in for its extent around its position.
        /// </summary>
        public Bounds3 Volume => Bounds ?? Bounds3.FromCenter(Position, Scale);
        public double Yaw
        {
            get
            {
                var f = Facing;
                // Yaw is measured from +Z toward +X. Facing (1,0,0) gives 90 and (0,0,-1) gives
                // 180.
                return Math.Atan2(f.X, f.Z) * 180.0 / Math.PI;
            }
        }

        // The camera or light the node carries, or null.
        public GltfCamera Lens { get; }
        public GltfLight Lamp { get; }

        public string Text(string key) => Extras.TryGetValue(key, out var v) ? v : null;
        public string Text(string key, string fallback) => Extras.TryGetValue(key, out var v) ? v : fallback;

        public double Number(string key, double fallback)
        {
            if (!Extras.TryGetValue(key, out var v)) return fallback;
            // Numbers parse in the invariant culture, so "1.5" reads the same under any locale.
            // Text that is not a number falls back.
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;
        }

        public bool Flag(string key, bool fallback = false)
        {
            if (!Extras.TryGetValue(key, out var v)) return fallback;
            // Only "true" (any case) or "1" counts as set. Any other value present, even "yes",
            // reads false and ignores the fallback.
            return string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || v == "1";
        }
    }

    // Every named contract node in a model, classified once.
    public sealed class LandmarkSet
    {
        private readonly Dictionary<LandmarkKind, List<Landmark>> _byKind = new Dictionary<LandmarkKind, List<Landmark>>();
        private readonly Dictionary<string, Landmark> _byId = new Dictionary<string, Landmark>(StringComparer.Ordinal);

        private LandmarkSet(IReadOnlyList<Landmark> all)
        {
            All = all;
            foreach (var l in all)
            {
                // Each kind's list keeps the file's node order.
                if (!_byKind.TryGetValue(l.Kind, out var list)) _byKind[l.Kind] = list = new List<Landmark>();
                list.Add(l);
                var key = Key(l.Kind, l.Id);
                // On a duplicate id within a kind, the first node in file order wins the lookup.
                // Later ones stay in All and Of.
                if (!_byId.ContainsKey(key)) _byId[key] = l;
            }
        }

        public IReadOnlyList<Landmark> All { get; }

        public IReadOnlyList<Landmark> Of(LandmarkKind kind) =>
            _byKind.TryGetValue(kind, out var list) ? list : (IReadOnlyList<Landmark>)None;

        public Landmark Find(LandmarkKind kind, string id) =>
            _byId.TryGetValue(Key(kind, id), out var l) ? l : null;

        // Ids are looked up per kind.
        public bool Has(LandmarkKind kind, string id) => Find(kind, id) != null;

        /// <summary>
        /// The kind is part of the key, so seat_a and col_a do not collide.
        /// </summary>
        private static string Key(LandmarkKind kind, string id) => kind + ":" + id;

        // Duplicate ids within one kind, each reported once.
        public IEnumerable<string> Duplicates()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var reported = new HashSet<string>(StringComparer.Ordinal);
            foreach (var l in All)
            {
                var key = Key(l.Kind, l.Id);
                // A key is reported on its second appearance only; later repeats are dropped by
                // the reported set. The name returned is the repeating node's.
                if (!seen.Add(key) && reported.Add(key))
                    yield return l.Node;
            }
        }

        public static LandmarkSet Read(GltfModel model)
        {
            // Only the model is checked; a model with null Nodes, Cameras or Lights would fail
            // further on.
            if (model == null) throw new ArgumentNullException(nameof(model));
            var list = new List<Landmark>();
            for (int i = 0; i < model.Nodes.Count; i++)
            {
                var node = model.Nodes[i];
                // Nodes whose names carry no contract prefix are skipped, so Index keeps the
                // node's position in the model rather than in this list.
                if (!Landmarks.Classify(node.Name, out var kind, out var id)) continue;
                // A node counts as fastened only when its parent is a
                // hinge_ landmark.
                string parent = node.Parent >= 0 && node.Parent < model.Nodes.Count
                    && Landmarks.Classify(model.Nodes[node.Parent].Name, out var parentKind, out _)
                    && parentKind == LandmarkKind.Hinge
                    ? model.Nodes[node.Parent].Name : "";
                list.Add(new Landmark(kind, id, node.Name, i, parent, model.World(i), node.Extras,
                    Extent(model, node.Name),
                    At(model.Cameras, node.Camera), At(model.Lights, node.Light)));
            }
            return new LandmarkSet(list);
        }

        private static T At<T>(IReadOnlyList<T> list, int index) where T : class =>
            index < 0 || index >= list.Count ? null : list[index];

        // The union of every mesh part named after one node, in its own metres.
        private static Bounds3? Extent(GltfModel model, string node)
        {
            bool any = false;
            var lo = Vec3.Zero; var hi = Vec3.Zero;
            foreach (var part in model.Parts)
            {
                // Parts are matched to the node by exact name, and parts with no vertices are
                // skipped.
                if (part.Name != node || part.Mesh.Vertices.Count == 0) continue;
                var b = part.Mesh.Bounds;

                // A part with a driver is measured where the driver's world
                // carries it.
                if (part.Driver.Length > 0)
                {
                    var moved = new List<Vec3>(part.Mesh.Vertices.Count);
                    // Skinned vertices are carried into world space through the driver's matrix
                    // before they are measured. Undriven parts keep their own mesh bounds.
                    foreach (var v in part.Mesh.Vertices) moved.Add(part.DriverWorld.TransformPoint(v));
                    b = Bounds3.FromPoints(moved);
                }

                // The first part seeds the range, so the zero start values never widen it.
                lo = !any ? b.Min : Vec3.Min(lo, b.Min);
                hi = !any ? b.Max : Vec3.Max(hi, b.Max);
                any = true;
            }
            return any ? (Bounds3?)new Bounds3(lo, hi) : null;
        }

        private static readonly IReadOnlyList<Landmark> None = new Landmark[0];
    }
}
