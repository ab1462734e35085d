using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;

namespace SceneMaker.Geometry
{
    // The geometry one mesh part carries: its triangles, normals, colour,
    // texture, skinning and morph targets.
    public sealed class GltfPart
    {
        public GltfPart(string name, MeshData mesh, IReadOnlyList<Vec3> normals,
            ColorDef color, string texture, int skin, double[] joints, double[] weights,
            IReadOnlyList<GltfMorph> morphs, string driver, Mat4 driverWorld)
        {
            Name = name ?? "";
            Mesh = mesh;
            Normals = normals;
            Color = color;
            Texture = texture;
            // A skin index is kept only when both joint and weight arrays are present, so a part
            // with a skin but no weights is treated as unskinned.
            Skin = joints == null || weights == null ? -1 : skin;
            Joints = joints;
            Weights = weights;
            // A missing morph list becomes an empty one, so callers can iterate Morphs without a
            // null check.
            Morphs = morphs ?? Array.Empty<GltfMorph>();
            // A missing driver becomes "", which LandmarkSet.Extent reads as "no driver" by
            // checking the length.
            Driver = driver ?? "";
            DriverWorld = driverWorld;
        }

        public string Name { get; }
        public MeshData Mesh { get; }
        public IReadOnlyList<Vec3> Normals { get; }
        public ColorDef Color { get; }

        // The base-colour texture's name. Names, not bytes: the bytes stay
        // in the model's images.
        public string Texture { get; }
        public IReadOnlyList<GltfMorph> Morphs { get; }

        // The node a skinned mesh is weighted to, with its world matrix, or
        // "" when there is none.
        public string Driver { get; }
        public Mat4 DriverWorld { get; }

        // The index into GltfModel.Skins this mesh is bound to, -1 when it
        // carries no joints or no weights.
        public int Skin { get; }
        /// <summary>
        /// Joints and Weights are null on an unskinned part; Skin is then -1.
        /// </summary>
        public double[] Joints { get; }
        public double[] Weights { get; }
    }

    // The offsets that change a shape in place: its points and the normals
    // that lean over with them. Parallel to the part's own vertices.
    public sealed class GltfMorph
    {
        public GltfMorph(string name, IReadOnlyList<Vec3> positions,
            IReadOnlyList<Vec3> normals)
        {
            Name = name; Positions = positions; Normals = normals;
        }

        public string Name { get; }
        public IReadOnlyList<Vec3> Positions { get; }
        public IReadOnlyList<Vec3> Normals { get; }
    }

    // One node of the asset's own tree. Local is the node's transform; the
    // translation, rotation and scale are also kept apart. Extras are the
    // node's extras from the JSON.
    public sealed class GltfNode
    {
        public GltfNode(string name, int parent, Mat4 local,
            Vec3 translation, Quat rotation, Vec3 scale,
            IReadOnlyDictionary<string, string> extras, int camera, int light)
        {
            Name = name; Parent = parent; Local = local;
            Translation = translation; Rotation = rotation; Scale = scale;
            // A missing extras map becomes the shared empty map, so Extras is never null.
            Extras = extras ?? Gltf.EmptyExtras;
            Camera = camera; Light = light;
        }

        public string Name { get; }
        public int Parent { get; }
        public Mat4 Local { get; }
        public Vec3 Translation { get; }
        public Quat Rotation { get; }
        public Vec3 Scale { get; }
        public IReadOnlyDictionary<string, string> Extras { get; }

        // The index into the document's cameras and lights, -1 where a node
        // stands alone.
        public int Camera { get; }
        public int Light { get; }
    }

    // A named point of view the asset carries on one of its nodes.
    public sealed class GltfCamera
    {
        public GltfCamera(string name, string kind, double yfov, double near, double far)
        {
            Name = name; Kind = kind; Yfov = yfov; Near = near; Far = far;
        }

        public string Name { get; }

        // "perspective" or "orthographic", as the source document named it.
        public string Kind { get; }

        // The vertical field of view, in radians, for a perspective view.
        public double Yfov { get; }
        public double Near { get; }
        public double Far { get; }
    }

    // A light an asset carries on one of its nodes. Kind is glTF's own
    // "point", "spot", or "directional"; Color is linear RGB, and the two
    // cone angles are a spot's own, in radians.
    public sealed class GltfLight
    {
        public GltfLight(string name, string kind, Vec3 color, double intensity,
            double range, double innerCone, double outerCone)
        {
            Name = name; Kind = kind; Color = color; Intensity = intensity;
            Range = range; InnerCone = innerCone; OuterCone = outerCone;
        }

        public string Name { get; }
        public string Kind { get; }
        public Vec3 Color { get; }
        public double Intensity { get; }
        public double Range { get; }
        public double InnerCone { get; }
        public double OuterCone { get; }
    }

