/*
 * Runs the library's headless jobs on the sample room cartridge, using the game's offline
 * services. The jobs covered are simulation into an episode, a game-test spec scored against what
 * happened, a prompt dump from a live room, a freeze of a scripted run, and the vocabulary spec
 * document. The offline services reply to a spoken line by echoing it with an "(echo)" prefix, and
 * several assertions depend on that text.
 */
using System.Text.Json.Nodes;
using Drama;
using TalkyLlm;
using World;

namespace GameRunner.Tests;

/// <summary>The library's headless jobs on the sample room, answered by the game's offline services.</summary>
public class HeadlessTests
{
    /// <summary>
    /// The room source is read from the test output directory, so room.drama must be copied there
    /// at build time.
    /// </summary>
    static string RoomDrama => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "room", "room.drama"));

    /// <summary>
    /// Compiles and loads room.drama, failing with the compiler's problem list if the build did not
    /// succeed.
    /// </summary>
    static GameManifest Room()
    {
        var built = DramaCompiler.CompileCartridge([new DramaSource("room.drama", RoomDrama)], "room");
        Assert.True(built.Succeeded, string.Join("\n", built.Problems));
        return CartridgeJson.Load(built.Canonical(), "room");
    }

    /// <summary>
    /// One scripted step: the player speaks to Mara.
    /// </summary>
    static readonly SimStep[] Greet = [new SimStep { Kind = "say", Actor = "player", Target = "mara", Value = "Good evening, have you a bed?" }];

    static async Task<Episode> Simulate(GameManifest game)
    {
        using var talky = TalkyGameServices.Offline(GameTalky.Options(game, "headless-tests"));
        // With `Improvise` off and `MaxTurns` 1, the run covers the boot cue plus the scripted
        // line and its replies; the JSONL output is decoded back into an `Episode`.
        return EpisodeJsonl.Decode(await Simulator.RunAsync(game, talky, new SimOptions { Cue = game.Start, Script = Greet, MaxTurns = 1, Improvise = false }));
    }

    [Fact]
    public async Task ASimulationRecordsTheBootAndTheScriptedExchange()
    {
        var episode = await Simulate(Room());

        var said = episode.Records.Select(r => r.Event).Where(e => e.Verb == "Say").Select(e => (e.Actor, e.Value)).ToList();
        // Mara's greeting comes from boot and appears exactly once, alongside six Spawn events.
        Assert.Single(said, ("mara", "Evening, traveller. Come in out of the wind."));
        Assert.Equal(6, episode.Records.Count(r => r.Event.Verb == "Spawn"));
        Assert.Contains(("player", "Good evening, have you a bed?"), said);
        Assert.Contains(("mara", "(echo) Good evening, have you a bed?"), said);
        Assert.Equal("Simulation", episode.Meta.Label);
        Assert.Equal("room:boot", episode.Meta.Scene);
    }

    [Fact]
    public async Task AGameTestPassesOnWhatHappenedAndFailsOnWhatDidNot()
    {
        var game = Room();
        using var talky = TalkyGameServices.Offline(GameTalky.Options(game, "headless-tests"));
        // The spec expects two events, a checkpoint after step 1 and one final state. The text
        // "(echo) good evening" is lower case, while the echoed line is "(echo) Good evening".
        var spec = GameTestSpec.Parse("""
            {
              "turns": 1,
              "steps": [ { "kind": "say", "actor": "player", "target": "mara", "value": "Good evening" } ],
              "events": [ { "actor": "mara", "verb": "Say", "value": { "contains": "(echo) good evening" } },
                          { "actor": "tobin", "verb": "Share Rumour" } ],
              "checkpoints": [ { "after": 1, "state": [ { "entity": "mara", "field": "room_given", "value": false } ] } ],
              "state": [ { "entity": "tobin", "field": "rumour_told", "value": true } ]
            }
            """);

        var report = await GameTest.RunAsync(game, talky, spec);

        // One failing check is enough to make the whole report fail.
        Assert.False(report.Passed);
        // The case-differing `contains` still passes, so value matching ignores case. Passing
        // checks are reported in spec order: events first, then checkpoints.
        Assert.Equal(new[] { "event mara Say", "checkpoint after step 1 state mara.room_given" },
            report.Checks.Where(c => c.Ok).Select(c => c.Label));
        // Failing checks carry a detail: "not recorded" for a missing event, and expected versus
        // actual for a state value.
        Assert.Equal(new[] { ("event tobin Share Rumour", "not recorded"), ("state tobin.rumour_told", "expected true, got false") },
            report.Checks.Where(c => !c.Ok).Select(c => (c.Label, c.Detail)));
    }

    [Fact]
    public void APromptDumpRendersMarasDraftedTurn()
    {
        // The offline echo commits no sense reading, so Mara's classifier is scripted here.
        var room = new Room(sense: new Scripted("1: no"));
        var recorder = new EpisodeRecorder(room.World, room.Log);
        room.Type("Good evening, have you a bed?", "mara");
        // Captures the log up to the room's current turn into an episode, tagged with the game's
        // scene key.
        var episode = recorder.Capture(room.Log, room.Loop.Turn, new EpisodeMeta { Scene = room.Game.SceneKey }, null);

        // The actor is selected by display name; the dump's heading shows both the name and the
        // id.
        var dump = PromptDump.Emit(episode, room.Game, new PromptDump.Options { Actor = "Mara" });

        Assert.Contains("## 1. Mara (mara)", dump);
        Assert.Contains("You are Mara, who keeps a small inn", dump);
    }

    [Fact]
    public async Task AFreezeBakesTheScriptedRunAndItsSamples()
    {
        var game = Room();
        // A seeded script with one step that fires the goodnight cue.
        var script = FreezeScript.Parse(JsonNode.Parse("""{ "seed": 3, "steps": [ { "kind": "cue", "value": "goodnight" } ] }"""));

        // Only room.drama is named as a source, and no asset bytes are supplied.
        var doc = await Freeze.RunAsync(game, script, ["room.drama"], new Dictionary<string, byte[]>());

        Assert.Equal("room", (string?)doc["id"]);
        Assert.Equal(2, doc["replay"]!["samples"]!.AsArray().Count);
        // The baked replay events include the text of Mara's goodnight line.
        Assert.Contains(doc["replay"]!["events"]!.AsArray(), e => e!.ToJsonString().Contains("Sleep well."));
    }

    [Fact]
    public void SpecDocListsTheScriptingFunctions()
    {
        var doc = SpecDoc.Render();

        // The rendered document starts with the registry heading and lists scripting functions
        // such as `state(`.
        Assert.StartsWith("# `.drama` vocabulary registry", doc);
        Assert.Contains("state(", doc);
    }
}
