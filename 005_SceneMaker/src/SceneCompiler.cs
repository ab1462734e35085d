/*
 * Lowers a parsed scene, or one entity tree, into world-space pieces by walking entities
 * depth-first and putting each local transform under its parent's world matrix. Compile starts at
 * the scene root with the identity, while CompileSubtree starts at a placement and material table
 * handed in by the caller. Both create fresh output lists and an id set and pass them to
 * CompileEntity, which appends as it recurses, so every list comes out in pre-order: an entity's
 * own meshes, lights, cameras and colliders come before its children's. Model geometry is fetched
 * through a caller-supplied function from asset name to loaded model; other geometry goes to the
 * primitive mesher.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SceneMaker
{
    /// <summary>
    /// Lowers a parsed SceneDef document into a renderable model: resolves the entity
    /// hierarchy into world-space meshes, lights, cameras, and colliders.
    /// SceneDef -> Compiled scene.
    /// </summary>
    public static class SceneCompiler
    {
        // Separates the asset from the image name in a packed texture reference.
        public const char ImageMark = '@';

        /// <summary>
        /// Walk the entity tree, build world meshes and resolve lights, cameras,
        /// colliders, landmarks and rigged figures.
        /// </summary>
        public static CompiledScene Compile(
            SceneDef scene,
            Func<string, Geometry.GltfModel> models = null)
        {
            if (scene == null) throw new ArgumentNullException(nameof(scene));

            // One set serves the whole walk, so ids must be unique across the tree, not just among
            // siblings; the comparison is ordinal, so ids that differ only in case are distinct.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var meshes = new List<MeshInstance>();
            var lights = new List<CompiledLight>();
            var cameras = new List<CompiledCamera>();
            var colliders = new List<CompiledCollider>();
            var landmarks = new List<CompiledLandmark>();
            var figures = new List<CompiledFigure>();
            // The root's parent is the identity, so the root's world matrix is its own local
            // transform.
            var root = CompileEntity(scene.Materials, models, scene.Root, Mat4.Identity, ids, meshes, lights, cameras, colliders, landmarks, figures);
            return new CompiledScene(scene, root, meshes, lights, cameras, colliders, landmarks, figures);
        }

        /// <summary>
        /// One entity tree lowered under a world placement handed in by the caller.
        /// </summary>
        public static CompiledSubtree CompileSubtree(
            EntityDef entity,
            Mat4 placement,
            IReadOnlyDictionary<string, MaterialDef> materials,
            Func<string, Geometry.GltfModel> models = null)
        {
            // A fresh set here means ids are checked only within this subtree, not against any
            // scene it is later placed in.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var meshes = new List<MeshInstance>();
            var lights = new List<CompiledLight>();
            var cameras = new List<CompiledCamera>();
            var colliders = new List<CompiledCollider>();
            var landmarks = new List<CompiledLandmark>();
            var figures = new List<CompiledFigure>();
            // placement acts as the root's parent matrix, so everything below lands where the
            // caller put it.
            var root = CompileEntity(materials, models, entity, placement, ids, meshes, lights, cameras, colliders, landmarks, figures);
            return new CompiledSubtree(root, meshes, lights, cameras, colliders, landmarks, figures);
        }

        private static CompiledEntity CompileEntity(
            IReadOnlyDictionary<string, MaterialDef> materials,
            Func<string, Geometry.GltfModel> models,
            EntityDef entity,
            Mat4 parent,
            HashSet<string> ids,
            List<MeshInstance> meshes,
            List<CompiledLight> lights,
            List<CompiledCamera> cameras,
            List<CompiledCollider> colliders,
            List<CompiledLandmark> landmarks,
            List<CompiledFigure> figures)
        {
            // The id checks run first, so a bad entity throws before any of its pieces reach the
            // shared lists.
            if (entity.Id.Length == 0)
                throw new SceneCompileException("entity id cannot be empty");
            if (!ids.Add(entity.Id))
                throw new SceneCompileException("duplicate entity id '" + entity.Id + "'");

            // The local transform acts first, then the parent's, so world matrices accumulate from
            // the root down.
            var world = parent * Mat4.FromTransform(entity.Transform);
            // -1 means this entity produced no mesh; a mesh collider then fails below.
            var meshIndex = -1;
            IReadOnlyDictionary<string, string> extras = Geometry.Gltf.EmptyExtras;

            if (entity.Geometry != null && entity.Geometry.Kind == GeometryKind.Model)
            {
                // A material named on the entity overrides every part's own; without one each part
                // gets a material built from its colour and packed texture.
                var material = entity.Material != null ? ResolveMaterial(materials, entity.Material) : null;
                // The index the entity's first mesh will get, taken before adding; a mesh collider
                // points at it.
                meshIndex = meshes.Count;
                var asset = ModelAsset(entity.Geometry);
                var model = ResolveModel(asset, models);
                foreach (var part in Imported(entity.Geometry, model))
                {
                    // A part with a driver name is placed by that node: its mesh is tagged with
                    // the driver's name instead of the entity id and posed by world * DriverWorld.
                    var driven = part.Driver.Length > 0;
                    meshes.Add(new MeshInstance(
                        driven ? part.Driver : entity.Id,
                        part.Mesh,
                        material ?? new MaterialDef(part.Color, null, Packed(asset, part.Texture), 0.8, 0.0, null, null),
                        driven ? world * part.DriverWorld : world,
                        entity.Billboard,
                        driven));
                }
                // If the part filter or the skipping left nothing, the index would point at a
                // later entity's mesh, so it is reset.
                if (meshes.Count == meshIndex) meshIndex = -1;

                // Extras, landmarks and rig come from the whole model even when the part argument
                // narrows the meshes.
                extras = model.RootExtras;
                // Each landmark is posed under this entity's world matrix, so it moves with the
                // entity.
                foreach (var landmark in Geometry.LandmarkSet.Read(model).All)
                    landmarks.Add(new CompiledLandmark(entity.Id, asset, landmark, world));
                if (model.Rig != null)
                    figures.Add(new CompiledFigure(entity.Id, asset, model.Rig, world));
            }
            else if (entity.Geometry != null)
            {
                // Non-model geometry yields a single mesh; ResolveMaterial gives the default
                // material when the entity names none.
                var mesh = Geometry.PrimitiveMesher.Build(entity.Geometry);
                meshIndex = meshes.Count;
                meshes.Add(new MeshInstance(entity.Id, mesh, ResolveMaterial(materials, entity.Material), world, entity.Billboard, false));
            }

            if (entity.Light != null)
                lights.Add(new CompiledLight(entity.Id, entity.Light, world));

            if (entity.Camera != null)
                cameras.Add(new CompiledCamera(entity.Id, entity.Camera, world));

            // A collider of kind None counts as no collider.
            if (entity.Collider != null && entity.Collider.Kind != ColliderKind.None)
            {
                // Only this entity's own mesh counts; geometry on a child does not satisfy a mesh
                // collider.
                if (entity.Collider.Kind == ColliderKind.Mesh && meshIndex < 0)
                    throw new SceneCompileException("mesh collider on '" + entity.Id + "' needs geometry");
                colliders.Add(new CompiledCollider(entity.Id, entity.Collider, world, meshIndex));
            }

            var children = new List<CompiledEntity>();
            // Children recurse with this entity's world matrix as their parent, after this
            // entity's own entries are added, which gives the pre-order lists.
            foreach (var child in entity.Children)
                children.Add(CompileEntity(materials, models, child, world, ids, meshes, lights, cameras, colliders, landmarks, figures));

            return new CompiledEntity(entity, world, children, extras);
        }

        /// <summary>The asset a model geometry names, or empty for any other geometry.</summary>
        public static string ModelAsset(GeometryDef geometry)
        {
            // Null geometry, non-model geometry and a missing or non-string asset all give empty;
            // ResolveModel turns empty into an error.
            if (geometry == null || geometry.Kind != GeometryKind.Model) return "";
            return Text(geometry.Args, "asset");
        }

        /// <summary>The unskinned, renderable parts of a model, narrowed to one named part if asked.</summary>
        private static IEnumerable<Geometry.GltfPart> Imported(GeometryDef geometry, Geometry.GltfModel model)
        {
            // An empty part name means no narrowing.
            var part = Text(geometry.Args, "part");
            // Runs lazily, one part per step of the caller's loop.
            foreach (var piece in model.Parts)
            {
                // Skinned pieces and names the landmark rules mark as not renderable are left out.
                if (piece.Skin >= 0 || !Geometry.Landmarks.IsRenderable(piece.Name)) continue;
                // Ordinal, so the part name must match case exactly.
                if (part.Length > 0 && !string.Equals(piece.Name, part, StringComparison.Ordinal)) continue;
                yield return piece;
            }
        }

        private static Geometry.GltfModel ResolveModel(string asset, Func<string, Geometry.GltfModel> models)
        {
            // Checked in this order, so an empty asset is reported even when no reader was given.
            if (asset.Length == 0)
                throw new SceneCompileException("model geometry needs an asset");
            if (models == null)
                throw new SceneCompileException("model geometry needs an asset reader to resolve '" + asset + "'");
            // A reader that returns null for a name is reported as an unknown asset.
            return models(asset) ?? throw new SceneCompileException("unknown model asset '" + asset + "'");
        }

        /// <summary>An image inside an asset as one texture reference, or null when there is no image.</summary>
        public static string Packed(string asset, string image)
        {
            // A null or empty image gives a null reference, so the built material has no texture.
            if (string.IsNullOrEmpty(image)) return null;
            // An asset "stone" with image "moss" packs to "stone@moss".
            return asset + ImageMark + image;
        }

        private static string Text(IReadOnlyDictionary<string, SceneValue> args, string key)
        {
            // A missing table, missing key or non-string value all read as empty, so callers
            // cannot tell them apart.
            if (args == null || !args.TryGetValue(key, out var value)) return "";
            if (value.Kind != SceneValueKind.String) return "";
            return value.AsString;
        }

        private static MaterialDef ResolveMaterial(IReadOnlyDictionary<string, MaterialDef> materials, MaterialSlot slot)
        {
            // No slot at all gives the default material.
            if (slot == null) return MaterialDef.Default;
            // An inline material wins over a reference.
            if (slot.Inline != null) return slot.Inline;
            if (slot.Reference != null && materials.TryGetValue(slot.Reference, out var named)) return named;
            // Reached for an unknown name and also when the slot has neither inline nor reference,
            // in which case the quoted name in the message is empty.
            throw new SceneCompileException("unknown material '" + slot.Reference + "'");
        }
    }
}
