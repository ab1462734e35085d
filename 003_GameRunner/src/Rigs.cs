namespace GameRunner;

using System;
using System.Numerics;
using System.Runtime.InteropServices;
using SceneMaker;
using SceneMaker.Geometry;
using World;

/// <summary>
/// The figure runtime: poses, walking, gestures, speech, gaze and face morphs, evaluated into
/// the skinning palette the renderer reads.
/// </summary>
public static class Rigs
{
    public const string Blink = "blink";
    public const string MouthOpen = "mouth_open";
    public const string Idle = "idle";
    public const string Walk = "walk";
    private static readonly string[] Beats = { "nod", "shrug", "explain" };

    /// <summary>The emotion morphs a rig carries.</summary>
    public static readonly string[] Emotions =
    {
        "happy", "sad", "angry", "fearful", "surprised", "disgusted", "confused",
        "romantic", "bored", "tired", "suspicious", "devious", "embarrassed", "worried",
    };

    /// <summary>A gesture fades in and out over this many seconds so it neither snaps nor lingers.</summary>
    private const float GestureFade = .25f;

    /// <summary>The pose slerps toward its target over this long — an action is never a cut.</summary>
    private const float PoseFade = .35f;
    private const float LookYawLimit = 65;
    private const float LookPitchLimit = 35;

    /// <summary>The joints the skinning palette holds.</summary>
    private const int PaletteJoints = 160;

    /// <summary>Packs <paramref name="asset"/> for the GPU — colour, joints, weights, height and UV per vertex — and poses it at rest.</summary>
    public static Rig Build(Rigged asset, string assetName, int bands)
    {
        var mesh = asset.Mesh;
        int attached = asset.Skeleton.Joints.Count;
        // The palette is sized for PaletteJoints slots, so a larger skeleton would write past its
        // end in Compose.
        if (attached > PaletteJoints)
            throw new System.InvalidOperationException(
                $"figure '{assetName}' binds {attached} joints; the palette holds {PaletteJoints}");
        int vertices = mesh.VertexCount;

        // Six floats per vertex, the same stride PackFace writes position and normal with.
        float[] rest = new float[vertices * 6];
        // Each vertex takes 48 bytes: colour as three floats at 0–11, four ushort joint indices at
        // 12–19, four float weights at 20–35, the height fraction at 36–39 and the UV at 40–47.
        // Vertex 3, for example, starts at byte 144.
        byte[] vertex = new byte[vertices * 48];
        var indices = new uint[mesh.Indices.Length];
        for (int i = 0; i < indices.Length; i++) indices[i] = (uint)mesh.Indices[i];

        // The floor keeps the height divide finite when the asset reports zero or negative height.
        float height = System.Math.Max(.01f, (float)asset.Height);
        var parts = new System.Collections.Generic.List<FigurePart>(mesh.Parts.Count);
        foreach (var part in mesh.Parts)
        {
            parts.Add(new FigurePart(part.FirstIndex, part.IndexCount,
                SceneCompiler.Packed(assetName, part.Texture)));
            var color = part.Color;
            for (int i = part.FirstVertex; i < part.FirstVertex + part.VertexCount; i++)
            {
                int offset = i * 48;
                var c = MemoryMarshal.Cast<byte, float>(vertex.AsSpan(offset, 12));
                c[0] = (float)color.R; c[1] = (float)color.G; c[2] = (float)color.B;
                var joints = MemoryMarshal.Cast<byte, ushort>(vertex.AsSpan(offset + 12, 8));
                var weights = MemoryMarshal.Cast<byte, float>(vertex.AsSpan(offset + 20, 16));
                for (int c2 = 0; c2 < 4; c2++)
                {
                    joints[c2] = mesh.Joints[i * 4 + c2];
                    weights[c2] = mesh.Weights[i * 4 + c2];
                }
                float worldY = (float)mesh.Positions[i].Y;
                var fy = MemoryMarshal.Cast<byte, float>(vertex.AsSpan(offset + 36, 4));
                // The height is stored as a fraction of figure height: a vertex at Y 0.9 on a 1.8
                // figure stores 0.5.
                fy[0] = worldY / height;
                var uvOut = MemoryMarshal.Cast<byte, System.Numerics.Vector2>(vertex.AsSpan(offset + 40, 8));
                // A UV of (-1, -1) marks a vertex of an untextured part.
                uvOut[0] = part.Texture != null
                    ? new System.Numerics.Vector2((float)mesh.Uv[i].X, (float)mesh.Uv[i].Y) : new System.Numerics.Vector2(-1, -1);
            }
        }

        // Sixteen header floats, then twenty per joint slot; with 160 slots that is 3216 floats.
        // The size is fixed, which is why Build refuses a skeleton binding more joints.
        float[] palette = new float[16 + PaletteJoints * 20];
        var rig = new Rig(asset, assetName,
            new FigureData(rest, vertex, indices, palette, bands, parts),
            bands);
        // Order matters here. The header must exist before the palette is read, the face is packed
        // with every morph still at zero, and the locals are reset to rest before Compose turns
        // them into world matrices.
        PackHeader(rig);
        PackFace(rig, 0, vertices);
        Rest(rig);
        Compose(rig);
        return rig;
    }

