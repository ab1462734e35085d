/*
 * `RecordingGpu` stands in for the graphics device and logs the calls that matter to these tests.
 * `StageViewTests` builds small worlds from a fixed prefab stock: a box crate, a rigged hero read
 * from inline glTF, and a box screen with a canvas. The tests check per-frame draws, effect
 * particles over time, picking with a blocking wall, and a child stage rendering into the texture
 * that its parent draws.
 */
using System.Numerics;
using Drama;
using SceneMaker;
using TalkyLlm;
using World;

namespace GameRunner.Tests;

/// <summary>A device that draws nothing and writes down each call the stage makes.</summary>
internal sealed class RecordingGpu : IGpu
{
    /// <summary>
    /// One handle class serves as texture, mesh and figure. `Target` records whether a texture was
    /// created dynamic, and the child-stage test uses it to recognise its render target.
    /// </summary>
    public sealed class Handle : IGpuTex, IGpuMesh, IGpuFigure
    {
        public bool Target;
    }

    /// <summary>
    /// Only draw and target calls are logged; creating, updating and dropping resources leave no
    /// entry.
    /// </summary>
    public readonly List<(string Call, Handle? Tex, int Floats)> Calls = new();

    /// <summary>
    /// The texture is cast to `Handle`, so any texture passed in must have come from this device.
    /// </summary>
    void Log(string call, IGpuTex? tex = null, int floats = 0) => Calls.Add((call, (Handle?)tex, floats));

    public IGpuMesh NewMesh(float[] cpu, bool dynamic = false, int bands = 0, MaterialLook? material = null) => new Handle();
    public void UpdateMesh(IGpuMesh m, float[] cpu) { }
    public void DropMesh(IGpuMesh m) { }
    public void BeginTarget(IGpuTex target, in Atmosphere atm) => Log("BeginTarget", target);
    public void EndTarget() => Log("EndTarget");
    public void Draw(IGpuMesh mesh, in Matrix4x4 mvp, float alpha = 1, IGpuTex? tex = null, bool twoSided = false, int first = 0, int count = -1) => Log("Draw", tex);
    public void DrawImmediate(float[] cpu, int floats, in Matrix4x4 mvp, float alpha = 1, IGpuTex? tex = null) => Log("DrawImmediate", tex, floats);
    public void BeginFrame(in Atmosphere atm) => Log("BeginFrame");
    public void DrawVfx(float[] cpu, in Matrix4x4 viewProj, bool additive) => Log("DrawVfx", null, cpu.Length);
    public IGpuFigure NewFigure(FigureData figure, IReadOnlyList<IGpuTex?> textures) => new Handle();
    public void UpdateFigurePalette(IGpuFigure f, float[] palette) { }
    public void UpdateFigureDyn(IGpuFigure f, float[] dyn, int verts) { }
    public void DrawFigureDepth(IGpuFigure f, in Matrix4x4 mvp, float alpha, AppearanceEffect effect, FigureLight light) => Log("DrawFigureDepth");
    public void DrawFigure(IGpuFigure f, in Matrix4x4 mvp, float alpha, AppearanceEffect effect, FigureLight light, bool depth = false, int first = 0, int count = -1) => Log("DrawFigure");
    public void DropFigure(IGpuFigure f) { }
    public IGpuTex NewTexture(byte[] rgba, int w, int h, bool repeat, bool dynamic = false, bool linear = false) => new Handle { Target = dynamic };
    public void UpdateTexture(IGpuTex t, byte[] rgba, int w, int h, bool? wrap = null) { }
    public void DropTexture(IGpuTex t) { }
    public void Lens(double near, double far, double fovDeg, double aspect) { }
}

public class StageViewTests
{
    /// <summary>A one-triangle body whose only node is the joint of its skin: a rigged model.</summary>
    static byte[] Figure()
    {
        // Three vertices of three floats each, 36 bytes in total, which matches the declared
        // `byteLength`.
        float[] points = [-0.3f, 0, 0, 0.3f, 0, 0, 0, 1.7f, 0];
        var data = Convert.ToBase64String(points.SelectMany(BitConverter.GetBytes).ToArray());
        // The `$$$` raw string keeps the JSON braces literal and fills in only `{{{data}}}`. Node
        // 1 both carries the mesh and is the skin's only joint.
        return System.Text.Encoding.UTF8.GetBytes($$$"""
            {"asset":{"version":"2.0"},"scenes":[{"nodes":[0]}],
             "nodes":[{"name":"root","children":[1]},{"name":"hips","mesh":0}],
             "skins":[{"joints":[1]}],
             "meshes":[{"primitives":[{"attributes":{"POSITION":0}}]}],
             "buffers":[{"byteLength":36,"uri":"data:application/octet-stream;base64,{{{data}}}"}],
             "bufferViews":[{"buffer":0,"byteLength":36}],
             "accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3"}]}
            """);
    }

