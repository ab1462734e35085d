/*
 * Checks camera placement in World. A CameraShot eases between two spawned entities,
 * Cinematographer chooses which side to shoot a single from around walls, and Atmosphere resolves
 * environment writes. Camera.Resolve takes a tick, so each assertion reads the rig at one moment
 * of the shot.
 */
using System.Numerics;
using SceneMaker;
using World;

namespace GameRunner.Tests;

public class CameraTests
{
    [Fact]
    public void A_shot_eases_from_one_framing_to_the_other_from_its_start_tick()
    {
        var world = new World.World();
        world.Spawn(new SpawnRecord("near", null, "", new Vec3(0, 2, 0), null, null, ""));
        world.Spawn(new SpawnRecord("far", null, "", new Vec3(4, 2, 0), new Vec3(0, 90, 0), null, ""));
        // Smooth-step over one second from tick 60, the lens widening from 40° to 80°.
        world.Shot = new CameraShot { From = "near", To = "far", Seconds = 1, Ease = (int)Ease.SmoothStep, HasFov = true, FovFrom = 40, FovTo = 80, Start = 60 };

        Camera.Rig At(int tick) => Camera.Resolve(world, null, tick);
        Assert.Equal((0d, 40d), (At(0).Eye.X, At(60).FovDeg));
        // At tick 75, t is 15/60 = 0.25, and smooth-step 3t² − 2t³ gives 0.15625. Times the 4
        // metres between near and far, that is 0.625.
        Assert.Equal(0.625, At(75).Eye.X, 9);
        // Halfway, at tick 90, smooth-step gives 0.5: the eye is at 2 and the lens at 60°.
        Assert.Equal((2d, 60d), (At(90).Eye.X, At(90).FovDeg));
        Assert.Equal((4d, 80d), (At(500).Eye.X, At(500).FovDeg));
        // far is turned 90° about y, so the shot ends looking along +x.
        Stock.Near(new Vec3(1, 0, 0), At(500).Fwd);
        // A shot with no length is there at once.
        world.Shot = new CameraShot { From = "near", To = "far", Start = 60 };
        // With no Seconds the eye is at far even at tick 0, before the start tick.
        Assert.Equal(4, At(0).Eye.X);
    }

    [Fact]
    public void A_single_is_dealt_from_the_other_side_when_a_wall_stands_in_the_way()
    {
        // A 1×3×1 box, shared by east and west, which stand at x +1 and −1 beside mara.
        var wall = new ColliderDef(ColliderKind.Box, Vec3.Zero, new Vec3(1, 3, 1), 0);
        var defs = new Dictionary<string, EntityDef>
        {
            ["mara"] = Stock.Def("mara", Vec3.Zero, components: Stock.Fields(("persona", SceneValue.String("mara")))),
            ["east"] = Stock.Def("east", new Vec3(1, 1, 1.7), collider: wall),
            ["west"] = Stock.Def("west", new Vec3(-1, 1, 1.7), collider: wall),
        };
        var world = new World.World { Prefabs = new PrefabTable(defs, new Dictionary<string, MaterialDef>(), _ => null) };
        // Only mara and east are spawned; west has a def but blocks nothing until it is spawned.
        world.Spawn(new SpawnRecord("mara", null, "", null, null, null, ""));
        world.Spawn(new SpawnRecord("east", null, "", null, null, null, ""));
        var mara = world.Get("mara")!;
        Assert.True(Cinematographer.Subject(mara));

        // Thirty degrees off her facing, two metres out: the east side is walled.
        var deal = new Cinematographer.Deal(2, 30, 0.8, 40, 40, 0, 0, false);
        var placed = Cinematographer.Single(world, mara, deal, 1);
        // With east walled, the single is placed on side −1.
        Assert.Equal(-1, placed?.Side);
        Assert.True(Cinematographer.Clear(world, "mara", placed!.Eye, Camera.MountEye(world, mara)));
        // HoldSide forbids switching sides, so with the first side walled there is no shot.
        Assert.Null(Cinematographer.Single(world, mara, deal with { HoldSide = true }, 1));
        world.Spawn(new SpawnRecord("west", null, "", null, null, null, ""));
        // Both sides are walled now.
        Assert.Null(Cinematographer.Single(world, mara, deal, 1));
        // The line from (1,1,3) to her eye hits east's box; the line from x 0 clears both boxes.
        Assert.True(Cinematographer.Blocked(world, "mara", new Vec3(1, 1, 3), Camera.MountEye(world, mara)));
        Assert.False(Cinematographer.Blocked(world, "mara", new Vec3(0, 1, 3), Camera.MountEye(world, mara)));
    }

    [Fact]
    public void Environment_writes_move_the_atmosphere_and_an_empty_value_hands_a_leaf_back()
    {
        var world = Stock.World();
        Stage.Apply(world, WorldTests.Direct("", ("environment.sky.top", SceneValue.String("#ff0000")),
            ("environment.fog.near", SceneValue.Number(5)), ("environment.sun.direction", SceneValue.List([SceneValue.Number(0), SceneValue.Number(1), SceneValue.Number(0)]))));
        var moved = Atmosphere.Resolve(EnvironmentDef.Default, world.Environment);
        // #ff0000 resolves to the colour (1,0,0), and the bottom stays at the default sky.
        Assert.Equal((new Vector3(1, 0, 0), Atmosphere.DefaultSky, 5f), (moved.SkyTop, moved.SkyBottom, moved.FogNear));
        Assert.Equal(new Vec3(0, 1, 0), world.Environment.SunDirection);

        // An empty string hands sky.top back to the default.
        Stage.Apply(world, WorldTests.Direct("", ("environment.sky.top", SceneValue.String(""))));
        Assert.Equal(Atmosphere.DefaultSky, Atmosphere.Resolve(EnvironmentDef.Default, world.Environment).SkyTop);
        Assert.Contains("fog.near", EnvironmentState.Leaves);
    }
}