    /// <summary>Evaluates the rig for one entity at its world time. Returns true when the frame moved.</summary>
    public static bool Tick(Rig rig, World world, Entity e, float dt,
        bool liveness = true, bool allowBlink = true)
    {
        var asset = rig.Asset;
        // A rig that has never ticked always reports a change, so its first frame is evaluated.
        bool changed = !rig.Ready;
        rig.Ready = true;

        // An unknown pose falls back to idle, then to "", which names no clip and leaves the body
        // at rest.
        string pose = asset.Clip(e.Pose) != null ? e.Pose : asset.Clip(Idle) != null ? Idle : "";
        if (pose != rig.PoseId)
        {
            // The current locals are snapshotted as the blend source before the pose changes;
            // without the snapshot the new pose would cut in.
            rig.FromR = (Quaternion[])rig.R.Clone();
            rig.FromT = (Vector3[])rig.T.Clone();
            rig.PoseId = pose;
            rig.PoseBlend = 0;
            changed = true;
        }

        // Smoothstep rather than a linear remap: the blend leaves rest and lands on the
        // target with zero velocity at both ends, so an action begins as it ends. A linear
        // blend turns constant at the edges and trades a cut for a corner.
        if (rig.PoseBlend < 1)
        {
            // At 60 fps, dt / 0.35 adds about 0.048 a frame, so a blend finishes in roughly 21
            // frames.
            rig.PoseBlend = System.Math.Min(1, rig.PoseBlend + dt / PoseFade);
            changed = true;
        }
        var posed = asset.Clip(rig.PoseId);
        if (posed is { Loop: true, Duration: > 0 }) { rig.PoseClock += dt; changed = true; }

        // Walking is a distance–phase loop: cadence belongs to the clip and stride belongs to
        // the entity, so speeding up cannot pass through a foot-planting frame. Stopping
        // blends the loop out rather than replaying its final phase as a corpse.
        var world3 = world.WorldPosition(e);
        var at = new Vector3((float)world3.X, (float)world3.Y, (float)world3.Z);
        // Speed comes from displacement between ticks. The first tick, or a near-zero dt, reads as
        // standing still, which avoids dividing by zero.
        float speed = rig.HasLast && dt > 1e-5f ? Vector3.Distance(at, rig.LastPos) / dt : 0;
        rig.LastPos = at; rig.HasLast = true;
        const float WalkSpeed = 1.2f;
        // Walking only plays under the idle pose. At a speed of 0.6 the target is 0.5, and it is
        // full at 1.2 or faster.
        float target = asset.Clip(Walk) != null && rig.PoseId == Idle && speed > .05f
            ? System.Math.Min(1, speed / WalkSpeed) : 0;
        float before = rig.WalkAmount;
        // An exponential approach at a rate of 8 per second. The cap at 1 stops a long frame from
        // overshooting the target.
        rig.WalkAmount += (target - rig.WalkAmount) * System.Math.Min(1, dt * 8);
        // Phase counts cycles of 1.4 units of distance; Evaluate scales it by the clip duration.
        rig.WalkPhase += speed * dt / 1.4f;
        changed |= (before > .01f || rig.WalkAmount > .01f) && (rig.WalkAmount != before || speed > 0);

        // Head and eyes. `gaze` names whoever this figure is attending to; tracking lags by a
        // beat so a glance reads as a decision, and the neck is lazier than the eyes.
        var eye = Eye(world, e);
        float wantYaw = 0, wantPitch = 0;
        var gazeAt = Gaze.Target(e);
        if (gazeAt is { Length: > 0 })
        {
            var other = world.Get(gazeAt);
            if (other != null)
                AimAngles(world.WorldRotationAt(e, world.Time).Y, eye, TargetPoint(world, other), out wantYaw, out wantPitch);
        }
        float prevYaw = rig.LookYaw, prevPitch = rig.LookPitch;
        // The head eases toward a clamped target at a rate of 6 per second, so a target behind the
        // figure stops at ±65° of yaw and ±35° of pitch.
        rig.LookYaw += (System.Math.Clamp(wantYaw, -LookYawLimit, LookYawLimit) - rig.LookYaw) * System.Math.Min(1, dt * 6);
        rig.LookPitch += (System.Math.Clamp(wantPitch, -LookPitchLimit, LookPitchLimit) - rig.LookPitch) * System.Math.Min(1, dt * 6);
        changed |= System.Math.Abs(rig.LookYaw - prevYaw) > .01f || System.Math.Abs(rig.LookPitch - prevPitch) > .01f;

        if (liveness) changed |= TickSaccade(rig, e, world.Time, dt);

        // === Gestures and speech ===
        if (e.GestureSeq != rig.GestureSeen)
        {
            rig.GestureSeen = e.GestureSeq;
            rig.Gesture = asset.Clip(e.Gesture) != null ? e.Gesture : "";
            rig.GestureT = 0; changed = true;
        }
        rig.GestureT += dt;
        var gesturing = asset.Clip(rig.Gesture);
        changed |= gesturing != null && rig.GestureT < gesturing.Duration + GestureFade;

        // TalkT is -1 while silent. Resetting BeatSeen lets the next utterance start its beats
        // from zero again.
        rig.TalkT = e.Speaking ? System.Math.Max(0, rig.TalkT) + dt : -1;
        if (rig.TalkT < 0) rig.BeatSeen = 0;
        else if (gesturing == null || rig.GestureT >= gesturing.Duration + GestureFade)
        {
            // A figure talking is not a figure waggling one hand; a beat lands every couple
            // of seconds and is chosen by seed, so two readings of the same moment agree.
            int beat = (int)((rig.TalkT + 1.1f) / 2.7f);
            if (beat > rig.BeatSeen)
            {
                rig.BeatSeen = beat;
                // The choice depends only on the entity's seed and the beat index, so it never
                // varies between runs. The cast to uint keeps the modulo index non-negative.
                string name = Beats[(int)((uint)(Figures.StableSeed(e.Id) ^ (beat * unchecked((int)0x9e3779b1)))
                    % Beats.Length)];
                if (asset.Clip(name) != null) { rig.Gesture = name; rig.GestureT = 0; changed = true; }
            }
        }

        // The mouth opens around 0.4, modulated at 4.4 Hz with a 1.7 Hz envelope, and ramps in
        // over the first 1/6 s of talk. Its range is about -0.02 to 0.82.
        float talkTarget = rig.TalkT < 0 ? 0
            : (0.4f + 0.42f * MathF.Sin(rig.TalkT * 2 * MathF.PI * 4.4f)
               * (0.55f + 0.45f * MathF.Sin(rig.TalkT * 2 * MathF.PI * 1.7f)))
              * System.Math.Min(1, rig.TalkT * 6);
        float prevTalk = rig.Talk;
        // A fast ease at 14 per second softens the waveform without lagging the speech.
        rig.Talk += (talkTarget - rig.Talk) * System.Math.Min(1, dt * 14);
        if (System.Math.Abs(rig.Talk - prevTalk) > .002f) changed = true;

        // === Morphs ===
        float morphMax = 0;
        var names = asset.Mesh.Morphs;
        for (int i = 0; i < names.Count; i++)
        {
            string name = names[i].Name;
            float want;
            if (name == Blink) want = liveness && allowBlink ? TickBlink(rig, e, world.Time, dt) : 0;
            else if (name == MouthOpen) want = rig.Talk;
            else if (System.Array.IndexOf(Emotions, name) >= 0)
                // A figure with no feeling has no expression; the mouth, blink and brows of a
                // still character belong to the model, not to a default that mopes.
                want = System.Math.Clamp(Feelings.Level(e, name, world.Time), 0, 1);
            else continue;
            // Blink and mouth are driven per frame by their own curves and are taken as is.
            // Emotions ease at 4 per second, so a feeling arrives over roughly a quarter second.
            float value = name == Blink || name == MouthOpen ? want : rig.Morph[i] + (want - rig.Morph[i]) * System.Math.Min(1, dt * 4);
            rig.Morph[i] = value;
            // MorphShown holds the weights last packed into the face, so the difference measures
            // how far the visible face has drifted.
            morphMax = System.Math.Max(morphMax, System.Math.Abs(value - rig.MorphShown[i]));
        }

        bool faceMoved = false;
        // The face is repacked only when some weight has moved more than 0.004 since the last
        // pack, which saves the vertex rewrite on still frames.
        if (morphMax > .004f)
        {
            // Only the first MorphVertices vertices are repacked; any morph target vertex at or
            // past that count is skipped by PackFace.
            PackFace(rig, 0, asset.Mesh.MorphVertices);
            Array.Copy(rig.Morph, rig.MorphShown, rig.Morph.Length);
            rig.FaceDirty = true; faceMoved = true;
        }

        // Even when the skeleton is unchanged, a face repack still counts as a moved frame.
        if (!changed) return faceMoved;
        Evaluate(rig);
        Compose(rig);
        rig.PaletteDirty = true;
        return true;
    }

