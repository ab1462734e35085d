/*
 * Holds a rigged asset's mesh data once so many figures can share it, and gives each figure its
 * own pose state. Rig builds per-bone rest translation, rotation, scale and inverse-bind arrays
 * from the asset skeleton, converting SceneMaker's types to System.Numerics floats. It also marks
 * which bones belong to the upper body.
 */
using System.Collections.Generic;
using System.Numerics;
using SceneMaker;
using SceneMaker.Geometry;

namespace GameRunner;

// The GPU form of a rigged asset, shared by every character using that mesh.
//   Dyn    — 6 floats per vertex.
//   Static — per-vertex bytes.
//   Index  — uint32 triangle indices.
//   Palette — colour rows, Bands wide.
public sealed class FigureData
{
    public FigureData(float[] dyn, byte[] stat, uint[] index, float[] palette, int bands,
                      IReadOnlyList<FigurePart> parts) { Dyn = dyn; Static = stat; Index = index; Palette = palette; Bands = bands; Parts = parts; }
    public float[] Dyn { get; }
    public byte[] Static { get; }
    public uint[] Index { get; }
    public float[] Palette { get; }
    public int Bands { get; }
    public IReadOnlyList<FigurePart> Parts { get; }
    /// <summary>
    /// Integer division by the six floats per vertex, so 600 floats give 100 vertices and any
    /// leftover floats are ignored.
    /// </summary>
    public int Verts => Dyn.Length / 6;
}

// One figure instance: its own pose state over the shared GPU data of its asset.
public sealed class Rig
{
    internal readonly Vector3[] RestT, T; internal readonly Quaternion[] RestR, R; internal readonly Vector3[] RestS, S;
    internal readonly Matrix4x4[] World, InverseBind;
    internal readonly bool[] Upper;       // bone is the spine or descends from it
    internal readonly float[] Morph, MorphShown; internal float PoseClock; internal Quaternion[] FromR; internal Vector3[] FromT;
    internal int GestureSeen, BeatSeen;
    internal float WalkPhase, WalkAmount, Talk, LookYaw, LookPitch, EyeYaw, EyePitch, EyeTargetYaw, EyeTargetPitch;
    internal float SaccadeClock, BlinkClock, BlinkDuration;
    internal Vector3 LastPos; internal bool HasLast;
    public bool PaletteDirty = true, FaceDirty = true;
    internal string PoseId = ""; internal float PoseBlend = 1;
    internal string Gesture = ""; internal float GestureT = float.MaxValue, TalkT = -1, BlinkT = -1;

    internal Rig(Rigged asset, string assetName, FigureData gpu, int bands)
    {
        Asset = asset; AssetName = assetName; Gpu = gpu; Bands = bands;
        int n = asset.Skeleton.Bones.Count;
        RestT = new Vector3[n]; RestR = new Quaternion[n]; RestS = new Vector3[n];
        // The rest arrays keep the skeleton's pose, while T, R and S are separate per-bone arrays
        // sized to match.
        T = new Vector3[n]; R = new Quaternion[n]; S = new Vector3[n]; World = new Matrix4x4[n]; InverseBind = new Matrix4x4[n];
        Upper = new bool[n];
        // Both arrays hold one weight per morph target, in the mesh's morph order.
        Morph = new float[asset.Mesh.Morphs.Count]; MorphShown = new float[asset.Mesh.Morphs.Count];
        for (int i = 0; i < n; i++)
        {
            RigBone bone = asset.Skeleton.Bones[i];
            RestT[i] = V(bone.Translation); RestR[i] = Q(bone.Rotation); RestS[i] = V(bone.Scale); InverseBind[i] = M(bone.InverseBind);
            // This reads Upper[bone.Parent] as it was set on an earlier pass, so it is only right
            // when every parent index is lower than its children's. A negative Spine leaves every
            // bone false.
            int sp = asset.Skeleton.Spine; Upper[i] = sp >= 0 && (i == sp || (bone.Parent >= 0 && Upper[bone.Parent]));
        }
    }
    public Rigged Asset { get; }
    public string AssetName { get; }
    public FigureData Gpu { get; }       // the shared vertex/index data
    public int Bands { get; }
    public float Height => (float)Asset.Height;
    public bool Ready { internal set; get; }

    internal static Vector3 V(Vec3 v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);
    /// <summary>
    /// Normalizing keeps stored rotations unit length even if the source values have drifted.
    /// </summary>
    internal static Quaternion Q(Quat q) => Quaternion.Normalize(new Quaternion((float)q.X, (float)q.Y, (float)q.Z, (float)q.W));
    /// <summary>
    /// Each row of the result is filled from a column of m, so the matrix is transposed as it is
    /// converted.
    /// </summary>
    internal static Matrix4x4 M(Mat4 m) => new(
        (float)m[0, 0], (float)m[1, 0], (float)m[2, 0], (float)m[3, 0], (float)m[0, 1], (float)m[1, 1], (float)m[2, 1], (float)m[3, 1],
        (float)m[0, 2], (float)m[1, 2], (float)m[2, 2], (float)m[3, 2], (float)m[0, 3], (float)m[1, 3], (float)m[2, 3], (float)m[3, 3]);
}
