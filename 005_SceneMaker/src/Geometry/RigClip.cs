using System.Collections.Generic;

namespace SceneMaker.Geometry
{
    public sealed class RigTrack
    {
        public RigTrack(int bone, RigPath path, double[] times, double[] values, bool step)
        {
            Bone = bone;
            Path = path;
            Times = times;
            Values = values;
            Step = step;
        }

        public int Bone { get; }           // index into the skeleton's bone order
        public RigPath Path { get; }
        public double[] Times { get; }
        /// <summary>
        /// Keys are laid out as key0's components, then key1's, and so on, so the values for key k
        /// start at k * stride.
        /// </summary>
        public double[] Values { get; }    // 3 or 4 per key; the cubic-spline inputs are already unpacked to the value itself
        public bool Step { get; }
    }

    public sealed class RigClip
    {
        private RigClip(string name, double duration, bool loop, IReadOnlyList<RigTrack> tracks)
        {
            Name = name;
            Duration = duration;
            Loop = loop;
            Tracks = tracks;
        }

        public string Name { get; }
        public double Duration { get; }
        public bool Loop { get; }
        public IReadOnlyList<RigTrack> Tracks { get; }

        // Channels addressed to nodes that are not skeleton bones are dropped:
        // they drive nothing the skeleton can carry
        public static RigClip Read(GltfClip clip, RigSkeleton skeleton)
        {
            var boneOf = new Dictionary<int, int>();
            for (var i = 0; i < skeleton.Bones.Count; i++) boneOf[skeleton.Bones[i].Node] = i;
            var tracks = new List<RigTrack>();
            foreach (var channel in clip.Channels)
            {
                if (!boneOf.TryGetValue(channel.Node, out var bone)) continue;
                // Morph-weight channels drive nothing the skeleton can carry, so they are dropped.
                if (channel.Path == "weights") continue;
                // Any other path that is not "rotation" or "scale" is read as translation.
                var path = channel.Path == "rotation" ? RigPath.Rotation : channel.Path == "scale" ? RigPath.Scale : RigPath.Translation;
                var stride = path == RigPath.Rotation ? 4 : 3;
                var times = new double[channel.Times.Count];
                for (var i = 0; i < times.Length; i++) times[i] = channel.Times[i];
                tracks.Add(new RigTrack(bone, path, times, Values(channel, stride, times.Length), channel.Interpolation == "STEP"));
            }
            // Only the exact string "true" turns looping on.
            var loop = clip.Extras.TryGetValue("loop", out var flag) && flag == "true";
            return new RigClip(clip.Name, clip.Duration, loop, tracks);
        }

        static double[] Values(GltfChannel channel, int stride, int keys)
        {
            bool cubic = channel.Interpolation == "CUBICSPLINE";
            var output = new double[keys * stride];
            for (var key = 0; key < keys; key++)
            {
                // Cubic-spline data stores an in-tangent, the value and an out-tangent for each
                // key, so the value of key k begins at (3k+1)*stride; with stride 4 and key 2,
                // that is 28.
                var begin = cubic ? (key * 3 + 1) * stride : key * stride;
                // Values missing past the end of the source data are read as 0 instead of
                // throwing.
                for (var i = 0; i < stride; i++) output[key * stride + i] = begin + i < channel.Values.Count ? channel.Values[begin + i] : 0;
            }
            return output;
        }
    }
}
