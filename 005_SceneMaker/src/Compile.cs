using System;
using System.Collections.Generic;
using System.Linq;

namespace SceneMaker
{
    /// <summary>A whole scene lowered into world-space pieces.</summary>
    public sealed class CompiledScene
    {
        public SceneDef Source { get; }
        public CompiledEntity Root { get; }
        public IReadOnlyList<MeshInstance> Meshes { get; }
        public IReadOnlyList<CompiledLight> Lights { get; }
        public IReadOnlyList<CompiledCamera> Cameras { get; }
        public IReadOnlyList<CompiledCollider> Colliders { get; }
        public IReadOnlyList<CompiledLandmark> Landmarks { get; }
        public IReadOnlyList<CompiledFigure> Figures { get; }

        public CompiledScene(
            SceneDef source,
            CompiledEntity root,
            IReadOnlyList<MeshInstance> meshes,
            IReadOnlyList<CompiledLight> lights,
            IReadOnlyList<CompiledCamera> cameras,
            IReadOnlyList<CompiledCollider> colliders,
            IReadOnlyList<CompiledLandmark> landmarks,
            IReadOnlyList<CompiledFigure> figures)
        {
            Source = source;
            Root = root;
            Meshes = meshes;
            Lights = lights;
            Cameras = cameras;
            Colliders = colliders;
            Landmarks = landmarks;
            Figures = figures;
        }
    }

    /// <summary>One entity tree lowered under a placement handed in by the caller.</summary>
    public sealed class CompiledSubtree
    {
        public CompiledEntity Root { get; }
        public IReadOnlyList<MeshInstance> Meshes { get; }
        public IReadOnlyList<CompiledLight> Lights { get; }
        public IReadOnlyList<CompiledCamera> Cameras { get; }
        public IReadOnlyList<CompiledCollider> Colliders { get; }
        public IReadOnlyList<CompiledLandmark> Landmarks { get; }
        public IReadOnlyList<CompiledFigure> Figures { get; }

        public CompiledSubtree(
            CompiledEntity root,
            IReadOnlyList<MeshInstance> meshes,
            IReadOnlyList<CompiledLight> lights,
            IReadOnlyList<CompiledCamera> cameras,
            IReadOnlyList<CompiledCollider> colliders,
            IReadOnlyList<CompiledLandmark> landmarks,
            IReadOnlyList<CompiledFigure> figures)
        {
            Root = root;
            Meshes = meshes;
            Lights = lights;
            Cameras = cameras;
            Colliders = colliders;
            Landmarks = landmarks;
            Figures = figures;
        }
    }

    /// <summary>An entity with its world placement, its compiled children and the extras of
    /// the model it imported, if any.</summary>
    public sealed class CompiledEntity
    {
        public EntityDef Source { get; }
        public Mat4 LocalToWorld { get; }
        public IReadOnlyList<CompiledEntity> Children { get; }
        public IReadOnlyDictionary<string, string> Extras { get; }

        public CompiledEntity(
            EntityDef source,
            Mat4 localToWorld,
            IReadOnlyList<CompiledEntity> children,
            IReadOnlyDictionary<string, string> extras = null)
        {
            // Children may be empty but never null, so tree walks can iterate without a guard.
            Source = source ?? throw new ArgumentNullException(nameof(source));
            LocalToWorld = localToWorld;
            Children = children ?? throw new ArgumentNullException(nameof(children));
            // A missing extras map falls back to the shared empty map, so Extras is never null.
            Extras = extras ?? Geometry.Gltf.EmptyExtras;
        }
    }

    /// <summary>One renderable piece of a compiled scene: world-space mesh plus its material.</summary>
    public sealed class MeshInstance
    {
        public string EntityId { get; }
        public Geometry.MeshData Mesh { get; }
        public MaterialDef Material { get; }
        public Mat4 LocalToWorld { get; }
        public BillboardMode Billboard { get; }

