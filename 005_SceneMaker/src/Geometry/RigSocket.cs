using System;
using System.Collections.Generic;

namespace SceneMaker.Geometry
{
    /// <summary>
    /// Named attachment point of a rig: a socket or a grip, anchored to a
    /// skeleton bone. Sockets and grips are found through the landmark
    /// naming convention (<see cref="Landmarks"/>).
    /// </summary>
    public sealed class RigSocket
    {
        public RigSocket(string name, int bone, Mat4 local)
        {
            Name = name;
            Bone = bone;
            Local = local;
        }

        public string Name { get; }
        /// <summary>Index into the skeleton's bones; -1 when no bone anchors
        /// the socket.</summary>
        public int Bone { get; }
        /// <summary>Transform in the named bone's space. Without a bone it is
        /// the node's world matrix.</summary>
        public Mat4 Local { get; }

        /// <summary>
        /// Grips and sockets declared on the document's nodes. The nearest
        /// bone among the node and its ancestors anchors each one; every grip
        /// is named "grip".
        /// </summary>
        public static IReadOnlyList<RigSocket> Read(GltfModel model, RigSkeleton skeleton)
        {
            var boneByNode = new Dictionary<int, int>();
            // A node listed by several bones maps to the last one.
            for (int b = 0; b < skeleton.Bones.Count; b++) boneByNode[skeleton.Bones[b].Node] = b;

            var sockets = new List<RigSocket>();
            for (int n = 0; n < model.Nodes.Count; n++)
            {
                LandmarkKind kind;
                string id;
                // Nodes whose names do not classify as landmarks are skipped.
                if (!Landmarks.Classify(model.Nodes[n].Name, out kind, out id)) continue;
                if (kind != LandmarkKind.Socket && kind != LandmarkKind.Grip) continue;

                // Compose up to the anchoring bone; a socket without one
                // keeps its world transform.
                Mat4 local = Mat4.Identity;
                int bone = -1;
                // Caps the ancestor walk at 65 steps so a parent cycle cannot loop forever.
                int guard = 0;
                // The walk stops at a negative parent, meaning the root was reached without a
                // bone.
                for (int at = n; at >= 0 && guard++ <= 64; at = model.Nodes[at].Parent)
                {
                    // The anchoring bone's own transform is not composed, so local stays relative
                    // to that bone's space.
                    if (boneByNode.TryGetValue(at, out bone)) break;
                    local = model.Nodes[at].Local * local;
                    // TryGetValue writes zero on a miss, so bone is reset to keep -1 meaning
                    // unanchored.
                    bone = -1;
                }
                // With no bone found, the partly composed chain is replaced by the node's full
                // world matrix.
                if (bone < 0) { bone = -1; local = model.World(n); }
                // Grips all share the name "grip", so several grips cannot be told apart by name.
                sockets.Add(new RigSocket(kind == LandmarkKind.Grip ? "grip" : id, bone, local));
            }
            return sockets;
        }
    }
}
