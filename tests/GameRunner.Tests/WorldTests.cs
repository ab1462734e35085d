/*
 * Builds a small stock world and tests spawning, world positions, sockets, built-in actions,
 * respawn and removal, and emotions. Stock.World parses an inline glTF body. It registers four
 * prefabs in a PrefabTable whose loader returns that body for "hero.gltf", spawns each prefab, and
 * every test starts from a fresh world. WorldTests.Direct wraps field assignments in a Direct
 * event for Stage.Apply, and the scripting and store tests reuse it.
 */
using System.Text;
using SceneMaker;
using SceneMaker.Geometry;
using World;

namespace GameRunner.Tests;

/// <summary>A small stock: a player whose body model has a right-hand socket, a room turned a
/// quarter with a lamp one metre in front of it, a key that can be taken, and a seat.</summary>
internal static class Stock
{
    /// <summary>
    /// A root node with one child, socket_hand_r, offset by (0.3, 1, 0); the socket assertions add
    /// this offset to the hero's position.
    /// </summary>
    const string Body = """
        {"asset":{"version":"2.0"},"scenes":[{"nodes":[0]}],
         "nodes":[{"name":"root","children":[1]},{"name":"socket_hand_r","translation":[0.3,1,0]}]}
        """;

    /// <summary>
    /// Rotation is yaw only and scale is one. The remaining definition slots are null or empty, and
    /// absent components become an empty dictionary.
    /// </summary>
    public static EntityDef Def(string id, Vec3 pos, double yaw = 0, Dictionary<string, SceneValue>? components = null,
        ColliderDef? collider = null, params EntityDef[] children) =>
        new(id, new TransformDef(pos, new Vec3(0, yaw, 0), Vec3.One), null, null, null, null, collider, children,
            components ?? new Dictionary<string, SceneValue>(), []);

    public static Dictionary<string, SceneValue> Fields(params (string Key, SceneValue Value)[] fields) =>
        fields.ToDictionary(f => f.Key, f => f.Value);

    public static World.World World()
    {
        var model = Gltf.Read(Encoding.UTF8.GetBytes(Body));
        var defs = new Dictionary<string, EntityDef>
        {
            ["hero"] = Def("hero", Vec3.Zero, components: Fields(("controller", SceneValue.String("player")),
                ("body", SceneValue.String("hero.gltf")), ("name", SceneValue.String("Hero")))),
            ["room"] = Def("room", Vec3.Zero, 90, children: Def("lamp", new Vec3(0, 0, 1))),
            ["key"] = Def("key", new Vec3(3, 0, 0), components: Fields(("takeable", SceneValue.Bool(true)))),
            ["stool"] = Def("stool", new Vec3(0, 0, 5), components: Fields(("anchor", SceneValue.Map(Fields(("pose", SceneValue.String("seated")))))),
                collider: new ColliderDef(ColliderKind.Box, new Vec3(0, 0.25, 0), new Vec3(0.5, 0.5, 0.5), 0)),
        };
        // The loader returns the parsed body only for hero.gltf and null for any other asset.
        var world = new World.World { Prefabs = new PrefabTable(defs, new Dictionary<string, MaterialDef>(), asset => asset == "hero.gltf" ? model : null) };
        // The hero spawns at x = 1, which puts its hand socket at (1.3, 1, 0).
        world.Spawn(new SpawnRecord("hero", null, "", new Vec3(1, 0, 0), null, null, ""));
        // The room is placed at (10, 0, 0), and its 0.5 is the arrival seconds that the respawn
        // test finds on the lamp.
        world.Spawn(new SpawnRecord("room", null, "", new Vec3(10, 0, 0), null, 0.5f, ""));
        world.Spawn(new SpawnRecord("key", null, "", null, null, null, ""));
        world.Spawn(new SpawnRecord("stool", null, "", null, null, null, ""));
        return world;
    }

    /// <summary>
    /// Compares each axis to six decimal places, because positions pass through rotations and are
    /// not exact.
    /// </summary>
    public static void Near(Vec3 expected, Vec3 actual)
    {
        Assert.Equal(expected.X, actual.X, 6);
        Assert.Equal(expected.Y, actual.Y, 6);
        Assert.Equal(expected.Z, actual.Z, 6);
    }
}

public class WorldTests
{
    [Fact]
    public void Spawned_entities_answer_position_holder_and_socket()
    {
        var world = Stock.World();
        var hero = world.Player!;
        Assert.Equal("Hero", hero.Name);
        Assert.True(hero.Person);
        // The lamp sits a metre along the room's +Z, which the room's quarter turn points along +X.
        Stock.Near(new Vec3(11, 0, 0), world.WorldPosition(world.Get("lamp")!));
        Assert.Equal("room", world.Get("lamp")!.ParentId);
        // The hero's (1, 0, 0) plus the body's (0.3, 1, 0) socket offset.
        Stock.Near(new Vec3(1.3, 1, 0), world.SocketPosition(hero, "hand_r"));

        Assert.True(WorldActions.ApplyBuiltin(world, "hero", "Take", "key"));
        Assert.Same(world.Get("key"), world.HeldBy("hero"));
        // A taken key follows the hand socket, so it sits exactly where the socket is.
        Stock.Near(new Vec3(1.3, 1, 0), world.WorldPosition(world.Get("key")!));
    }