        /// <summary>Placed by a driver node of an imported model rather than by the entity itself.</summary>
        public bool Driven { get; }
        public Bounds3 WorldBounds { get; }

        public MeshInstance(
            string entityId,
            Geometry.MeshData mesh,
            MaterialDef material,
            Mat4 localToWorld,
            BillboardMode billboard = BillboardMode.None,
            bool driven = false)
        {
            // The id is the driver node's name for driven parts and the entity's id otherwise, so
            // ids here need not be unique.
            EntityId = entityId;
            Mesh = mesh;
            Material = material;
            LocalToWorld = localToWorld;
            Billboard = billboard;
            Driven = driven;
            // Bounds come from the transformed vertices, not the transformed local box, so they
            // stay tight under rotation. A mesh with no vertices gets a zero box at the world
            // origin, not at the entity's position.
            WorldBounds = Bounds3.FromPoints(WorldPoints(mesh, localToWorld));
        }

        private static IReadOnlyList<Vec3> WorldPoints(Geometry.MeshData mesh, Mat4 localToWorld)
        {
            var points = new List<Vec3>();
            foreach (var v in mesh.Vertices) points.Add(localToWorld.TransformPoint(v));
            return points;
        }
    }

    /// <summary>An imported model that carries a rig, with its world placement.</summary>
    public sealed class CompiledFigure
    {
        public string EntityId { get; }
        public string Asset { get; }
        public Geometry.Rigged Rig { get; }
        public Mat4 LocalToWorld { get; }

        public CompiledFigure(string entityId, string asset, Geometry.Rigged rig, Mat4 localToWorld)
        {
            EntityId = entityId;
            Asset = asset;
            Rig = rig;
            LocalToWorld = localToWorld;
        }
    }

    /// <summary>A light with its world placement resolved.</summary>
    public sealed class CompiledLight
    {
        public string EntityId { get; }
        public LightDef Light { get; }
        public Mat4 LocalToWorld { get; }
        public Vec3 Position { get; }

        /// <summary>Forward direction in world space (used by spot and directional lights).</summary>
        public Vec3 Direction { get; }

        public CompiledLight(string entityId, LightDef light, Mat4 localToWorld)
        {
            EntityId = entityId;
            Light = light;
            LocalToWorld = localToWorld;
            // The world origin of the entity is the image of local (0,0,0).
            Position = localToWorld.TransformPoint(Vec3.Zero);
            // Forward is local -Z.
            Direction = (localToWorld.TransformPoint(new Vec3(0, 0, -1)) - Position);
        }
    }

    /// <summary>A camera with its world placement resolved.</summary>
    public sealed class CompiledCamera
    {
        public string EntityId { get; }
        public CameraDef Camera { get; }
        public Mat4 LocalToWorld { get; }
        public Vec3 Position { get; }

        public CompiledCamera(string entityId, CameraDef camera, Mat4 localToWorld)
        {
            EntityId = entityId;
            Camera = camera;
            LocalToWorld = localToWorld;
            Position = localToWorld.TransformPoint(Vec3.Zero);
        }
    }

    /// <summary>A named place a model asset recorded, with its world position resolved through the
    /// placement it is seen at.</summary>
    public sealed class CompiledLandmark
    {
        public string EntityId { get; }
        public string Asset { get; }
        public Geometry.Landmark Source { get; }
        public Mat4 World { get; }
        public Geometry.LandmarkKind Kind => Source.Kind;
        public string Id => Source.Id;
        public Vec3 Position => World.TransformPoint(Vec3.Zero);

        /// <summary>Which way the landmark faces: its local +Z in world space.</summary>
        public Vec3 Facing => (World.TransformPoint(new Vec3(0, 0, 1)) - Position).Normalized;
        /// <summary>
        /// The angle is in degrees about +Y, measured from +Z toward +X. Facing +Z gives 0 and
        /// facing +X gives 90.
        /// </summary>
        public double Yaw => Math.Atan2(Facing.X, Facing.Z) * 180.0 / Math.PI;

