/*
 * Spawns a prefab with a `hud` component and checks what `Hud.Tick` produces: its anchor and title
 * are kept, and its rows are evaluated, so "HP {{1 + 2}}" becomes "HP 3". It then draws that frame
 * into a 320x180 `Raster` with `Hud.Draw` and samples pixel alpha to check where the panel landed.
 */
using SceneMaker;
using World;

namespace GameRunner.Tests;

public class StageHudTests
{
    [Fact]
    public void AHudPanelIsEvaluatedAndLaidOutCentredAtTheTop()
    {
        var rows = SceneValue.List([SceneValue.String("HP {{1 + 2}}")]);
        var hud = SceneValue.Map(new Dictionary<string, SceneValue>
            { ["anchor"] = SceneValue.String("top"), ["title"] = SceneValue.String("Guard"), ["rows"] = rows });
        var guard = new EntityDef("guard", new TransformDef(Vec3.Zero, Vec3.Zero, Vec3.One), null, null, null, null, null, [],
            new Dictionary<string, SceneValue> { ["hud"] = hud }, []);
        var world = new World.World { Prefabs = new PrefabTable(new Dictionary<string, EntityDef> { ["guard"] = guard },
            new Dictionary<string, MaterialDef>(), null) };
        world.Spawn(new SpawnRecord("guard", null, "", null, null, null, ""));

        // The world holds one entity with a hud, so `Tick` yields exactly one frame.
        var frame = Assert.Single(Hud.Tick(world));
        Assert.Equal(("top", "Guard"), (frame.Anchor, frame.Title));
        Assert.Equal(["HP 3"], frame.Lines);

        var raster = new Raster();
        raster.Begin(320, 180);
        Hud.Draw(raster, [frame], 40, 172);
        // Alpha is byte 3 of each RGBA pixel, addressed with the raster's own width.
        byte Alpha(int x, int y) => raster.Pixels[(y * raster.W + x) * 4 + 3];
        // The panel sits centred below the top edge and leaves the sides and the bottom clear.
        Assert.NotEqual(0, Alpha(160, 20));
        // Checks are made at x 10 near the left side and at y 120 well below the panel.
        Assert.Equal(0, Alpha(10, 20));
        Assert.Equal(0, Alpha(160, 120));
    }
}