    private static void Rest(Rig rig)
    {
        Array.Copy(rig.RestT, rig.T, rig.T.Length);
        Array.Copy(rig.RestR, rig.R, rig.R.Length);
        Array.Copy(rig.RestS, rig.S, rig.S.Length);
    }

    /// <summary>Builds the local transform of every joint: rest, the pose, then walk, gesture, mouth and aim.</summary>
    private static void Evaluate(Rig rig)
    {
        var asset = rig.Asset;
        // Evaluate rebuilds from rest every time, so layers never accumulate across frames.
        Rest(rig);
        var pose = asset.Clip(rig.PoseId);
        // A non-looping pose is held on its last frame.
        if (pose != null) Apply(rig, pose, pose.Loop ? Loop(rig.PoseClock, pose) : (float)pose.Duration, 1);
        // Only rotation and translation cross-fade from the snapshot; scale takes the new pose
        // immediately.
        if (rig.PoseBlend < 1 && rig.FromR != null && rig.FromT != null)
        {
            // Smoothstep starts and ends with zero slope: 0.5 maps to 0.5, and 0.25 to about 0.16.
            float t = Smooth(rig.PoseBlend);
            for (int i = 0; i < rig.R.Length; i++)
            {
                rig.R[i] = Quaternion.Slerp(rig.FromR[i], rig.R[i], t);
                rig.T[i] = Vector3.Lerp(rig.FromT[i], rig.T[i], t);
            }
        }

        // Walk underneath the pose, faded by speed, phased by distance: the gait belongs to
        // the entity, so two figures crossing agree, and speeding up cannot pass through a
        // foot-planting frame.
        var walk = asset.Clip(Walk);
        if (walk != null && rig.WalkAmount > .01f)
            Apply(rig, walk, Loop(rig.WalkPhase * (float)walk.Duration, walk), rig.WalkAmount);

        var gesture = asset.Clip(rig.Gesture);
        if (gesture != null && rig.GestureT < gesture.Duration + GestureFade)
        {
            // The weight ramps up over the first 0.25 s and down over the 0.25 s past the end of
            // the clip. For a one-second clip it is 0.4 at 0.1 s and 0.4 again at 1.15 s.
            float fade = System.Math.Min(1, rig.GestureT / GestureFade)
                * System.Math.Min(1, ((float)gesture.Duration + GestureFade - rig.GestureT) / GestureFade);
            // Time is clamped to the clip length, so the fade-out holds the final frame. The mask
            // limits the gesture to the bones Upper marks.
            Apply(rig, gesture, System.Math.Min(rig.GestureT, (float)gesture.Duration), System.Math.Clamp(fade, 0, 1),
                rig.Upper, delta: false);
        }

        var mouth = asset.Clip(MouthOpen);
        // The mouth clip is applied as an offset from rest, on top of whatever the jaw is already
        // doing.
        if (mouth != null && rig.Talk > .01f) Apply(rig, mouth, (float)mouth.Duration, rig.Talk, delta: true);

        var sk = asset.Skeleton;
        if (System.Math.Abs(rig.LookYaw) > .05f || System.Math.Abs(rig.LookPitch) > .05f)
        {
            // The neck takes 40% of the look and the head 60%, so the two together reach the full
            // angle.
            Aim(rig, sk.Neck, rig.LookYaw * .4f, rig.LookPitch * .4f);
            Aim(rig, sk.Head, rig.LookYaw * .6f, rig.LookPitch * .6f);
        }
        if (System.Math.Abs(rig.EyeYaw) > .05f || System.Math.Abs(rig.EyePitch) > .05f)
        {
            Aim(rig, sk.EyeL, rig.EyeYaw, rig.EyePitch);
            Aim(rig, sk.EyeR, rig.EyeYaw, rig.EyePitch);
        }
    }

