using System;

namespace SceneMaker.Geometry
{
    // The prefixed nodes a model file may declare as named, in-world points,
    // classified by prefix alone:
    //
    // walk_, col_, seat_, spot_, socket_, hinge_, mark_, zone_, cam_, light_
    //        each followed by the landmark's id;
    // grip   the one contract node with no id.

    public static class Landmarks
    {
        private static readonly (string Prefix, LandmarkKind Kind)[] Prefixes =
        {
            ("walk_", LandmarkKind.Walk),
            ("col_", LandmarkKind.Collider),
            ("seat_", LandmarkKind.Seat),
            ("spot_", LandmarkKind.Spot),
            ("socket_", LandmarkKind.Socket),
            ("hinge_", LandmarkKind.Hinge),
            ("mark_", LandmarkKind.Mark),
            ("zone_", LandmarkKind.Zone),
            ("cam_", LandmarkKind.Camera),
            ("light_", LandmarkKind.Light),
        };

        // The one contract node with no id: where a held prop rests against
        // the hand.
        public const string GripNode = "grip";

        public static bool Classify(string node, out LandmarkKind kind, out string id)
        {
            kind = LandmarkKind.Walk;
            id = "";
            if (string.IsNullOrEmpty(node)) return false;
            // "grip" is matched whole and before the prefixes, so only that exact name is a Grip.
            if (node == GripNode) { kind = LandmarkKind.Grip; id = ""; return true; }
            foreach (var (prefix, k) in Prefixes)
            {
                // Prefixes are case-sensitive, so "Seat_a" is not a landmark.
                if (!node.StartsWith(prefix, StringComparison.Ordinal)) continue;
                var rest = node.Substring(prefix.Length);
                // A bare prefix with no id, such as "seat_", is not a landmark, and no later
                // prefix is tried.
                if (rest.Length == 0) return false;
                kind = k; id = rest;
                return true;
            }
            return false;
        }

        public static bool IsLandmark(string node) => Classify(node, out _, out _);

        // The node name a landmark of one kind is declared under -- the
        // inverse of Classify.
        public static string NodeName(LandmarkKind kind, string id)
        {
            // Grip has no id, so any id passed with it is dropped.
            if (kind == LandmarkKind.Grip) return GripNode;
            foreach (var (prefix, k) in Prefixes)
                if (k == kind) return prefix + id;
            // A kind with no prefix gives the id back unchanged.
            return id;
        }

        // A landmark is never drawn.
        public static bool IsRenderable(string node) => !IsLandmark(node);
    }
}
