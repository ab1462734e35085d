namespace SceneMaker.Geometry
{
    public sealed class RigBone
    {
        public RigBone(string name, int node, int parent, Vec3 translation, Quat rotation, Vec3 scale, int joint, Mat4 inverseBind)
        {
            Name = name;
            Node = node;
            Parent = parent;
            Translation = translation;
            Rotation = rotation;
            Scale = scale;
            Joint = joint;
            InverseBind = inverseBind;
        }

        public string Name { get; }
        /// <summary>
        /// Rest pose in the node's local space.
        /// </summary>
        public int Node { get; }            // source glTF node index
        public int Parent { get; }          // bone index, -1 for the root
        public Vec3 Translation { get; }
        public Quat Rotation { get; }
        public Vec3 Scale { get; }
        public int Joint { get; }           // index into the skin's joints and inverse binds, -1 if none
        public Mat4 InverseBind { get; }    // identity when the bone has no joint
    }
}