    /// <summary>
    /// Wraps time into [0, duration), including negative time: 2.5 on a one-second clip gives 0.5,
    /// and -0.25 gives 0.75. A zero-length clip always samples at 0.
    /// </summary>
    private static float Loop(float t, RigClip clip) => clip.Duration > 0 ? (float)(t - System.Math.Floor(t / clip.Duration) * clip.Duration) : 0;

    private static void Apply(Rig rig, RigClip clip, float t, float weight, bool[] mask = null, bool delta = false)
    {
        // A zero or negative weight would change nothing, so the clip is skipped.
        if (weight <= 0) return;
        foreach (var track in clip.Tracks)
        {
            int b = track.Bone;
            if (mask != null && !mask[b]) continue;
            switch (track.Path)
            {
                case RigPath.Rotation:
                {
                    var q = SampleQ(track, t);
                    if (delta)
                    {
                        // A clip authored against rest plays *on* whatever the body is
                        // doing; pausing walking to speak would be a cut, not an action.
                        var deltaQ = Quaternion.Concatenate(Quaternion.Inverse(rig.RestR[b]), q);
                        // The delta is the sample relative to rest, layered on the current
                        // rotation and scaled by weight.
                        rig.R[b] = Quaternion.Slerp(rig.R[b], Quaternion.Concatenate(rig.R[b], deltaQ), weight);
                    }
                    else rig.R[b] = weight >= 1 ? q : Quaternion.Slerp(rig.R[b], q, weight);
                    break;
                }
                case RigPath.Translation:
                {
                    var v = SampleV(track, t);
                    // Delta translation adds the sample's offset from rest, scaled by weight.
                    rig.T[b] = delta ? rig.T[b] + (v - rig.RestT[b]) * weight : Vector3.Lerp(rig.T[b], v, weight);
                    break;
                }
                case RigPath.Scale:
                {
                    if (!delta) rig.S[b] = Vector3.Lerp(rig.S[b], SampleV(track, t), weight);
                    break;
                }
            }
        }
    }

