/*
 * Tests SceneMaker from scene JSON to world-space meshes and lights, plus OBJ export, glTF
 * reading, load and compile failures, bounds hits and landmark names. The Room scene nests a boxed
 * cup under a table and adds a point light. SceneJson.Load parses the JSON, and
 * SceneCompiler.Compile applies parent transforms, so the assertions check world coordinates.
 */
using System.Text.Json.Nodes;
using SceneMaker;
using SceneMaker.Exporting;
using SceneMaker.Geometry;
using SceneMaker.Parsing;

namespace SceneMaker.Tests;

public class SceneMakerTests
{
    /// <summary>
    /// The cup's 2-unit box is centred on the cup at (0, 2, 0), under a table at (1, 0, 0). Its
    /// world bounds therefore run from 0 to 2 in X and reach 3 in Y.
    /// </summary>
    const string Room = """
    {
      "name": "room",
      "materials": { "wood": { "color": "#808080" } },
      "entities": [
        { "id": "table", "transform": { "position": [1, 0, 0] },
          "children": [ { "id": "cup", "transform": { "position": [0, 2, 0] },
                          "geometry": { "box": { "width": 2, "height": 2, "depth": 2 } }, "material": "wood" } ] },
        { "id": "lamp", "transform": { "position": [0, 3, 0] }, "light": { "kind": "point" } }
      ]
    }
    """;

    [Fact]
    public void Scene_json_compiles_to_world_space_pieces()
    {
        var scene = SceneJson.Load(Room);
        var compiled = SceneCompiler.Compile(scene);

        // Only the cup has geometry, so it is the single mesh; the table and lamp produce none.
        var cup = Assert.Single(compiled.Meshes);
        Assert.Equal("cup", cup.EntityId);
        Assert.Equal(0, cup.WorldBounds.Min.X, 6);
        Assert.Equal(2, cup.WorldBounds.Max.X, 6);
        Assert.Equal(3, cup.WorldBounds.Max.Y, 6);
        var lamp = Assert.Single(compiled.Lights);
        Assert.Equal(3, lamp.Position.Y, 6);
    }

    [Fact]
    public void A_primitive_exports_to_obj_in_world_space()
    {
        var compiled = SceneCompiler.Compile(SceneJson.Load(Room));
        var obj = new StringWriter();
        var mtl = new StringWriter();
        ObjExporter.Write(compiled, obj, mtl, "room.mtl");

        // Splits on newlines and drops empty lines. The first line must name the MTL file passed
        // to Write.
        var lines = obj.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("mtllib room.mtl", lines[0]);
        Assert.Contains("o cup", lines);
        var mesh = compiled.Meshes[0].Mesh;
        Assert.Equal(mesh.Vertices.Count, lines.Count(l => l.StartsWith("v ")));
        Assert.Equal(mesh.Triangles.Count, lines.Count(l => l.StartsWith("f ")));
        // Every vertex X lies within the cup's world bounds of 0 to 2, so vertices are written
        // already transformed.
        Assert.All(lines.Where(l => l.StartsWith("v ")), l => Assert.InRange(double.Parse(l.Split(' ')[1]), 0, 2));
        // The one material used appears in the MTL as mat_0.
        Assert.Contains("newmtl mat_0", mtl.ToString());
    }

