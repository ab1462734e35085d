/*
 * Plays the sample room through PlaySession with the offline talk services, then checks episodes.
 * An episode is encoded to JSONL and decoded, restored at any record, and resumed from record 0 so
 * recording starts anew. It is replayed with camera cuts and captions, and exported as a film
 * cast. Save slots are listed, damaged files refused, and export names built. Played uses a fixed
 * seed and a fixed run of ticks and commands, and Bind reattaches the game's tables to each world
 * an episode rebuilds.
 */
using System.Text.Json;
using Drama;
using SceneMaker;
using TalkyLlm;
using World;

namespace GameRunner.Tests;

public class EpisodeTests
{
    /// <summary>The sample room as the program plays it: built by PlaySession (which starts the
    /// recorder), the boot cue settled, the candle taken, a line said to Mara and answered.</summary>
    static (GameManifest Game, PlaySession Played) Played()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "data", "room");
        var sources = FileBundles.ReadDirectory(folder);
        // The cartridge is compiled from the folder and loaded exactly as in play.
        var game = CartridgeJson.Load(DramaCompiler.CompileCartridge(sources, "room").Canonical(), "room");
        var played = PlaySession.Build(game, TalkyGameServices.Offline(GameTalky.Options(game, "episode-tests")), seed: 7);
        // Ten half-second ticks let the boot cue settle before the player acts.
        for (var i = 0; i < 10; i++) played.Stage.TickTree(0.5f);
        Commands.Submit("/do take candle", "", game, played.World, played.Loop, played.Dialogue);
        // Forty more half-second ticks follow the two commands, giving Mara's answer time to
        // arrive.
        Commands.Submit("Good evening", "mara", game, played.World, played.Loop, played.Dialogue);
        for (var i = 0; i < 40; i++) played.Stage.TickTree(0.5f);
        return (game, played);
    }

    /// <summary>
    /// The continuation given here should come back only when the episode is read at its last
    /// record.
    /// </summary>
    static Episode Capture(PlaySession played, EpisodeMeta meta) =>
        played.Recorder.Capture(played.Dialogue.Events, played.Loop.Turn, meta, new Continuation { Cue = "goodnight" });

    /// <summary>
    /// A rebuilt world gets its prefabs, programs, personas and duets from the game in one tuple
    /// assignment.
    /// </summary>
    static Action<World.World> Bind(GameManifest game) => w => (w.Prefabs, w.Programs, w.Personas, w.Duets) = (game.Prefabs, game.Programs, game.Personas, game.Duets);

    /// <summary>What the world is made of: its entities, records and player.</summary>
    static string Stuff(World.World world)
    {
        // Serializing entities, spawns, player and outcome together lets two worlds be compared by
        // one string.
        var dto = WorldStore.Capture(world);
        return JsonSerializer.Serialize((dto.Entities, dto.Spawns, dto.Player, dto.Outcome));
    }

    [Fact]
    public void A_played_session_is_saved_read_back_and_restored_at_a_chosen_record()
    {
        var (game, played) = Played();
        var log = played.Dialogue.Events;
        var meta = new EpisodeMeta { Label = "Evening", RecordedAt = "2026-01-01T10:00:00Z", Scene = "room", Id = EpisodeMeta.NewId() };
        var episode = EpisodeJsonl.Decode(EpisodeJsonl.Encode(Capture(played, meta)));

        Assert.Equal(("Evening", "room", log.Events.Count), (episode.Meta.Label, episode.Meta.Scene, episode.Records.Count));
        // Reading at the record count applies every record, so the world must equal the one just
        // played.
        var end = episode.At(episode.Records.Count, Bind(game));
        Assert.Equal(Stuff(played.World), Stuff(end.World));
        Assert.Equal(("goodnight", episode.LastTick), (end.Continuation?.Cue, end.Tick));

        // Just before the candle is taken, and just after.
        var take = log.Events.First(e => e.Verb == "Take").Seq;
        // At(take) stops before the Take event, whose Seq is take, so nothing is held yet.
        Assert.Null(episode.At(take, Bind(game)).World.HeldBy("player"));
        // At(take + 1) includes that event, so the candle is in the player's hand.
        var after = episode.At(take + 1, Bind(game));
        Assert.Equal("candle", after.World.HeldBy("player")?.Id);
        Assert.Null(after.Continuation);
        // The rebuilt history repeats the first take + 1 events field by field, observers
        // included.
        Assert.Equal(log.Events.Take(take + 1).Select(e => (e.Seq, e.Actor, e.Verb, e.Value, e.Target, string.Join(",", e.Observers))),
            after.History.Events.Select(e => (e.Seq, e.Actor, e.Verb, e.Value, e.Target, string.Join(",", e.Observers))));
    }

    [Fact]
    public void A_branch_at_record_0_starts_from_the_world_before_the_boot_and_records_anew()
    {
        var (game, played) = Played();
        var episode = Capture(played, new EpisodeMeta());

        // Record 0 is the initial world, before the boot cue added anything.
        var state = episode.At(0, Bind(game));
        Assert.Empty(state.World.Entities);
        Assert.Empty(state.History.Events);
        Assert.Null(state.Continuation);

        // Resuming with no records yet leaves the recorder empty, ready to record the branch.
        var resumed = EpisodeRecorder.Resume(episode.Initial, state.Records, state.History);
        Assert.False(resumed.Any);
        state.History.Add("player", "Say", EventRoles.None, "Hello?", []);
        // The capture records the new event at the tick given, 5.
        resumed.Capture(state.History, 5);
        // The branch's first event gets Seq 0, since its history starts empty.
        Assert.Equal([(5, 0, "Hello?")], resumed.Records.Select(r => (r.Tick, r.Event.Seq, r.Event.Value)));
    }

    [Fact]
    public void A_replay_orbits_until_its_first_cut_holds_each_line_for_its_length_and_captions_it()
    {
        var log = new EventLog();
        var records = new List<EpisodeRecord>
        {
            new(0, log.Add("hero", "Say", EventRoles.None, "Evening.", [])),
            new(900, log.Add("hero", "Direct", EventRoles.None, Stage.EncodeDirect([KeyValuePair.Create("state.coins", SceneValue.Number(3))]), [])),
            new(960, log.Add("", "Camera", EventRoles.None, "lamp", [])),
            new(960, log.Add("hero", "Say", EventRoles.None, "Room?", [])),
        };
        // At twice the pace. The first line is voiced for 100 ticks; the second reads in the
        // timing's minimum 1.5 s and lingers 1.5 s more: 180 ticks.
        var replay = new ReplayDirector(records, 2, e => e.Value == "Evening." ? 100 : 0, DialogueTiming.Default);
        // Stock.World supplies the player and the lamp used as a camera.
        var world = Stock.World();
        void Frames(int n) { for (var i = 0; i < n; i++) replay.Advance(world, 1); }

        // Each frame advances 1 at pace 2, so 49 frames reach tick 98, still inside the first
        // line's 100 ticks.
        Frames(49);
        Assert.Equal((98, 1), (replay.Tick, replay.Player.Revealed));
        Assert.False(world.Player!.State.ContainsKey("coins"));
        // At tick 100 the first line is done and the Direct, recorded at tick 900, is applied.
        // This gap has been closed, so coins becomes 3.
        Frames(1);
        Assert.Equal((2, 3d), (replay.Player.Revealed, world.Player.State["coins"].AsNumber));
        // Before the first camera record, the replay's rig orbits instead of using the camera the
        // world resolves.
        var orbit = replay.Rig(world, world.Player, 16 / 9.0);
        Assert.NotEqual(Camera.Resolve(world, world.Player, replay.Tick).Eye, orbit.Eye);

        // Thirty frames later, at tick 160, the camera record and the second line are revealed.
        // They lie 60 recorded ticks after the Direct.
        Frames(30);
        Assert.Equal(("lamp", 4), (world.ActiveCamera, replay.Player.Revealed));
        Stock.Near(world.WorldPosition(world.Get("lamp")!), replay.Rig(world, world.Player, 16 / 9.0).Eye);
        // The second line runs 180 ticks from 160 to 340. The 89 frames reach 338, and the next
        // one reaches 340 and ends the replay.
        Frames(89);
        Assert.False(replay.Player.Done);
        Frames(1);
        Assert.True(replay.Player.Done);
        // Caption times are seconds at 60 ticks each: 0 to 100 ticks, then 160 to 340.
        Assert.Equal([("hero", "Evening.", 0d, 100 / 60d), ("hero", "Room?", 160 / 60d, 340 / 60d)],
            replay.Player.Captions().Select(c => (c.Actor, c.Text, c.Start, c.End)));
    }

    [Fact]
    public void A_recording_exports_as_a_film_cast()
    {
        var (game, played) = Played();
        var episode = Capture(played, new EpisodeMeta { Scene = "room" });
        var world = episode.Restore();
        Bind(game)(world);

        // The cast is emitted from the episode's restored world, with the game's tables bound so
        // prefabs resolve.
        var cast = StageCast.Emit(episode, world, new StageCast.Options());
        Assert.Equal("room", (string?)cast["scene"]);
        Assert.True((int)cast["frames"]! > 0);
        // Mara is cast as an actor and the candle as a prop, each keeping its prefab name.
        var entities = cast["entities"]!.AsArray().Select(e => ((string?)e!["id"], (string?)e["prefab"], (string?)e["kind"])).ToList();
        Assert.Contains(("mara", "mara", "actor"), entities);
        Assert.Contains(("candle", "candle", "prop"), entities);
        // The cast's captions are the played Say events with text, in order.
        Assert.Equal(played.Dialogue.Events.Events.Where(e => e is { Verb: "Say", Value.Length: > 0 }).Select(e => (e.Actor, e.Value)),
            cast["captions"]!.AsArray().Select(c => ((string)c!["actor"]!, (string)c["text"]!)));
    }

    [Fact]
    public void Save_slots_list_newest_first_and_keep_a_broken_file_listed()
    {
        // A fresh temporary folder per run is removed in the finally block, whatever the outcome.
        var folder = Path.Combine(Path.GetTempPath(), "episodes-" + Guid.NewGuid().ToString("N"));
        try
        {
            var files = new EpisodeFiles(folder);
            var (_, played) = Played();
            foreach (var (name, at) in new[] { ("older", "2026-01-01T10:00:00Z"), ("newer", "2026-01-02T10:00:00Z") })
                files.Write(name, EpisodeJsonl.Encode(Capture(played, new EpisodeMeta { Label = name, RecordedAt = at })));
            // The broken file's second line is not JSON, so it cannot be decoded.
            files.Write("broken", "{\"meta\":{}}\nnot json\n");

            var slots = files.List();
            // Slots come newest first by RecordedAt. A slot that cannot be read takes its file
            // name, with the episode extension, as its label.
            Assert.Equal(["newer", "older", "broken" + Launch.EpisodeExtension], slots.Select(s => s.Meta.Label));
            Assert.Equal([true, true, false], slots.Select(s => s.Enabled));
            // The broken slot stays listed but disabled, and its error names the failing line.
            Assert.Contains("line 2", slots[2].Error);
            Assert.Equal(played.Dialogue.Events.Events.Count, EpisodeJsonl.Decode(files.Read(slots[0].File)).Records.Count);
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    /// <summary>
    /// The cases are: a record without a verb, a record line cut short, an array where a map
    /// belongs, and a file without an initial line. Each must name its line or the missing part.
    /// </summary>
    [Theory]
    [InlineData("{\"meta\":{}}\n{\"initial\":{}}\n{\"tick\":1,\"seq\":0,\"actor\":\"a\",\"value\":\"\"}\n", "line 3")]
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
        // The name joins game, lowercased label with underscores, and UTC date-time as
        // yyyyMMdd-HHmmss, then the episode extension.
        Assert.Equal("room-a_bed_for_the_night-20260101-120000" + Launch.EpisodeExtension,
            EpisodeNames.Portable("A bed for the night", "room", new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc)));
        // A blank label with no game name falls back to Playthrough.
        Assert.Equal("Playthrough", EpisodeNames.Default(" ", ""));
    }
}