    /// <summary>Finds the key interval and the normalised position within it.</summary>
    private static int Key(RigTrack track, float t, out float u)
    {
        var times = track.Times;
        u = 0;
        if (times.Length == 0) return -1;
        // Before the first key or after the last, the track holds its end value with u at 0.
        if (t <= times[0]) return 0;
        if (t >= times[^1]) return times.Length - 1;
        // binary search
        int lo = 0, hi = times.Length - 1;
        // The search keeps times[lo] <= t < times[hi].
        while (hi - lo > 1) { int mid = (lo + hi) / 2; if (times[mid] <= t) lo = mid; else hi = mid; }
        var span = times[hi] - times[lo];
        // Duplicate key times would give a zero span; u falls back to 0 instead of dividing by it.
        u = span > 1e-9 ? (float)((t - times[lo]) / span) : 0;
        return lo;
    }

    private static Quaternion SampleQ(RigTrack track, float t)
    {
        int k = Key(track, t, out var u);
        if (k < 0) return Quaternion.Identity;
        var v = track.Values;
        var a = new Quaternion((float)v[k * 4], (float)v[k * 4 + 1], (float)v[k * 4 + 2], (float)v[k * 4 + 3]);
        // A step track, the final key, or a missing next key returns the key value unblended.
        if (u <= 0 || track.Step || (k + 1) * 4 + 3 >= v.Length)
            // normalise: a rotation track that drifts off unit length leaves the skin scaled
            return Quaternion.Normalize(a);
        var b = new Quaternion((float)v[k * 4 + 4], (float)v[k * 4 + 5], (float)v[k * 4 + 6], (float)v[k * 4 + 7]);
        return Quaternion.Normalize(Quaternion.Slerp(a, b, u));
    }

    private static Vector3 SampleV(RigTrack track, float t)
    {
        int k = Key(track, t, out var u);
        if (k < 0) return Vector3.Zero;
        var v = track.Values;
        var a = new Vector3((float)v[k * 3], (float)v[k * 3 + 1], (float)v[k * 3 + 2]);
        if (u <= 0 || track.Step || (k + 1) * 3 + 2 >= v.Length) return a;
        var b = new Vector3((float)v[k * 3 + 3], (float)v[k * 3 + 4], (float)v[k * 3 + 5]);
        return Vector3.Lerp(a, b, u);
    }

    /// <summary>Turns <paramref name="bone"/> by a yaw and pitch taken in its parent's world frame.</summary>
    private static void Aim(Rig rig, int bone, float yawDeg, float pitchDeg)
    {
        if (bone < 0) return;
        int parent = rig.Asset.Skeleton.Bones[bone].Parent;
        var delta = Quaternion.CreateFromYawPitchRoll(Rad(yawDeg), Rad(pitchDeg), 0);
        if (parent < 0)
        {
            rig.R[bone] = Quaternion.Concatenate(rig.R[bone], delta);
            return;
        }
        var above = WorldRotation(rig, parent);
        // Conjugating by the parent's world rotation applies yaw and pitch about world axes,
        // whatever way the parent is turned.
        var sandwich = Quaternion.Concatenate(Quaternion.Concatenate(above, delta), Quaternion.Inverse(above));
        rig.R[bone] = Quaternion.Concatenate(rig.R[bone], sandwich);
    }

    private static Quaternion WorldRotation(Rig rig, int bone)
    {
        var q = Quaternion.Identity;
        // Rotations are gathered from this bone up to the root.
        for (int b = bone; b >= 0; b = rig.Asset.Skeleton.Bones[b].Parent)
            q = Quaternion.Concatenate(q, rig.R[b]);
        return q;
    }

