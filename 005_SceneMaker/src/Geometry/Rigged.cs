/*
 * Assembles a skinned model from a parsed glTF model. Read picks one skin and builds its skeleton
 * first, because clips and sockets are read against it. It then reads the mesh, the animation
 * clips keyed by name, the sockets, and the extras of a root node. Height comes from the top of
 * the merged mesh bounds.
 */
using System;
using System.Collections.Generic;

namespace SceneMaker.Geometry
{
    // A skinned model: skeleton + skinned mesh + animation clips + sockets
    // Read once from a GltfModel; everything an avatar needs to animate from.
    public sealed class Rigged
    {
        private Rigged(RigSkeleton skeleton, RigMesh mesh,
            IReadOnlyDictionary<string, RigClip> clips, IReadOnlyList<RigSocket> sockets, IReadOnlyDictionary<string, string> extras, double height)
        {
            Skeleton = skeleton;
            Mesh = mesh;
            Clips = clips;
            Sockets = sockets;
            Extras = extras;
            Height = height;
        }

        public RigSkeleton Skeleton { get; }
        public RigMesh Mesh { get; }
        public IReadOnlyDictionary<string, RigClip> Clips { get; }
        public IReadOnlyList<RigSocket> Sockets { get; }
        public IReadOnlyDictionary<string, string> Extras { get; }
        public double Height { get; }                              // top of the mesh bounds, never below 0

        /// <summary>
        /// A null name returns null instead of reaching the dictionary lookup.
        /// </summary>
        public RigClip Clip(string name)
        {
            return name != null && Clips.TryGetValue(name, out var clip) ? clip : null;
        }

        public RigSocket Socket(string name)
        {
            foreach (var socket in Sockets)
            {
                if (string.Equals(socket.Name, name, StringComparison.Ordinal)) return socket;
            }
            return null;
        }

        /// <summary>
        /// True only when the model has a skin and at least one part references a skin index.
        /// </summary>
        public static bool Is(GltfModel model)
        {
            if (model == null || model.Skins.Count == 0) return false;
            foreach (var part in model.Parts)
            {
                if (part.Skin >= 0) return true;
            }
            return false;
        }

        public static Rigged Read(GltfModel model)
        {
            // An unrigged model yields null rather than an exception.
            if (!Is(model)) return null;
            var skin = FirstSkin(model);
            var skeleton = RigSkeleton.Read(model, model.Skins[skin]);
            var rigMesh = RigMesh.Read(model, skin);
            var clips = new Dictionary<string, RigClip>(StringComparer.Ordinal);
            foreach (var source in model.Clips)
            {
                var clip = RigClip.Read(source, skeleton);
                // When two clips share a name, the first one read is kept.
                if (clip != null && !clips.ContainsKey(clip.Name)) clips[clip.Name] = clip;
            }
            var root = RootOf(model, skeleton);
            var extras = root >= 0 ? model.Nodes[root].Extras : Gltf.EmptyExtras;
            return new Rigged(skeleton, rigMesh, clips, RigSocket.Read(model, skeleton), extras, Math.Max(0, rigMesh.Bounds.Max.Y));
        }

        /// <summary>
        /// Picks the skin of the first part whose skin index is in range. The fallback 0 is valid
        /// because Is requires at least one skin.
        /// </summary>
        static int FirstSkin(GltfModel model)
        {
            foreach (var part in model.Parts)
            {
                if (part.Skin >= 0 && part.Skin < model.Skins.Count) return part.Skin;
            }
            return 0;
        }

        // Walks up from the first bone to the nearest ancestor that carries
        // extras, or to the top of the hierarchy.
        static int RootOf(GltfModel model, RigSkeleton skeleton)
        {
            if (skeleton.Bones.Count == 0) return -1;
            var node = skeleton.Bones[0].Node;
            int parent;
            // Example: if the first bone's node 5 has parent 3 without extras, and node 3's parent
            // 1 is top-level, the walk returns 1. If the first bone is itself top-level, the loop
            // never runs and its own node is returned.
            for (var guard = 0; node >= 0 && model.Nodes[node].Parent >= 0 && guard++ < 64; node = parent)
            {
                parent = model.Nodes[node].Parent;
                if (model.Nodes[parent].Extras.Count > 0 || model.Nodes[parent].Parent < 0) return parent;
            }
            return node;
        }
    }
}