    /// <summary>
    /// Builds an entity at the origin with unit scale, an optional geometry, and the given
    /// components keyed by name.
    /// </summary>
    static EntityDef Def(string id, GeometryDef? geometry, params (string Key, SceneValue Value)[] components) =>
        new(id, new TransformDef(Vec3.Zero, Vec3.Zero, Vec3.One), geometry, null, null, null, null, [],
            components.ToDictionary(c => c.Key, c => c.Value), []);

    static GeometryDef Box(double w, double h, double d) => new(GeometryKind.Box, new Dictionary<string, SceneValue>
        { ["width"] = SceneValue.Number(w), ["height"] = SceneValue.Number(h), ["depth"] = SceneValue.Number(d) });

    /// <summary>The stock every test world draws from: a crate, a rigged hero, and a screen that
    /// carries a canvas.</summary>
    static PrefabTable Prefabs()
    {
        // The glTF is parsed once here and shared by every hero spawned from this table.
        var model = SceneMaker.Geometry.Gltf.Read(Figure());
        var canvas = SceneValue.Map(new Dictionary<string, SceneValue> { ["size"] = SceneValue.List([SceneValue.Number(64), SceneValue.Number(32)]) });
        var defs = new[]
        {
            Def("crate", Box(1, 1, 1)),
            Def("hero", new GeometryDef(GeometryKind.Model, new Dictionary<string, SceneValue> { ["asset"] = SceneValue.String("hero.gltf") })),
            Def("screen", Box(4, 2, 0.1), ("canvas", canvas)),
        }.ToDictionary(d => d.Id);
        // The asset resolver returns the model only for "hero.gltf" and null for anything else.
        return new PrefabTable(defs, new Dictionary<string, MaterialDef>(), asset => asset == "hero.gltf" ? model : null);
    }

    /// <summary>
    /// Replaces the world's prefab table with the test stock, then spawns each item at its
    /// position; it returns the same world so calls can be chained.
    /// </summary>
    static World.World Place(World.World world, params (string Prefab, Vec3 At)[] items)
    {
        world.Prefabs = Prefabs();
        foreach (var (prefab, at) in items) world.Spawn(new SpawnRecord(prefab, null, "", at, null, null, ""));
        return world;
    }

    static StageManifest Game() => new(new RenderConfig("standard", 1), new EnvironmentDef(null!, null!),
        VfxLibrary.Load(null), new Dictionary<string, MaterialDef>());

    /// <summary>
    /// Both resolver callbacks return null for every request.
    /// </summary>
    static StageView View(RecordingGpu gpu, World.World world) =>
        new(gpu, world, Game(), _ => null, _ => null);

    static readonly Camera.Rig Lens = new(new Vec3(0, 1, -6), new Vec3(0, 0, 1), 60, 0.05, 100);

    [Fact]
    public void AStageOfAMeshAndAFigureDrawsBothEveryFrame()
    {
        var gpu = new RecordingGpu();
        // The crate is drawn through the box mesh path and the hero through the figure path.
        using var view = View(gpu, Place(new World.World(), ("crate", new Vec3(-1, 0.5, 0)), ("hero", new Vec3(1, 0, 0))));
        for (var tick = 1; tick <= 3; tick++)
        {
            // The log is cleared before each frame so the counts below are per frame.
            gpu.Calls.Clear();
            view.Tick(1 / 60f);
            view.Draw(Lens, 320, 180, tick / 60.0, tick, false);
            // Each frame has exactly one mesh draw (the crate) and one figure draw (the hero), so
            // the rigged model is never sent through plain `Draw`.
            Assert.Equal(1, gpu.Calls.Count(c => c.Call == "Draw"));
            Assert.Equal(1, gpu.Calls.Count(c => c.Call == "DrawFigure"));
        }
    }