    /// <summary>World transforms from the posed locals, and the skinning palette.</summary>
    private static void Compose(Rig rig)
    {
        var bones = rig.Asset.Skeleton.Bones;
        for (int b = 0; b < bones.Count; b++)
        {
            var local = Matrix4x4.CreateScale(rig.S[b])
                * Matrix4x4.CreateFromQuaternion(rig.R[b])
                * Matrix4x4.CreateTranslation(rig.T[b]);
            int parent = bones[b].Parent;
            // A parent's world matrix is read here, so parents must be indexed before their
            // children.
            rig.World[b] = parent < 0 ? local : local * rig.World[parent];
        }
        // A palette entry is inverseBind × world, written as three transposed rows after the
        // header; the remaining floats of its twenty are zero.
        var joints = rig.Asset.Skeleton.Joints;
        var p = rig.Gpu.Palette;
        for (int j = 0; j < joints.Count; j++)
        {
            int b = joints[j];
            // A joint slot bound to no bone skins as identity.
            var m = b < 0 ? Matrix4x4.Identity : rig.InverseBind[b] * rig.World[b];
            int at = 16 + j * 20;
            p[at] = m.M11; p[at + 1] = m.M21; p[at + 2] = m.M31; p[at + 3] = m.M41;
            p[at + 4] = m.M12; p[at + 5] = m.M22; p[at + 6] = m.M32; p[at + 7] = m.M42;
            p[at + 8] = m.M13; p[at + 9] = m.M23; p[at + 10] = m.M33; p[at + 11] = m.M43;
            for (int k = 12; k < 20; k++) p[at + k] = 0;
        }
    }

    private static void PackHeader(Rig rig)
    {
        var p = rig.Gpu.Palette;
        Array.Clear(p, 0, 16);
        // The header is a 4×4 identity matrix.
        p[0] = p[5] = p[10] = p[15] = 1;
    }

    /// <summary>Packs the displaced face: the rest positions plus every held morph's offsets.</summary>
    private static void PackFace(Rig rig, int first, int count)
    {
        var mesh = rig.Asset.Mesh;
        float[] pack = rig.Gpu.Dyn;
        for (int i = first; i < first + count; i++)
        {
            int at = i * 6;
            var p = mesh.Positions[i];
            // the normal rides the same accumulation, so the face lights as it moves
            var n = mesh.Normals[i];
            pack[at] = (float)p.X; pack[at + 1] = (float)p.Y; pack[at + 2] = (float)p.Z;
            pack[at + 3] = (float)n.X; pack[at + 4] = (float)n.Y; pack[at + 5] = (float)n.Z;
        }
        int lo = first, hi = first + count;
        for (int m = 0; m < mesh.Morphs.Count; m++)
        {
            float w = rig.Morph[m];
            // Near-zero weights are skipped because they would add nothing visible.
            if (w <= .001f) continue;
            var morph = mesh.Morphs[m];
            for (int k = 0; k < morph.Vertices.Length; k++)
            {
                int v = morph.Vertices[k];
                // Offsets are only added to vertices inside the range that was just reset, so
                // nothing outside it accumulates twice.
                if (v < lo || v >= hi) continue;
                int at = v * 6;
                var p = morph.Positions[k];
                pack[at] += (float)p.X * w; pack[at + 1] += (float)p.Y * w; pack[at + 2] += (float)p.Z * w;
                if (morph.Normals != null)
                {
                    var n = morph.Normals[k];
                    pack[at + 3] += (float)n.X * w; pack[at + 4] += (float)n.Y * w; pack[at + 5] += (float)n.Z * w;
                }
            }
        }
    }

    /// <summary>The point a figure is looking from.</summary>
    internal static Vector3 Eye(World world, Entity e) => Vector(Camera.MountEye(world, e));

    /// <summary>Where looking at <paramref name="e"/> lands: its eyes, or its body centre.</summary>
    internal static Vector3 TargetPoint(World world, Entity e) =>
        e.Animate ? Eye(world, e) : Vector(world.WorldPosition(e));

    /// <summary>Yaw and pitch from one point toward another, in a figure's own frame along its facing.</summary>
    internal static void AimAngles(double facing, Vector3 from, Vector3 to, out float yaw, out float pitch)
    {
        var d = to - from;
        float eastNorth = MathF.Atan2(d.X, d.Z);
        // The bearing is made relative to facing and wrapped to ±π. A target 30° right of facing
        // gives 30 whatever the heading.
        yaw = Degrees(Wrap(eastNorth - (float)(facing * System.Math.PI / 180)));
        float horizontal = MathF.Sqrt(d.X * d.X + d.Z * d.Z);
        // Looking straight up or down has no defined bearing, so pitch is left at 0. The sign is
        // flipped because upward angles read negative in this convention.
        pitch = horizontal > .01f ? -Degrees(MathF.Atan2(d.Y, horizontal)) : 0;
    }