    [Fact]
    public void Builtins_refuse_what_cannot_be_done()
    {
        var world = Stock.World();
        Assert.False(WorldActions.ApplyBuiltin(world, "hero", "Take", "lamp"));   // not takeable
        Assert.True(WorldActions.ApplyBuiltin(world, "hero", "Take", "key"));
        Assert.False(WorldActions.ApplyBuiltin(world, "hero", "Take", "key"));    // hand not free
        Assert.False(WorldActions.ApplyBuiltin(world, "hero", "Give", "key", "lamp")); // a lamp takes nothing
        Assert.False(WorldActions.ApplyBuiltin(world, "hero", "Dance", "key"));
        Assert.False(WorldActions.IsBuiltin("Dance"));

        Assert.True(WorldActions.ApplyBuiltin(world, "hero", "Place", "key", "stool"));
        Assert.Null(world.HeldBy("hero"));
        // The key now rests on the stool at height 0.5, and the hand is free again.
        Stock.Near(new Vec3(0, 0.5, 5), world.WorldPosition(world.Get("key")!));

        // A seat needs the posture hook to place a sitter, and takes one sitter at a time.
        Assert.False(WorldActions.ApplyBuiltin(world, "hero", "Support", "stool"));
        // The hook says where the sitter goes and which way it faces: the seat's position with yaw
        // 180, which the hero's rotation then shows.
        world.ResolveSupport = (w, actor, seat) => new SupportPlacement(w.WorldPosition(seat), 180);
        Assert.True(WorldActions.ApplyBuiltin(world, "hero", "Support", "stool"));
        Assert.Equal(new Support("stool", true, "seated"), world.Player!.Support);
        Assert.Equal(180, world.Player.Rotation.Y);
        // A second body from the hero prefab is spawned while the player is held, so the hero
        // stays the player. The stool already has a sitter, so twin is refused.
        world.Spawn(new SpawnRecord("hero", "twin", "", null, null, null, ""), holdPlayer: true);
        Assert.False(WorldActions.ApplyBuiltin(world, "twin", "Support", "stool"));
    }

    [Fact]
    public void Respawning_an_id_replaces_it_and_removal_takes_the_subtree()
    {
        var world = Stock.World();
        // The lamp arrives as part of the room spawn and carries the room's 0.5 seconds.
        Assert.Contains(world.Arrived, a => a.Entity.Id == "lamp" && a.Seconds == 0.5f);
        var seq = world.SpawnSeq;
        world.Spawn(new SpawnRecord("room", null, "", new Vec3(-4, 0, 0), null, null, ""));
        Assert.Single(world.Spawns, s => s.Id == "room");
        // Respawning under the same id keeps a single room entry in Spawns, while SpawnSeq
        // advances by two.
        Assert.Equal(seq + 2, world.SpawnSeq);
        // With the room at x = -4 and turned a quarter, the lamp's metre along +Z lands at (-3, 0,
        // 0).
        Stock.Near(new Vec3(-3, 0, 0), world.WorldPosition(world.Get("lamp")!));

        // Removing the room removes the lamp too and logs the lamp's departure with the given 2
        // seconds.
        world.Remove("room", 2);
        Assert.Null(world.Get("lamp"));
        Assert.Contains(world.Departed, d => d.Entity.Id == "lamp" && d.Seconds == 2);
        Assert.DoesNotContain(world.Spawns, s => s.Id == "room");

        // Another body built for the player waits while the player is held, then takes over.
        world.Spawn(new SpawnRecord("hero", "double", "", null, null, null, ""), holdPlayer: true);
        Assert.Equal("hero", world.Player!.Id);
        world.AttachPlayer("double");
        // Once double is the player, the old hero body has no controller. Removing double then
        // leaves no player at all.
        Assert.Equal(ControllerKind.None, world.Get("hero")!.Controller);
        world.Remove("double");
        Assert.Null(world.Player);
    }

    [Fact]
    public void Emotions_stack_cool_and_clear()
    {
        var world = Stock.World();
        var hero = world.Player!;
        // A plain 0.25 is a lasting joy; the "0.5 10s" after it stacks a 0.5 that lasts 10
        // seconds. At time 5 the level is 0.5, and at time 20 it falls back to 0.25.
        Stage.Apply(world, Direct("hero", ("emotion.joy", SceneValue.Number(0.25))));
        Stage.Apply(world, Direct("hero", ("emotion.joy", SceneValue.String("0.5 10s"))));
        world.Time = 5;
        Assert.Equal(0.5f, Feelings.Level(hero, "joy", world.Time), 5);
        world.Time = 20;
        Assert.Equal(0.25f, Feelings.Level(hero, "joy", world.Time), 5);
        // "none" clears the emotion, so no names remain.
        Stage.Apply(world, Direct("hero", ("emotion.joy", SceneValue.String("none"))));
        Assert.Empty(Feelings.Names(hero));
    }

    [Theory]
    [InlineData(new[] { "0.8" }, true, 0.8f, 0)]
    [InlineData(new[] { "0.8", "12s" }, true, 0.8f, 12)]
    [InlineData(new[] { "0.8 12" }, true, 0.8f, 12)]
    [InlineData(new[] { "0.8", "-3" }, false, 0.8f, -3)]
    [InlineData(new[] { "loud" }, false, 0f, 0)]
    public void Emotion_values_read_a_level_and_optional_seconds(string[] values, bool ok, float level, double seconds)
    {
        // TryRead takes a level and optional seconds, either as two strings or as one, with or
        // without an s suffix. Negative seconds fail but still output the parsed numbers; a
        // non-number fails with both at zero.
        Assert.Equal(ok, Feelings.TryRead(values, out var l, out var s));
        Assert.Equal(level, l);
        Assert.Equal(seconds, s);
    }

    /// <summary>
    /// Encodes the fields with Stage.EncodeDirect into a Direct event by actor, with no roles, on a
    /// fresh EventLog.
    /// </summary>
    internal static WorldEvent Direct(string actor, params (string Field, SceneValue Value)[] fields) =>
        new EventLog().Add(actor, "Direct", EventRoles.None,
            Stage.EncodeDirect(fields.Select(f => KeyValuePair.Create(f.Field, f.Value))), []);
}