        /// <summary>The landmark's own bounds posed into world space; unset where it has none.</summary>
        public Bounds3? Bounds { get; }

        /// <summary>The posed bounds where known, else a box around the position sized by the scale.</summary>
        public Bounds3 Volume => Bounds ?? Bounds3.FromCenter(Position, Scale);

        /// <summary>
        /// The landmark's own matrix is applied first, then the entity placement, so the placement
        /// acts as the parent.
        /// </summary>
        public CompiledLandmark(string entityId, string asset, Geometry.Landmark landmark, Mat4 placement)
        {
            EntityId = entityId;
            Asset = asset;
            Source = landmark;
            World = placement * landmark.World;
            // The bounds are posed with the placement alone, so they are taken to be in asset
            // space, not landmark-local space.
            Bounds = landmark.Bounds is var b && b != null ? Transform(placement, b.Value) : (Bounds3?)null;
        }

        /// <summary>The world length of each local axis.</summary>
        public Vec3 Scale => new Vec3(
            (World.TransformPoint(new Vec3(1, 0, 0)) - Position).Length,
            (World.TransformPoint(new Vec3(0, 1, 0)) - Position).Length,
            (World.TransformPoint(new Vec3(0, 0, 1)) - Position).Length);

        /// <summary>
        /// All eight corners are transformed and re-boxed, because a rotation can move any corner
        /// to the extreme. Bits 0, 1 and 2 of i choose Max over Min on X, Y and Z.
        /// </summary>
        private static Bounds3 Transform(Mat4 m, Bounds3 b)
        {
            var points = new List<Vec3>(8);
            for (var i = 0; i < 8; i++)
                points.Add(m.TransformPoint(new Vec3(
                    (i & 1) == 0 ? b.Min.X : b.Max.X,
                    (i & 2) == 0 ? b.Min.Y : b.Max.Y,
                    (i & 4) == 0 ? b.Min.Z : b.Max.Z)));
            return Bounds3.FromPoints(points);
        }
    }

    /// <summary>
    /// A collision volume placed in the world; a mesh collider refers to the compiled
    /// MeshInstance it was built from by index.
    /// </summary>
    public sealed class CompiledCollider
    {
        public string EntityId { get; }
        public ColliderDef Collider { get; }
        public Mat4 LocalToWorld { get; }
        public int MeshIndex { get; }
        public Vec3 WorldCenter { get; }

        /// <summary>
        /// meshIndex is the index of the first mesh the entity added, or -1 when it added none.
        /// </summary>
        public CompiledCollider(string entityId, ColliderDef collider, Mat4 localToWorld, int meshIndex)
        {
            EntityId = entityId;
            Collider = collider;
            LocalToWorld = localToWorld;
            MeshIndex = meshIndex;
            // The collider's local center is carried into world space by the owning entity's
            // matrix.
            WorldCenter = localToWorld.TransformPoint(collider.Center);
        }
    }

    /// <summary>
    /// Swaps a material's texture for the image a binder picks for it.
    /// </summary>
    public static class DynamicMaterial
    {
        public static MaterialDef Resolve(MaterialDef material, Func<string, string> bind)
        {
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (bind == null) throw new ArgumentNullException(nameof(bind));
            // A material with no texture is returned unchanged, and the binder is never called.
            if (material.Texture == null) return material;

            var image = bind(material.Texture);
            // The comparison is by reference, so a binder that returns the same string instance
            // keeps the original object. An equal but distinct string still yields a copy.
            return ReferenceEquals(image, material.Texture)
                ? material
                // Same colour, roughness and metallic; only the texture swapped.
                : new MaterialDef(
                    material.Color, material.Emissive, image, material.Roughness,
                    material.Metallic, material.Shader, material.Parameters);
        }
    }
}