    private static float TickBlink(Rig rig, Entity e, double time, float dt)
    {
        int seed = Figures.StableSeed(e.Id);
        if (rig.BlinkT >= 0)
        {
            rig.BlinkT += dt;
            if (rig.BlinkT >= rig.BlinkDuration) rig.BlinkT = -1;
            else
            {
                float u = rig.BlinkT / rig.BlinkDuration;
                // PoseFade is reused as a fraction here: the lid closes over the first 35% of the
                // blink and opens over the remaining 65%.
                return u < PoseFade ? Smooth(u / PoseFade) : 1 - Smooth((u - PoseFade) / (1 - PoseFade));
            }
        }
        rig.BlinkClock -= dt;
        if (rig.BlinkClock > 0) return 0;
        // the cadence changes every two seconds: a fixed interval would tame natural
        // variation into a metronome
        uint epoch = (uint)System.Math.Floor(time * 0.5) + 1;
        // The next blink comes after 2.2 to 5.8 s and lasts 0.16 to 0.24 s.
        rig.BlinkClock = 2.2f + 3.6f * Unit(seed, 0x9e37u ^ epoch);
        rig.BlinkDuration = 0.16f + 0.08f * Unit(seed, 0x51ecu ^ epoch);
        rig.BlinkT = 0;
        return 0;
    }

    private static bool TickSaccade(Rig rig, Entity e, double time, float dt)
    {
        int seed = Figures.StableSeed(e.Id);
        rig.SaccadeClock -= dt;
        if (rig.SaccadeClock <= 0)
        {
            // small darts of the eyes, quicker than the head
            uint epoch = (uint)System.Math.Floor(time * 3) + 7;
            // The next saccade fires after 0.6 to 3 s. The target lies within ±4° of yaw and ±2°
            // of pitch.
            rig.SaccadeClock = 0.6f + 2.4f * Unit(seed, 0xa5a5u ^ epoch);
            rig.EyeTargetYaw = (Unit(seed, 0x1234u ^ epoch) - .5f) * 8;
            rig.EyeTargetPitch = (Unit(seed, 0x4321u ^ epoch) - .5f) * 4;
        }
        var before = (rig.EyeYaw, rig.EyePitch);
        // The eyes converge at 18 per second, much faster than the head's rate of 6.
        rig.EyeYaw += (rig.EyeTargetYaw - rig.EyeYaw) * System.Math.Min(1, dt * 18);
        rig.EyePitch += (rig.EyeTargetPitch - rig.EyePitch) * System.Math.Min(1, dt * 18);
        return System.Math.Abs(rig.EyeYaw - before.Item1) > .02f || System.Math.Abs(rig.EyePitch - before.Item2) > .02f;
    }

    /// <summary>Constructs a non-rendering rig instance at rest, for anatomy queries.</summary>
    public static Rig Probe(Rigged asset)
    {
        // With no vertices and zero bands, this rig exists only for its world matrices.
        var rig = new Rig(asset, "", new FigureData(System.Array.Empty<float>(), System.Array.Empty<byte>(),
            Array.Empty<uint>(), new float[16 + PaletteJoints * 20],
            0, System.Array.Empty<FigurePart>()), 0);
        Rest(rig);
        Compose(rig);
        return rig;
    }

    /// <summary>The lowest hip-weighted skin point about the hips at a clip's held phase, under the posed hip.</summary>
    public static Vector3? SupportPoint(Rigged asset, string pose)
    {
        var clip = asset.Clip(pose);
        int hips = asset.Skeleton.Hips;
        if (clip == null || hips < 0) return null;
        var rig = Probe(asset);
        var restHip = rig.World[hips].Translation;
        // A looping pose is measured at its start, and a held pose at its end.
        Apply(rig, clip, clip.Loop ? 0 : (float)clip.Duration, 1);
        Compose(rig);
        var hip = rig.World[hips].Translation;
        var mesh = asset.Mesh;
        float height = System.Math.Max(.01f, (float)asset.Height);
        float low = float.MaxValue;
        for (int i = 0; i < mesh.VertexCount; i++)
        {
            var p = Vector(mesh.Positions[i]);
            // Only vertices near the rest hip are kept: within 17% of height sideways, and from 8%
            // below to 12% above.
            if (System.Math.Abs(p.X - restHip.X) >= height * .17f
                || p.Y <= restHip.Y - height * .08f
                || p.Y >= restHip.Y + height * .12f) continue;
            float influence = 0;
            for (int k = 0; k < 4; k++)
            {
                var joint = mesh.Joints[i * 4 + k];
                // Joint indices past the bound joint list are skipped rather than read out of
                // range.
                if (joint < asset.Skeleton.Joints.Count && asset.Skeleton.Joints[joint] == hips)
                    influence += mesh.Weights[i * 4 + k];
            }
            // 10% keeps drape beneath an arm from deciding where a seat sits.
            if (influence < .1f) continue;
            var skinned = SkinPoint(rig, i);
            low = System.Math.Min(low, skinned.Y);
        }
        // A pose without such a vertex is supported at the hip itself.
        return low < float.MaxValue ? new Vector3(hip.X, low, hip.Z) : hip;
    }

