using System.Numerics;
using SceneMaker;
using World;

namespace GameRunner.Tests;

public class CameraTests
{
    [Fact]
    public void A_shot_runs_from_its_start_tick_over_its_seconds()
    {
        var shot = new CameraShot { From = "a", To = "b", Seconds = 2, Start = 600 };
        Assert.Equal([0, 0, 0.5, 1, 1], new[] { 0, 600, 660, 720, 9000 }.Select(shot.Progress));
        Assert.Equal(1, new CameraShot { Start = 600 }.Progress(0));
    }

    [Fact]
    public void Environment_writes_move_the_atmosphere_and_an_empty_value_hands_a_leaf_back()
    {
        var world = Stock.World();
        Stage.Apply(world, WorldTests.Direct("", ("environment.sky.top", SceneValue.String("#ff0000")),
            ("environment.fog.near", SceneValue.Number(5)), ("environment.sun.direction", SceneValue.List([SceneValue.Number(0), SceneValue.Number(1), SceneValue.Number(0)]))));
        var moved = Atmosphere.Resolve(EnvironmentDef.Default, world.Environment);
        Assert.Equal((new Vector3(1, 0, 0), Atmosphere.DefaultSky, 5f), (moved.SkyTop, moved.SkyBottom, moved.FogNear));
        Assert.Equal(new Vec3(0, 1, 0), world.Environment.SunDirection);

        Stage.Apply(world, WorldTests.Direct("", ("environment.sky.top", SceneValue.String(""))));
        Assert.Equal(Atmosphere.DefaultSky, Atmosphere.Resolve(EnvironmentDef.Default, world.Environment).SkyTop);
        Assert.Contains("fog.near", EnvironmentState.Leaves);
    }
}