    [Fact]
    public void AnEffectFromTheLibraryEmitsParticlesOverTicksAndEnds()
    {
        var gpu = new RecordingGpu();
        var world = new World.World();
        // "smoke" rises from effects.json: twelve particles born over 1.5 s, each living 1.2 s.
        world.VisualEffects["fx"] = new VisualEffectCue("fx", "smoke", 0, "", 7);
        using var view = View(gpu, world);
        int Particles(int tick)
        {
            gpu.Calls.Clear();
            view.Draw(Lens, 320, 180, tick / 60.0, tick, false);
            // A particle is one quad: six vertices of seven floats.
            return gpu.Calls.Where(c => c.Call == "DrawVfx").Sum(c => c.Floats) / 42;
        }
        // Tick 6 is 0.1 s and tick 60 is 1 s, so fewer particles have been born early. At tick 240
        // (4 s) the last particle, born by 1.5 s and living 1.2 s, is gone by 2.7 s.
        var early = Particles(6);
        var later = Particles(60);
        Assert.InRange(early, 1, later - 1);
        Assert.Equal(0, Particles(240));
    }

    [Fact]
    public void PickingFindsTheEntityUnderTheScreenPointUnlessASolidWallIsInFront()
    {
        var world = Place(new World.World(), ("crate", new Vec3(0, 1, 0)));
        // The screen centre (160, 90) hits the crate, while a point 5 pixels from the left edge
        // hits nothing.
        Assert.Equal("crate", WorldPicking.Pick(world, Lens, 320, 180, 160, 90, _ => true)?.Id);
        Assert.Null(WorldPicking.Pick(world, Lens, 320, 180, 5, 90, _ => true));
        // The 4x2 screen is placed between the camera and the crate.
        world.Spawn(new SpawnRecord("screen", null, "", new Vec3(0, 1, -3), null, null, ""));
        world.Get("screen")!.Solid = true;
        // The filter accepts only the crate, yet the solid screen in front still blocks the pick.
        Assert.Null(WorldPicking.Pick(world, Lens, 320, 180, 160, 90, e => e.Id == "crate"));
    }

    [Fact]
    public void AChildStageRendersIntoItsCanvasOnTheParentStage()
    {
        // A minimal cartridge that only gives the harness something to load; the worlds are then
        // restocked by the test.
        var built = DramaCompiler.CompileCartridge([new DramaSource("stage.drama", """
            Game id stage
            floor box [2, 0.1, 2]
            Cue start boot
            Stage add floor
            Cue end
            """)], "stage");
        Assert.True(built.Succeeded, string.Join("\n", built.Problems));
        using var talky = TalkyGameServices.Offline(new TalkyGameOptions("stage-tests"));
        var harness = new StageHarness(CartridgeJson.Load(built.Cart, "stage"), talky);
        using var root = harness.Create(new StageMount("root", new World.World()));
        // The child mount's id "screen" matches the entity id of the screen spawned in the root
        // world below.
        var child = root.Mount(new StageMount("screen", new World.World()));
        // The harness hands each world the cartridge's stock; these worlds take the test's.
        Place(root.World, ("screen", new Vec3(0, 1, 0)));
        Place(child.World, ("crate", new Vec3(0, 1, -3)));
        var gpu = new RecordingGpu();
        using var tree = new StageTreeView(gpu, root, Game(), _ => null, _ => null, null!, null!);

        tree.Tick(1 / 60f);
        // Surfaces are rendered before the main `Draw`, so the child's picture is in the canvas
        // before the parent uses it.
        tree.RenderSurfaces(Lens, 320, 180);
        tree.Draw(Lens, 320, 180, 0, 0, false);

        var calls = gpu.Calls.Select(c => c.Call).ToList();
        // The first target pass in the log marks the child's rendering.
        int begin = calls.IndexOf("BeginTarget"), end = calls.IndexOf("EndTarget");
        // Both calls must be found, with `BeginTarget` coming before `EndTarget`.
        Assert.InRange(begin, 0, end);
        Assert.Contains("Draw", calls[begin..end]);
        var canvas = gpu.Calls[begin].Tex;
        // The target is a texture that was created dynamic.
        Assert.True(canvas!.Target);
        // The parent then draws the screen with the picture the child left in it.
        Assert.Contains(gpu.Calls.Skip(end), c => c.Call == "Draw" && c.Tex == canvas);
    }
}