    private static Vector3 SkinPoint(Rig rig, int vertex)
    {
        var mesh = rig.Asset.Mesh;
        var source = Vector(mesh.Positions[vertex]);
        var result = Vector3.Zero;
        float total = 0;
        for (int i = 0; i < 4; i++)
        {
            float w = mesh.Weights[vertex * 4 + i];
            var joint = mesh.Joints[vertex * 4 + i];
            if (w <= 0 || joint >= rig.Asset.Skeleton.Joints.Count) continue;
            int bone = rig.Asset.Skeleton.Joints[(int)joint];
            if (bone < 0) continue;
            result += Vector3.Transform(source, rig.InverseBind[bone] * rig.World[bone]) * w;
            total += w;
        }
        // Weights are renormalised over the joints that count. A vertex with none keeps its rest
        // position.
        return total > 0 ? result / total : source;
    }

    /// <summary>A named point in the rig's own space — the convention the dictionaries share.</summary>
    public static Vector3? Point(Rig rig, string name)
    {
        var sk = rig.Asset.Skeleton;
        int bone = name switch
        {
            "eyes" => sk.Head,
            "mouth" => sk.Jaw >= 0 ? sk.Jaw : sk.Head,
            "head" or "scalp" => sk.Head,
            "chest" => sk.Chest >= 0 ? sk.Chest : sk.Spine,
            "hips" or "hip" => sk.Hips,
            _ => -1,
        };
        // A separately posed rigid accessory's own attachment (a headdress brim's,
        // footwear's instep) answers before the body's bones do.
        var socket = rig.Asset.Socket(name);
        if (socket is { Bone: >= 0 })
        {
            // The socket's local transform is placed in the bone's posed world frame.
            var at = Rig.M(socket.Local) * rig.World[socket.Bone];
            return at.Translation;
        }
        if (bone < 0) return null;
        var p = rig.World[bone].Translation;
        // The scalp keeps the head bone's X and Z but takes the rig's height as its Y.
        if (name == "scalp") p.Y = rig.Height;
        return p;
    }

    /// <summary>A world-space point by the shared name, for renderers and builders.</summary>
    public static Vec3? ConventionPoint(World world, Entity e, string name)
    {
        if (e.GetSocket(name) != null) return world.SocketPosition(e, name);
        // Garments name their fastening by side; the skeleton carries one hand.
        string? joint = name switch
        {
            "palm_l" or "wrist_l" => "hand_l",
            "palm_r" or "wrist_r" => "hand_r",
            _ => name,
        };
        if (e.GetSocket(joint) != null) return world.SocketPosition(e, joint);
        if (name == "eyes") return Camera.MountEye(world, e);
        if (!e.Animate) return null;
        // A hand is skeletal: a held item attaches along the forearm to the hand itself.
        if (joint == "hand_l" || joint == "hand_r") return world.SocketPosition(e, joint);
        // These offsets are in the entity's local space and are turned into a world point by
        // WorldPoint.
        Vec3? anatomic = name switch
        {
            "mouth" => new Vec3(0, .61, .08),
            "forehead" => new Vec3(0, .78, .04),
            "cheek_l" => new Vec3(.08, .67, .07),
            "cheek_r" => new Vec3(-.08, .67, .07),
            "ear_l" => new Vec3(.11, .69, 0),
            "ear_r" => new Vec3(-.11, .69, 0),
            "scalp" or "head" => new Vec3(0, .88, 0),
            "chest" => new Vec3(0, .38, .05),
            _ => null,
        };
        return anatomic is { } local ? world.WorldPoint(e, local) : null;
    }

    public static Vec3? WorldPoint(World world, Entity e, Rig rig, string name)
    {
        var p = Point(rig, name);
        return p is { } local ? world.WorldPoint(e, new Vec3(local.X, local.Y, local.Z)) : null;
    }

    private static Vector3 Vector(Vec3 p) => new((float)p.X, (float)p.Y, (float)p.Z);

    private static float Degrees(float rad) => rad * 180 / MathF.PI;

    private static float Wrap(float a)
    {
        while (a > MathF.PI) a -= 2 * MathF.PI;
        while (a < -MathF.PI) a += 2 * MathF.PI;
        return a;
    }

    private static float Smooth(float t) => t * t * (3 - 2 * t);
    private static float Rad(float deg) => deg * MathF.PI / 180;
    internal static float Unit(int seed, uint salt)
    {
        // The unsigned shift fills with zeros, so the mixing stays the same for negative seeds.
        int h = seed ^ (int)salt ^ ((seed ^ (int)salt) >>> 16);
        h *= unchecked((int)0x7feb352d);
        h ^= h >>> 15;
        h *= unchecked((int)0x846ca68b);
        h ^= h >>> 16;
        // The low sixteen bits map to a value from 0 to 1, both ends included.
        return (h & 0xffff) / 65535f;
    }
}
