/*
 * Builds the bone hierarchy for one skin. Read collects the skin's joint nodes and their
 * ancestors, then orders them by a depth-first walk from the root nodes, so a parent's bone index
 * is lower than its children's. It maps each skin joint to its bone. It also finds a few named
 * bones by matching lower-cased names against candidate lists, leaving −1 where nothing matches.
 */
using System;
using System.Collections.Generic;

namespace SceneMaker.Geometry
{
    public sealed class RigSkeleton
    {
        private RigSkeleton(IReadOnlyList<RigBone> bones, IReadOnlyList<int> joints, int hips, int spine, int chest, int neck, int head, int eyeL, int eyeR, int jaw)
        {
            Bones = bones;
            Joints = joints;
            Hips = hips;
            Spine = spine;
            Chest = chest;
            Neck = neck;
            Head = head;
            EyeL = eyeL;
            EyeR = eyeR;
            Jaw = jaw;
        }

        public IReadOnlyList<RigBone> Bones { get; }
        public IReadOnlyList<int> Joints { get; }   // bone index per skin joint, -1 if none
        public int Hips { get; }
        public int Spine { get; }
        public int Chest { get; }
        public int Neck { get; }
        public int Head { get; }
        public int EyeL { get; }
        public int EyeR { get; }
        public int Jaw { get; }

        // Bones are the skin's joints and all their ancestors, ordered depth-first from the roots
        public static RigSkeleton Read(GltfModel model, GltfSkin skin)
        {
            var nodes = model.Nodes;
            var wanted = new HashSet<int>();
            foreach (var joint in skin.Joints)
            {
                // guard caps each upward walk at about 65 nodes, so a parent cycle cannot loop
                // forever.
                var guard = 0;
                for (var current = joint; current >= 0 && current < nodes.Count && guard++ <= 64; current = nodes[current].Parent)
                {
                    // Stopping at a node already added keeps shared ancestors from being walked
                    // again.
                    if (!wanted.Add(current)) break;
                }
            }
            var order = new List<int>();
            var boneOf = new Dictionary<int, int>();
            // A node gets its bone index before its children do, and the walk stops at any node
            // not wanted. Children are found by scanning every node for a matching Parent.
            void Visit(int nodeIndex, int depth)
            {
                if (depth > 64 || !wanted.Contains(nodeIndex)) return;
                boneOf[nodeIndex] = order.Count;
                order.Add(nodeIndex);
                for (var child = 0; child < nodes.Count; child++)
                {
                    if (nodes[child].Parent == nodeIndex) Visit(child, depth + 1);
                }
            }
            for (var i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Parent < 0) Visit(i, 0);
            }
            var jointOf = new Dictionary<int, int>();
            for (var i = 0; i < skin.Joints.Count; i++) jointOf[skin.Joints[i]] = i;
            var bones = new List<RigBone>(order.Count);
            foreach (var index in order)
            {
                var source = nodes[index];
                // The parent's bone index, or −1 when the node has no parent among the bones.
                var parent = source.Parent >= 0 && boneOf.TryGetValue(source.Parent, out var parentBone) ? parentBone : -1;
                var jointIndex = jointOf.TryGetValue(index, out var found) ? found : -1;
                // Bones that are only ancestors, not skin joints, get joint −1 and the identity
                // inverse bind.
                bones.Add(new RigBone(source.Name, index, parent, source.Translation, source.Rotation, source.Scale, jointIndex, jointIndex >= 0 ? skin.InverseBind[jointIndex] : Mat4.Identity));
            }
            var joints = new int[skin.Joints.Count];
            for (var i = 0; i < joints.Length; i++)
            {
                // A joint the visit never reached, for example one past the depth limit, maps to
                // −1.
                joints[i] = boneOf.TryGetValue(skin.Joints[i], out var bone) ? bone : -1;
            }
            var names = new string[bones.Count];
            for (var i = 0; i < names.Length; i++) names[i] = Canonical(bones[i].Name);
            // Semantic tries candidates in the given order and returns the first exact match, so
            // for Chest a bone named spine2 wins over one named chest.
            return new RigSkeleton(bones, joints,
                Semantic(names, "hips", "pelvis"),
                Semantic(names, "spine", "spine_01"),
                Semantic(names, "spine2", "chest", "spine_03", "upperchest"),
                Semantic(names, "neck", "neck_01"),
                Semantic(names, "head"),
                Semantic(names, "eye_l", "lefteye", "eye.l"),
                Semantic(names, "eye_r", "righteye", "eye.r"),
                Semantic(names, "jaw"));
        }

        static string Canonical(string name)
        {
            var lower = (name ?? "").ToLowerInvariant();
            // Either ten-character prefix is stripped after lower-casing, so the candidate lists
            // match prefixed and plain names alike.
            if (lower.StartsWith("mixamorig:", StringComparison.Ordinal) || lower.StartsWith("mixamorig_", StringComparison.Ordinal)) lower = lower.Substring(10);
            return lower;
        }

        static int Semantic(string[] names, params string[] candidates)
        {
            foreach (var candidate in candidates)
            {
                for (var i = 0; i < names.Length; i++)
                {
                    if (names[i] == candidate) return i;
                }
            }
            return -1;
        }
    }
}