    // A skeleton: the nodes a skin names as joints, in order, and the inverse
    // of each one's bind-pose world.
    public sealed class GltfSkin
    {
        public GltfSkin(string name, int[] joints, Mat4[] inverseBind)
        {
            Name = name; Joints = joints; InverseBind = inverseBind;
        }

        public string Name { get; }
        public IReadOnlyList<int> Joints { get; }
        public IReadOnlyList<Mat4> InverseBind { get; }
    }

    // One keyframed stretch of motion on one node: key times and the
    // values at them, under an interpolation.
    public sealed class GltfChannel
    {
        public GltfChannel(int node, string path, double[] times, double[] values, string interpolation)
        {
            Node = node; Path = path; Times = times; Values = values; Interpolation = interpolation;
        }

        public int Node { get; }

        // The animated property, as glTF names it.
        public string Path { get; }
        public IReadOnlyList<double> Times { get; }
        public IReadOnlyList<double> Values { get; }
        public string Interpolation { get; }
    }

    // One named motion the asset carries: its channels and how long it runs.
    public sealed class GltfClip
    {
        public GltfClip(string name, double duration, IReadOnlyList<GltfChannel> channels,
            IReadOnlyDictionary<string, string> extras)
        {
            Name = name; Duration = duration; Channels = channels;
            // A missing extras map becomes the shared empty map, as on nodes.
            Extras = extras ?? Gltf.EmptyExtras;
        }

        public string Name { get; }
        public double Duration { get; }
        public IReadOnlyList<GltfChannel> Channels { get; }

        // The clip's own extras, when the asset names any.
        public IReadOnlyDictionary<string, string> Extras { get; }
    }

    // What a glTF asset carries. No scale, and no axis swap: the caller
    // brings its own.
    public sealed class GltfModel
    {
        /// <summary>
        /// _rigRead is tracked apart from _rig, so a rig that reads as null is still read only
        /// once.
        /// </summary>
        private Rigged _rig;
        private bool _rigRead;

        public GltfModel(IReadOnlyList<GltfPart> parts, IReadOnlyDictionary<string, byte[]> images,
            IReadOnlyList<GltfNode> nodes, IReadOnlyList<GltfSkin> skins,
            IReadOnlyList<GltfClip> clips, IReadOnlyList<GltfCamera> cameras,
            IReadOnlyList<GltfLight> lights)
        {
            Parts = parts; Images = images; Nodes = nodes; Skins = skins; Clips = clips;
            Cameras = cameras; Lights = lights;
        }

        public IReadOnlyList<GltfPart> Parts { get; }

        // Image name to the image's own bytes.
        public IReadOnlyDictionary<string, byte[]> Images { get; }
        public IReadOnlyList<GltfNode> Nodes { get; }
        public IReadOnlyList<GltfSkin> Skins { get; }
        public IReadOnlyList<GltfClip> Clips { get; }
        public IReadOnlyList<GltfCamera> Cameras { get; }
        public IReadOnlyList<GltfLight> Lights { get; }

        // How many nodes carry no parent.
        public int RootCount
        {
            get
            {
                int n = 0;
                // Any negative parent counts as a root, not just -1.
                foreach (var node in Nodes) if (node.Parent < 0) n++;
                return n;
            }
        }

        // The extras of the asset's single root. Empty when there is not
        // exactly one root, or the one there is declares nothing.
        public IReadOnlyDictionary<string, string> RootExtras
        {
            get
            {
                GltfNode root = null;
                foreach (var node in Nodes)
                {
                    if (node.Parent >= 0) continue;
                    // A second root ends the search at once, so a forest reads as having no root
                    // extras.
                    if (root != null) return Gltf.EmptyExtras;   // more than one root
                    root = node;
                }
                return root?.Extras ?? Gltf.EmptyExtras;
            }
        }

        // The model's rig, read once on first use.
        public Rigged Rig
        {
            get
            {
                // The first read is cached without a lock, so two threads reading at the same time
                // may each call Rigged.Read.
                if (!_rigRead) { _rig = Rigged.Read(this); _rigRead = true; }
                return _rig;
            }
        }

        // A node's own world matrix: every ancestor's local, in order.
        public Mat4 World(int node)
        {
            // An out-of-range node reads as identity rather than throwing.
            if (node < 0 || node >= Nodes.Count) return Mat4.Identity;
            // Hierarchies are shallow; the cap only guards a malformed cycle.
            var chain = new List<Mat4>();
            // The chain is capped at 65 links, so a parent cycle ends instead of looping forever;
            // the matrix it then yields is partial.
            for (int n = node; n >= 0 && chain.Count <= 64; n = Nodes[n].Parent)
            {
                // A parent index past the end stops the climb, leaving the world built from the
                // links read so far.
                if (n >= Nodes.Count) break;
                chain.Add(Nodes[n].Local);
            }
            var m = Mat4.Identity;
            // The chain runs leaf to root, so it is multiplied in reverse: root first, leaf last.
            for (int i = chain.Count - 1; i >= 0; i--) m = m * chain[i];
            return m;
        }
    }
}