    [Fact]
    public void A_small_gltf_is_read_with_its_mesh()
    {
        // Three vertices of one triangle are copied into raw bytes and embedded as a base64 data
        // URI buffer.
        var positions = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
        var bytes = new byte[positions.Length * 4];
        Buffer.BlockCopy(positions, 0, bytes, 0, bytes.Length);
        var gltf = new JsonObject
        {
            ["asset"] = new JsonObject { ["version"] = "2.0" },
            ["buffers"] = new JsonArray(new JsonObject { ["byteLength"] = bytes.Length, ["uri"] = "data:application/octet-stream;base64," + Convert.ToBase64String(bytes) }),
            ["bufferViews"] = new JsonArray(new JsonObject { ["buffer"] = 0, ["byteLength"] = bytes.Length }),
            ["accessors"] = new JsonArray(new JsonObject { ["bufferView"] = 0, ["componentType"] = 5126, ["count"] = 3, ["type"] = "VEC3" }),
            ["meshes"] = new JsonArray(new JsonObject { ["name"] = "tri", ["primitives"] = new JsonArray(new JsonObject { ["attributes"] = new JsonObject { ["POSITION"] = 0 } }) }),
            ["nodes"] = new JsonArray(new JsonObject { ["name"] = "body", ["mesh"] = 0, ["translation"] = new JsonArray(0, 0, 5) }),
            ["scenes"] = new JsonArray(new JsonObject { ["nodes"] = new JsonArray(0) }),
        };
        var model = Gltf.Read(System.Text.Encoding.UTF8.GetBytes(gltf.ToJsonString()));

        var part = Assert.Single(model.Parts);
        Assert.Equal(3, part.Mesh.Vertices.Count);
        Assert.Single(part.Mesh.Triangles);
        Assert.Equal(1, part.Mesh.Vertices[1].X, 6);
        // Without scenes only parentless nodes are roots, so a child's mesh is read once, under its parent.
        gltf.Remove("scenes");
        // The parent node holds the translation and the child holds the mesh. The child's origin
        // vertex reads back at Z = 5, so the parent transform reaches the mesh exactly once.
        gltf["nodes"] = new JsonArray(new JsonObject { ["translation"] = new JsonArray(0, 0, 5), ["children"] = new JsonArray(1) }, new JsonObject { ["mesh"] = 0 });
        part = Assert.Single(Gltf.Read(System.Text.Encoding.UTF8.GetBytes(gltf.ToJsonString())).Parts);
        Assert.Equal(5, part.Mesh.Vertices[0].Z, 6);
    }

    [Theory]
    [InlineData("""{ "name": "x" }""")]
    [InlineData("""{ "entity": { "id": "a", "geometry": { "box": {}, "sphere": {} } } }""")]
    [InlineData("""{ "entity": { "transform": {} } }""")]
    public void Malformed_scenes_are_refused(string json)
    {
        // Refused at load: a scene without entities, an entity with two geometry kinds, and an
        // entity without an id.
        Assert.Throws<SceneLoadException>(() => SceneJson.Load(json));
    }

    [Fact]
    public void Duplicate_ids_anywhere_in_the_tree_are_refused()
    {
        // The two "a" ids sit at different depths, so loading passes and only compilation refuses
        // them.
        var scene = SceneJson.Load("""{ "entities": [ { "id": "a" }, { "id": "b", "children": [ { "id": "a" } ] } ] }""");
        Assert.Throws<SceneCompileException>(() => SceneCompiler.Compile(scene));
    }

    [Fact]
    public void Bounds_segment_and_ray_tests()
    {
        // Vec3.One acts as the half-size, so the box spans Z 4 to 6 and the ray along +Z from the
        // origin hits at distance 4.
        var box = Bounds3.FromCenter(new Vec3(0, 0, 5), Vec3.One);
        Assert.True(box.Hit(Vec3.Zero, new Vec3(0, 0, 1), out var at));
        Assert.Equal(4, at, 6);
        Assert.False(box.Hit(Vec3.Zero, new Vec3(0, 0, -1), out _));
        // The segment ending at Z = 3 stops short of the box, while the one ending at 4.5 reaches
        // into it.
        Assert.False(box.Crosses(Vec3.Zero, new Vec3(0, 0, 3)));
        Assert.True(box.Crosses(Vec3.Zero, new Vec3(0, 0, 4.5)));
    }

    [Fact]
    public void Landmark_prefixes_classify_nodes()
    {
        // The seat_ prefix gives Seat and leaves "chair" as the id. A bare grip is a Grip, and
        // body matches no landmark.
        Assert.True(Landmarks.Classify("seat_chair", out var kind, out var id));
        Assert.Equal((LandmarkKind.Seat, "chair"), (kind, id));
        Assert.True(Landmarks.Classify("grip", out kind, out _));
        Assert.Equal(LandmarkKind.Grip, kind);
        Assert.False(Landmarks.Classify("body", out _, out _));
    }
}
