using System.Text.Json;
using SceneMaker;
using World;

namespace GameRunner.Tests;

public class EpisodeTests
{
    /// <summary>Plays a little session onto the stock world, its camera following two people: a
    /// greeting, a state change, the lamp lit, the key taken, another spawned, a step; the tick
    /// advancing between captures.</summary>
    static (World.World World, EventLog Log, EpisodeRecorder Recorder, List<string> Snapshots) Played()
    {
        var world = Stock.World();
        world.CameraFollow = new CameraFollow { Target = "hero", Targets = ["hero", "lamp"], Framing = true, Distance = 2 };
        var log = new EventLog();
        var recorder = new EpisodeRecorder(world, log);
        var snapshots = new List<string> { Snapshot(world) };
        void At(int tick, Action act)
        {
            world.Turn = tick;
            act();
            recorder.Capture(log, tick);
            snapshots.Add(Snapshot(world));
        }
        At(10, () => Stage.Apply(world, log.Add("hero", "Say", EventRoles.Object("lamp"), "Evening.", ["lamp"])));
        At(20, () => Stage.Emit(world, log, "hero", "Direct", Stage.EncodeDirect([KeyValuePair.Create("state.coins", SceneValue.Number(3))])));
        At(25, () => Stage.Emit(world, log, "lamp", "Direct", Stage.EncodeDirect([KeyValuePair.Create("light.intensity", SceneValue.Number(2))])));
        At(30, () =>
        {
            WorldActions.ApplyBuiltin(world, "hero", "Take", "key");
            log.Add("hero", "Take", EventRoles.Target("key"), "", []);
        });
        At(40, () => Stage.Emit(world, log, "", "Spawn", new SpawnRecord("key", "key2", "", new Vec3(2, 0, 2), null, null, "").ToString()));
        At(50, () => Stage.Apply(world, log.Add("hero", "Move", EventRoles.None, "[1,0,1]", [])));
        return (world, log, recorder, snapshots);
    }

    static string Snapshot(World.World world) => JsonSerializer.Serialize(WorldStore.Capture(world));

    static Action<World.World> Bind(World.World live) => w => w.Prefabs = live.Prefabs;

    [Fact]
    public void A_recorded_session_is_restored_from_its_file_at_any_record()
    {
        var (world, log, recorder, snapshots) = Played();
        var meta = new EpisodeMeta { Label = "Evening", RecordedAt = "2026-01-01T10:00:00Z", Scene = "stock", Id = EpisodeMeta.NewId() };
        var episode = EpisodeJsonl.Decode(EpisodeJsonl.Encode(recorder.Capture(log, 60, meta, new Continuation { Cue = "ending" })));

        Assert.Equal(("Evening", "stock", 50), (episode.Meta.Label, episode.Meta.Scene, episode.LastTick));
        for (var k = 0; k <= log.Events.Count; k++)
        {
            var state = episode.At(k, Bind(world));
            Assert.Equal(snapshots[k], Snapshot(state.World));
            Assert.Equal(log.Events.Take(k).Select(e => (e.Seq, e.Actor, e.Verb, e.Value, e.Target, string.Join(",", e.Observers))),
                state.History.Events.Select(e => (e.Seq, e.Actor, e.Verb, e.Value, e.Target, string.Join(",", e.Observers))));
            Assert.Equal(k == 0 ? 0 : episode.Records[k - 1].Tick, state.Tick);
        }
        Assert.Equal("ending", episode.At(episode.Records.Count, Bind(world)).Continuation?.Cue);
    }

    [Fact]
    public void A_branch_at_record_0_starts_from_the_first_world_and_records_anew()
    {
        var (world, log, recorder, snapshots) = Played();
        var episode = recorder.Capture(log, 60, new EpisodeMeta(), new Continuation { Cue = "ending" });

        var state = episode.At(0, Bind(world));
        Assert.Equal(snapshots[0], Snapshot(state.World));
        Assert.Empty(state.History.Events);
        Assert.Null(state.Continuation);

        var resumed = EpisodeRecorder.Resume(episode.Initial, state.Records, state.History);
        Assert.False(resumed.Any);
        state.History.Add("hero", "Say", EventRoles.None, "Again.", []);
        resumed.Capture(state.History, 5);
        Assert.Equal([(5, 0, "Again.")], resumed.Records.Select(r => (r.Tick, r.Event.Seq, r.Event.Value)));
    }

