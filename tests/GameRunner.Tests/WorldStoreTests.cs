/*
 * Checks that WorldStore.Capture and WorldStore.Restore round-trip a world through WorldDto. The
 * first test loads a world with a held item, emotions, a queued cue, a turn request and captured
 * control. It serializes the snapshot to JSON, restores it, and requires that a fresh capture
 * gives identical text. The second test nulls snapshot fields and drops entities to show the
 * defaults Restore fills in.
 */
using System.Text.Json;
using SceneMaker;
using World;

namespace GameRunner.Tests;

public class WorldStoreTests
{
    [Fact]
    public void A_restored_snapshot_is_the_same_world()
    {
        var world = Stock.World();
        world.Time = 3;
        world.Seed = 42;
        world.Turn = 7;
        WorldActions.ApplyBuiltin(world, "hero", "Take", "key");
        Stage.Apply(world, WorldTests.Direct("hero",
            ("state.inventory", SceneValue.Map(new Dictionary<string, SceneValue> { ["coins"] = SceneValue.Number(3) })),
            ("emotion.fear", SceneValue.String("0.6 4s")), ("wearing.head", SceneValue.String("a hat"))));
        world.QueueCue("ending", new Dictionary<string, SceneValue> { ["who"] = SceneValue.String("hero") });
        world.RequestTurn(world.Get("hero")!, 2, "lamp");
        world.Clocks.Spoke("hero", 1);
        world.CapturedControl = ControlCapture.Movement;

        // The snapshot goes through its JSON text, as a save would.
        var snapshot = Json(WorldStore.Capture(world));
        // Restore is given the DTO read back from JSON text, so anything lost in serialization
        // would show up in the comparison below.
        var restored = WorldStore.Restore(JsonSerializer.Deserialize<WorldDto>(snapshot)!);

        Assert.Equal(snapshot, Json(WorldStore.Capture(restored)));
        Assert.Equal("hero", restored.Player!.Id);
        Assert.Same(restored.Get("key"), restored.HeldBy("hero"));
        Stock.Near(world.WorldPosition(world.Get("lamp")!), restored.WorldPosition(restored.Get("lamp")!));
        // Fear was set to 0.6 for 4 seconds, and both worlds must report the same level at time 4.
        Assert.Equal(Feelings.Level(world.Player!, "fear", 4), Feelings.Level(restored.Player, "fear", 4));
        Assert.Equal("hero", restored.PendingBindings!["who"].AsString);
        Assert.True(restored.MovementCaptured);
    }

    [Fact]
    public void Cleared_snapshot_fields_restore_to_defaults()
    {
        var world = Stock.World();
        world.Time = 9;
        world.ActiveCamera = "lamp";
        world.CapturedControl = ControlCapture.Full;
        world.VisualEffects["spark"] = new VisualEffectCue("spark", "sparks", 10, "lamp", 3);
        var snapshot = WorldStore.Capture(world);
        snapshot.Time = null;
        snapshot.ActiveCamera = null;
        snapshot.ControlCapture = null;
        snapshot.VisualEffects = null;
        snapshot.Spawns = null;
        // Only the lamp remains, and its parent is cleared. The player is therefore gone, and the
        // lamp stands at its own (0, 0, 1) with no room turn.
        snapshot.Entities = snapshot.Entities.Where(e => e.Id == "lamp").ToList();
        snapshot.Entities[0].ParentId = null;

        var child = WorldStore.Restore(snapshot);
        // Null time, camera and control come back as 0, an empty string and no movement capture.
        Assert.Equal((0d, "", false), (child.Time, child.ActiveCamera, child.MovementCaptured));
        Assert.Empty(child.VisualEffects);
        Assert.Empty(child.Spawns);
        Assert.Equal(["lamp"], child.Entities.Select(e => e.Id));
        Stock.Near(new Vec3(0, 0, 1), child.WorldPosition(child.Entities[0]));
        Assert.Null(child.Player);
    }

    static string Json(WorldDto dto) => JsonSerializer.Serialize(dto);
}
