using SceneMaker;
using World;

namespace GameRunner.Tests;

public class GridTests
{
    /// <summary>A 6 m floor to stand on, a solid table two cells ahead of the player, and a
    /// person the player faces to the right.</summary>
    static World.World Room()
    {
        var defs = new Dictionary<string, EntityDef>
        {
            ["floor"] = Stock.Def("floor", new Vec3(0, -0.05, 0), collider: new ColliderDef(ColliderKind.Box, Vec3.Zero, new Vec3(6, 0.1, 6), 0)),
            ["table"] = Stock.Def("table", new Vec3(0, 0.4, 2), collider: new ColliderDef(ColliderKind.Box, Vec3.Zero, new Vec3(1, 0.8, 0.6), 0)),
            ["hero"] = Stock.Def("hero", Vec3.Zero, components: Stock.Fields(("controller", SceneValue.String("player")))),
            ["mara"] = Stock.Def("mara", new Vec3(-2, 0, 0), components: Stock.Fields(("persona", SceneValue.String("mara")))),
        };
        var world = new World.World { Prefabs = new PrefabTable(defs, new Dictionary<string, MaterialDef>(), _ => null) };
        foreach (var id in defs.Keys) world.Spawn(new SpawnRecord(id, null, "", null, null, null, ""));
        return world;
    }

    /// <summary>One frame asking for the intent, then two idle seconds for it to play out.</summary>
    static void Press(GridMovement movement, World.World world, GridIntent intent, EventLog log)
    {
        movement.StepPlayer(world, world.Player!, intent, 1 / 60f, log);
        for (var frame = 0; frame < 120; frame++) movement.StepPlayer(world, world.Player!, default, 1 / 60f, log);
    }

    [Fact]
    public void The_player_steps_cell_by_cell_until_a_solid_bars_the_way()
    {
        var world = Room();
        var log = new EventLog();
        var movement = GridMovement.Attach(world, 1, 45, new Dictionary<string, ActionSpec>());
        Assert.True(movement.Any);
        GridIntent forward = new(0, 1), left = new(1, 0);

        movement.StepPlayer(world, world.Player!, forward, 0.25f, log);
        Assert.InRange(world.Player!.Position.Z, 0.3, 0.5);
        Press(movement, world, default, log);
        var move = Assert.Single(log.Events);
        Assert.Equal(("hero", "Move", "[0,0,1]"), (move.Actor, move.Verb, move.Value));
        Assert.Contains("mara", move.Observers);
        // The table's cell (grown by a body's half width) is barred.
        Press(movement, world, forward, log);
        Stock.Near(new Vec3(0, 0, 1), world.Player.Position);

        Press(movement, world, left, log);
        Assert.Equal(("Turn", 45d), (log.Events[^1].Verb, world.Player.Rotation.Y));
        // Facing +X+Z: the diagonal step would cut the table's corner and is refused.
        Press(movement, world, forward, log);
        Stock.Near(new Vec3(0, 0, 1), world.Player.Position);
        Press(movement, world, left, log);
        Press(movement, world, forward, log);
        Stock.Near(new Vec3(1, 0, 1), world.Player.Position);

        // The logged steps and turns put a replayed body where this one got to.
        var replayed = Room();
        foreach (var e in log.Events) Stage.Apply(replayed, e);
        Stock.Near(world.Player.Position, replayed.Player!.Position);
        Assert.Equal(90, replayed.Player.Rotation.Y);
    }

    [Fact]
    public void A_seeker_walks_round_the_table_to_the_one_it_seeks()
    {
        var world = Room();
        var log = new EventLog();
        var movement = GridMovement.Attach(world, 1, 45, new Dictionary<string, ActionSpec>());
        Stage.Apply(world, WorldTests.Direct("mara", ("seek", SceneValue.String("hero"))));
        world.Player!.Position = new Vec3(0, 0, 3);

        for (var frame = 0; frame < 600; frame++) movement.StepNpcs(world, 1 / 60f, log, "");
        var at = world.Get("mara")!.Position;
        Assert.True(Math.Max(Math.Abs(at.X), Math.Abs(at.Z - 3)) <= 1.01, $"mara stopped at {at.X},{at.Z}");
        Assert.All(log.Events, e => Assert.Equal("Move", e.Verb));
        // Engaged with the player, she holds still.
        Stage.Apply(world, WorldTests.Direct("mara", ("seek", SceneValue.String("roam"))));
        movement.StepNpcs(world, 1, log, "mara");
        Assert.Equal(at, world.Get("mara")!.Position);
    }

    [Fact]
    public void A_seat_is_approached_from_the_side_it_faces()
    {
        var world = Stock.World();
        var seat = world.Get("stool")!;
        Assert.True(Anchors.IsSupport(seat.Anchor));
        Stock.Near(new Vec3(0, 0.5, 5), Anchors.SupportPosition(world, seat));
        Stock.Near(new Vec3(0, 0, 5.65), Anchors.ApproachPosition(world, seat, 0));
        Assert.False(Anchors.IsSupport(world.Get("key")!.Anchor));
    }
}