    [Fact]
    public void A_replay_holds_each_line_for_its_length_and_captions_it()
    {
        var log = new EventLog();
        var records = new List<EpisodeRecord>
        {
            new(0, log.Add("hero", "Say", EventRoles.None, "Evening.", [])),
            new(900, log.Add("hero", "Direct", EventRoles.None, Stage.EncodeDirect([KeyValuePair.Create("state.coins", SceneValue.Number(3))]), [])),
            new(960, log.Add("hero", "Say", EventRoles.None, "Room?", [])),
        };
        // The first line is voiced for 100 ticks; the second reads in the timing's minimum 1.5 s
        // and lingers 1.5 s more: 180 ticks.
        var player = new EpisodePlayer(records, e => e.Value == "Evening." ? 100 : 0, DialogueTiming.Default);
        var world = Stock.World();

        Assert.Equal([0, 100, 160], Enumerable.Range(0, 3).Select(player.RevealTick));
        Assert.Equal(340, player.TotalTicks);
        player.Advance(99, world);
        Assert.Equal(1, player.Revealed);
        Assert.False(world.Player!.State.ContainsKey("coins"));
        player.Advance(100, world);
        Assert.Equal((2, 3d), (player.Revealed, world.Player.State["coins"].AsNumber));
        player.Advance(339, world);
        Assert.False(player.Done);
        player.Advance(340, world);
        Assert.True(player.Done);
        Assert.Equal([("hero", "Evening.", 0d, 100 / 60d), ("hero", "Room?", 160 / 60d, 340 / 60d)],
            player.Captions().Select(c => (c.Actor, c.Text, c.Start, c.End)));
    }

    [Fact]
    public void Save_slots_list_newest_first_and_keep_a_broken_file_listed()
    {
        var folder = Path.Combine(Path.GetTempPath(), "episodes-" + Guid.NewGuid().ToString("N"));
        try
        {
            var files = new EpisodeFiles(folder);
            var (_, log, recorder, _) = Played();
            foreach (var (name, at) in new[] { ("older", "2026-01-01T10:00:00Z"), ("newer", "2026-01-02T10:00:00Z") })
                files.Write(name, EpisodeJsonl.Encode(recorder.Capture(log, 60, new EpisodeMeta { Label = name, RecordedAt = at }, null)));
            files.Write("broken", "{\"meta\":{}}\nnot json\n");

            var slots = files.List();
            Assert.Equal(["newer", "older", "broken" + Launch.EpisodeExtension], slots.Select(s => s.Meta.Label));
            Assert.Equal([true, true, false], slots.Select(s => s.Enabled));
            Assert.Contains("line 2", slots[2].Error);
            Assert.Equal(6, EpisodeJsonl.Decode(files.Read(slots[0].File)).Records.Count);
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData("{\"meta\":{}}\n{\"initial\":{}}\n{\"tick\":1,\"seq\":0,\"actor\":\"a\",\"value\":\"\",\"roles\":{},\"observers\":[]}\n", "line 3")]
    [InlineData("{\"meta\":{}}\n{\"initial\":{}}\n{\"tick\":1,\"seq\":0,\"actor\":\"a\",\"verb\":\"Say\",\"value\":\"hi\"\n", "line 3")]
    [InlineData("{\"meta\":{}}\n[1, 2]\n{\"initial\":{}}\n", "line 2")]
    [InlineData("{\"meta\":{}}\n{\"tick\":1,\"seq\":0,\"actor\":\"a\",\"verb\":\"Say\",\"value\":\"hi\"}\n", "no initial world")]
    public void A_damaged_episode_is_refused_naming_the_line(string text, string reason)
    {
        var error = Assert.Throws<FormatException>(() => EpisodeJsonl.Decode(text));
        Assert.Contains(reason, error.Message);
    }

    [Fact]
    public void Portable_names_tell_game_label_and_time()
    {
        Assert.Equal("room-a_bed_for_the_night-20260101-120000" + Launch.EpisodeExtension,
            EpisodeNames.Portable("A bed for the night", "room", new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc)));
        Assert.Equal("Playthrough", EpisodeNames.Default(" ", ""));
    }
}
