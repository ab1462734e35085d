/*
 * Builds a minimal rigged figure as binary glTF bytes in memory and auditions it through
 * `CharacterLab`. `Play` turns one figure into drama text; `Review` turns several figures into one
 * selectable room. Each generated play is checked for specific lines, then compiled with
 * `DramaCompiler` and loaded with `CartridgeJson`. `Figure` packs every accessor's data into one
 * binary buffer and embeds that buffer in the JSON as a base64 data URI. It then wraps the JSON in
 * a GLB header that has a single JSON chunk.
 */
using System.Text;
using System.Text.Json.Nodes;
using Drama;

namespace GameRunner.Tests;

/// <summary>The character lab: one rigged figure auditioned, and a room reviewing figures.</summary>
public class HeadlessLabTests
{
    /// <summary>The smallest rigged figure: 1.8 tall, every vertex on a hips joint at 0.9, an idle, a
    /// wave, a "seated" clip lowering the hips to 0.45, and a happy face target.</summary>
    static byte[] Figure()
    {
        // `bin` collects the raw bytes, while `views` and `accessors` grow in step: each `Add`
        // call appends one of each and returns the new accessor's index.
        var bin = new MemoryStream();
        var views = new JsonArray();
        var accessors = new JsonArray();
        int Add(int component, string type, params float[] values)
        {
            // Values are copied first as 4-byte floats. For component type 5123 those bytes are
            // replaced with 2-byte unsigned shorts, so the 24 joint indices take 48 bytes.
            var bytes = new byte[values.Length * 4];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            if (component == 5123) bytes = values.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray();
            // The view's offset is the buffer length before this write, so each view begins where
            // the previous one's padding ended.
            views.Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = bin.Length, ["byteLength"] = bytes.Length });
            bin.Write(bytes);
            // Pads to a 4-byte boundary, as glTF requires for accessor data. A 48-byte block gets
            // no padding; a 6-byte block would get 2.
            bin.Write(new byte[(4 - bytes.Length % 4) % 4]);
            // This is the number of components per element, with MAT4 falling through to 16. For
            // example, 18 position floats at width 3 give a count of 6.
            var width = type switch { "SCALAR" => 1, "VEC3" => 3, "VEC4" => 4, _ => 16 };
            accessors.Add(new JsonObject { ["bufferView"] = views.Count - 1, ["componentType"] = component, ["count"] = values.Length / width, ["type"] = type });
            return accessors.Count - 1;
        }
        // Six vertices, and no index accessor: three at y 0, two at 0.9 and the top at 1.8, which
        // sets the figure's height.
        var position = Add(5126, "VEC3", -.2f, 0, 0, .2f, 0, 0, 0, .9f, 0, -.1f, .9f, 0, .1f, .9f, 0, 0, 1.8f, 0);
        // Every joint index is zero, so every vertex binds to the skin's first joint, node 1
        // (hips).
        var joints = Add(5123, "VEC4", new float[24]);
        // The weights repeat 1, 0, 0, 0 for each of the six vertices, so each vertex follows that
        // first joint fully.
        var weights = Add(5126, "VEC4", Enumerable.Range(0, 24).Select(i => i % 4 == 0 ? 1f : 0).ToArray());
        // This column-major matrix translates by (0, -0.9, 0), which undoes the hips' rest
        // position at 0.9.
        var inverse = Add(5126, "MAT4", 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, -.9f, 0, 1);
        // Both clips share these two keyframe times, 0 and 1 second.
        var times = Add(5126, "SCALAR", 0, 1);
        var still = Add(5126, "VEC3", 0, .9f, 0, 0, .9f, 0);
        // `still` keeps the hips at 0.9 in both keys, while `down` moves them from 0.9 to 0.45.
        var down = Add(5126, "VEC3", 0, .9f, 0, 0, .45f, 0);
        // Each clip has one sampler and one channel, driving node 1's translation.
        JsonObject Clip(string name, int output) => new()
        {
            ["name"] = name,
            ["samplers"] = new JsonArray(new JsonObject { ["input"] = times, ["output"] = output }),
            ["channels"] = new JsonArray(new JsonObject { ["sampler"] = 0, ["target"] = new JsonObject { ["node"] = 1, ["path"] = "translation" } }),
        };
        // The root node's `desc` extra becomes the play's `hero desc` line. The mesh's
        // `targetNames` supply the face targets, including "happy".
        var gltf = new JsonObject
        {
            ["asset"] = new JsonObject { ["version"] = "2.0" },
            ["buffers"] = new JsonArray(new JsonObject { ["byteLength"] = bin.Length, ["uri"] = "data:application/octet-stream;base64," + Convert.ToBase64String(bin.ToArray()) }),
            ["bufferViews"] = views,
            ["accessors"] = accessors,
            ["meshes"] = new JsonArray(new JsonObject
            {
                ["primitives"] = new JsonArray(new JsonObject { ["attributes"] = new JsonObject { ["POSITION"] = position, ["JOINTS_0"] = joints, ["WEIGHTS_0"] = weights } }),
                ["extras"] = new JsonObject { ["targetNames"] = new JsonArray("happy", "blink") },
            }),
            ["skins"] = new JsonArray(new JsonObject { ["joints"] = new JsonArray(1), ["inverseBindMatrices"] = inverse }),
            ["nodes"] = new JsonArray(
                new JsonObject { ["name"] = "figure", ["children"] = new JsonArray(1, 2), ["extras"] = new JsonObject { ["desc"] = "A test dummy." } },
                new JsonObject { ["name"] = "hips", ["translation"] = new JsonArray(0, .9, 0) },
                new JsonObject { ["name"] = "body", ["mesh"] = 0, ["skin"] = 0 }),
            ["scenes"] = new JsonArray(new JsonObject { ["nodes"] = new JsonArray(0) }),
            ["animations"] = new JsonArray(Clip("idle", still), Clip("wave", still), Clip("seated", down)),
        };
        // The JSON chunk is padded with spaces to a 4-byte length.
        var json = Encoding.UTF8.GetBytes(gltf.ToJsonString());
        json = json.Concat(Enumerable.Repeat((byte)' ', (4 - json.Length % 4) % 4)).ToArray();
        var glb = new MemoryStream();
        // The header holds the magic word, version 2, the total length (a 12-byte header plus an
        // 8-byte chunk header plus the JSON), then the chunk's length and type. No binary chunk
        // follows, because the buffer travels in the data URI.
        foreach (var word in new[] { 0x46546C67u, 2u, (uint)(20 + json.Length), (uint)json.Length, 0x4E4F534Au })
            glb.Write(BitConverter.GetBytes(word));
        glb.Write(json);
        return glb.ToArray();
    }

    /// <summary>
    /// Compiles a single-source cartridge, fails with the compiler's problems if it did not build,
    /// and asserts that loading the canonical output reports no problems.
    /// </summary>
    static GameManifest Load(string play, string id)
    {
        var built = DramaCompiler.CompileCartridge([new DramaSource(id + ".drama", play)], id);
        Assert.True(built.Succeeded, string.Join("\n", built.Problems));
        var game = CartridgeJson.Load(built.Canonical(), id);
        Assert.Empty(game.Problems);
        return game;
    }

    [Fact]
    public void AFigureIsAuditionedSeatedOnAChairMadeToItsPose()
    {
        // Opens on the happy face, the wave clip and the seated pose, with a chair.
        var play = CharacterLab.Play("Ann B", Figure(), openFace: "happy", openClip: "wave", openPose: "seated", chair: true);

        Assert.Contains("hero name \"Ann B\"\nhero desc \"A test dummy.\"\n", play);
        Assert.Contains("hero emotion happy 1\nhero pose seated\nhero gesture wave\n", play);
        // One control is generated for each pose, face target and clip, keyed by its kind and
        // name.
        Assert.Contains("Game ui.controls.pose_idle.verb \"idle\"\n", play);
        Assert.Contains("Game ui.controls.face_happy.verb \"happy\"\n", play);
        Assert.Contains("Game ui.controls.clip_wave.verb \"wave\"\n", play);
        // The seat top is the hips' lowest skin under the seated pose, 0.45, less half a 0.063 seat.
        Assert.Contains("chair_seat transform.position [0, 0.4185, 0]\n", play);
        // The cartridge id "view_ann_b" follows from the display name "Ann B".
        var game = Load(play, "view_ann_b");
        Assert.Contains("boot", game.Cues.Keys);
    }

    [Fact]
    public void TheReviewOffersEachFigureAndRefusesCollidingIds()
    {
        var figure = Figure();
        // The figures are passed Zed first, so the ordering checked next is not simply the input
        // order.
        var play = CharacterLab.Review([new("Zed", "Zed", "zed.glb", figure), new("Ann B", "Ann B", "ann.glb", figure)]);

        // Select controls come out ordered by id, so ann_b precedes zed.
        Assert.True(play.IndexOf("select_ann_b", StringComparison.Ordinal) < play.IndexOf("select_zed", StringComparison.Ordinal));
        Assert.Contains("ann_b geometry.model \"ann.glb\"\n", play);
        // Each figure's own controls are shown only while the reviewer's `selected` state names
        // that figure.
        Assert.Contains("Game ui.controls.ann_b_face_happy.if \"state('reviewer', 'selected') == 'ann_b'\"\n", play);
        Assert.Contains("World add zed\nTarget state.selected \"zed\"\n", play);
        Load(play, "character_reviewer");
        // "Ann B" and "ann_b" both map to the id ann_b, so `Review` throws instead of emitting two
        // figures with one id.
        Assert.Throws<ArgumentException>(() => CharacterLab.Review([new("Ann B", "Ann B", "a.glb", figure), new("ann_b", "ann b", "b.glb", figure)]));
    }
}
