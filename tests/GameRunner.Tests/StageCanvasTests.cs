/*
 * Spawns a prefab that carries a `canvas` component and ticks a `CanvasSet` over the world. The
 * first tick rasterises the canvas and marks it dirty, and later ticks return it clean. `Forget`
 * drops the cached result, so the next tick paints it again.
 */
using SceneMaker;
using World;

namespace GameRunner.Tests;

public class StageCanvasTests
{
    [Fact]
    public void AWorldCanvasIsPaintedOnceAndRepaintedOnlyWhenForgotten()
    {
        // Helper that builds a two-number list, as used for both positions and sizes.
        SceneValue Pair(double a, double b) => SceneValue.List([SceneValue.Number(a), SceneValue.Number(b)]);
        var rect = SceneValue.Map(new Dictionary<string, SceneValue>
            { ["at"] = Pair(0, 0), ["size"] = Pair(4, 4), ["color"] = SceneValue.String("#ff0000") });
        // A 16x8 canvas with a dark background and one 4x4 red rectangle at its corner.
        var canvas = SceneValue.Map(new Dictionary<string, SceneValue>
        {
            ["size"] = Pair(16, 8), ["bg"] = SceneValue.String("#102030"),
            ["draw"] = SceneValue.List([SceneValue.Map(new Dictionary<string, SceneValue> { ["rect"] = rect })]),
        });
        var sign = new EntityDef("sign", new TransformDef(Vec3.Zero, Vec3.Zero, Vec3.One), null, null, null, null, null, [],
            new Dictionary<string, SceneValue> { ["canvas"] = canvas }, []);
        var world = new World.World { Prefabs = new PrefabTable(new Dictionary<string, EntityDef> { ["sign"] = sign },
            new Dictionary<string, MaterialDef>(), null) };
        // The spawn takes its id from the prefab, which is why `Forget` is later called with
        // "sign".
        world.Spawn(new SpawnRecord("sign", null, "", null, null, null, ""));
        var set = new CanvasSet();

        var first = Assert.Single(set.Tick(world));
        Assert.True(first.Dirty);
        Assert.Equal((16, 8), (first.Def.W, first.Def.H));
        // Pixels are RGBA in rows 16 wide, so (10, 5) starts at byte (5 × 16 + 10) × 4 = 360.
        byte[] Pixel(int x, int y) => first.Raster.Pixels.Skip((y * 16 + x) * 4).Take(4).ToArray();
        // (1, 1) falls inside the rectangle, while (10, 5) falls outside it and shows the
        // background color.
        Assert.Equal([255, 0, 0, 255], Pixel(1, 1));
        Assert.Equal([0x10, 0x20, 0x30, 255], Pixel(10, 5));

        Assert.False(Assert.Single(set.Tick(world)).Dirty);
        set.Forget("sign");
        Assert.True(Assert.Single(set.Tick(world)).Dirty);
    }
}
