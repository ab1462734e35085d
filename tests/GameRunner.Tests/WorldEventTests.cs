/*
 * Checks EventLog recording and how Stage events change a world: Direct fields and state,
 * outcomes, spawns, who has the floor, and handing over the controller. It also checks which event
 * verbs count as internal stagecraft.
 */
using SceneMaker;
using World;

namespace GameRunner.Tests;

public class WorldEventTests
{
    [Fact]
    public void Events_are_recorded_with_roles_and_observers()
    {
        var log = new EventLog();
        log.Add("player", "Say", EventRoles.Object("npc"), "Hello", ["npc", "guard", "npc"]);
        var give = log.Add("player", "Give", EventRoles.TargetObject("key", "npc"), "", ["npc"]);

        // A repeated observer is dropped, and the first-seen order is kept.
        Assert.Equal(["npc", "guard"], log.Events[0].Observers);
        // An event's Seq is its index in Events.
        Assert.Same(give, log.Events[give.Seq]);
    }

    [Fact]
    public void Stage_events_change_the_world_they_are_applied_to()
    {
        var world = Stock.World();
        var log = new EventLog();
        Stage.Emit(world, log, "hero", "Direct", Stage.EncodeDirect([
            KeyValuePair.Create("state.scene", SceneValue.String("cellar")),
            KeyValuePair.Create("pose", SceneValue.String("kneel")),
            KeyValuePair.Create("watch", SceneValue.String("lamp")),
        ]));
        // An outcome belongs to the world, so the actor is left empty.
        Stage.Emit(world, log, "", "Outcome", "escaped");
        var hero = world.Player!;
        Assert.Equal("cellar", hero.State["scene"].AsString);
        Assert.Equal(("kneel", "lamp"), (hero.Pose, Gaze.Target(hero)));
        Assert.Equal("escaped", world.Outcome);
        // Stage events are logged with no observers.
        Assert.All(log.Events, e => Assert.Empty(e.Observers));

        // "none" clears a word field and null clears a state entry.
        Stage.Apply(world, WorldTests.Direct("hero", ("watch", SceneValue.String("none")), ("state.scene", SceneValue.Null())));
        Assert.Equal("", Gaze.Target(hero));
        Assert.False(hero.State.ContainsKey("scene"));

        // A Spawn event places its record under the event's actor id; Say gives its speaker the floor.
        var replayed = new World.World { Prefabs = world.Prefabs };
        // The record asks for the "key" prefab with no id of its own, so it is placed under the
        // event's actor id, "lamp2".
        Stage.Apply(replayed, log.Add("lamp2", "Spawn", EventRoles.None, new SpawnRecord("key", null, "", new Vec3(2, 0, 0), null, null, "").Encode(), []));
        Stage.Apply(replayed, log.Add("lamp2", "Say", EventRoles.None, "Hi", []));
        Stock.Near(new Vec3(2, 0, 0), replayed.WorldPosition(replayed.Get("lamp2")!));
        // The floor belongs to the Say, which is the last event added, so its seq is NextSeq - 1.
        Assert.Equal(log.NextSeq - 1, replayed.Clocks.FloorSeq("lamp2"));
        // An entity that has never spoken has a floor seq of -1.
        Assert.Equal(-1, replayed.Clocks.FloorSeq("hero"));
    }

    [Fact]
    public void Controller_direction_hands_over_the_player()
    {
        var world = Stock.World();
        world.Spawn(new SpawnRecord("key", "robot", "", null, null, null, ""));
        Stage.Apply(world, WorldTests.Direct("robot", ("controller", SceneValue.String("player"))));
        Assert.Equal("robot", world.Player!.Id);
        // The entity that was the player before loses its controller.
        Assert.Equal(ControllerKind.None, world.Get("hero")!.Controller);
    }

    [Fact]
    public void Stagecraft_verbs_are_internal()
    {
        Assert.True(EventVerbs.IsInternal("Direct"));
        Assert.False(EventVerbs.IsInternal("Open"));
        // No verb listed in EventVerbs.All is internal.
        Assert.DoesNotContain(EventVerbs.All(), EventVerbs.IsInternal);
    }
}
