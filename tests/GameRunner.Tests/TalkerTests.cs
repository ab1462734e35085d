/*
 * Plays the sample room cartridge end to end and checks the results. Room compiles the room data
 * plus an optional extra drama source, then builds a world, a dialogue session and a talker loop.
 * It plays the boot and start cues, and lets a test type lines and tick until everything is quiet.
 * Scripted stands in for a model: it replays fixed replies and records every prompt it is given,
 * so a test can force a decision, a sense reading or an unparseable answer. UnpaidServer runs a
 * local server that demands credit for every request, and an xUnit class fixture shares it across
 * the credit tests.
 */
using System.Net;
using System.Net.Sockets;
using Drama;
using Pellelor;
using TalkyLlm;
using World;

namespace GameRunner.Tests;

/// <summary>The sample room played as the program plays it: built by <see cref="PlaySession.Build"/>
/// (which runs the boot cue) with the NPCs answering through the game's offline services; or, where
/// the test scripts a model, a world, its dialogue session and the talker loop with the boot cue
/// primed. Then the start cue plays, as a new game starts it.</summary>
sealed class Room
{
    public GameManifest Game { get; }
    public TalkyGameServices Talky { get; }
    public World.World World { get; }
    public DialogueSession Session { get; }
    public TalkerLoop Loop { get; }
    /// <summary>
    /// Read through the session, so this is the log the session itself writes to.
    /// </summary>
    public EventLog Log => Session.Events;

    /// <summary>
    /// Each scripted model replaces only its own role, and the other roles keep the offline
    /// services; passing talky swaps the services for every role and for the loop.
    /// </summary>
    public Room(string extra = "", ITalkyDialogue? dialog = null, ITalkyDialogue? decision = null, ITalkyDialogue? sense = null,
        TalkyGameServices? talky = null)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "data", "room");
        // The extra source is appended even when it is empty, so every room compiles the same set
        // of files.
        var sources = FileBundles.ReadDirectory(folder).Append(new DramaSource("zz_extra.drama", extra));
        var built = DramaCompiler.CompileCartridge(sources, "room");
        // The compiler's problems become the assertion message, so a broken build shows why it
        // failed.
        Assert.True(built.Succeeded, string.Join("\n", built.Problems));
        Game = CartridgeJson.Load(built.Canonical(), "room");
        Talky = talky ?? TalkyGameServices.Offline(GameTalky.Options(Game, "talker-tests"));
        // With no scripted model, PlaySession.Build wires the room as the game does and has
        // already run the boot cue, so only the start cue below is left to play.
        if (dialog == null && decision == null && sense == null)
        {
            var play = PlaySession.Build(Game, Talky, seed: 7);
            (World, Session, Loop) = (play.World, play.Dialogue, play.Loop);
        }
        else
        {
            // Uses the same prefabs, programs, personas, duets and seed 7 as the built path, so
            // both ways of building the room start alike.
            World = new World.World { Prefabs = Game.Prefabs, Programs = Game.Programs, Personas = Game.Personas, Duets = Game.Duets, Seed = 7 };
            // Each lambda ignores its argument and returns the same scripted model for every
            // request; a role left null uses the offline service's factory.
            Session = new DialogueSession(World, dialog == null ? Talky.Dialogue : _ => dialog, decision == null ? Talky.Decision : _ => decision,
                TalkerLoop.Overhear, null, Game.Actions, Game.Llm, sense == null ? Talky.Sense : _ => sense);
            Loop = new TalkerLoop(Game, Talky, World, Session);
            // This path skips PlaySession.Build, so the boot cue is primed and settled here,
            // before the start cue is primed below.
            Loop.PrimeCue(Game.Boot);
            Settle();
        }
        Loop.PrimeCue(Game.Start);
        Settle();
    }

    /// <summary>Ticks half a second at a time until no cue, turn or queued cue is left.</summary>
    public void Settle(int most = 400)
    {
        // Stops once the loop is neither directing nor busy and the world has no pending turn or
        // cue, or after most ticks (400 × 0.5 s = 200 simulated seconds), so a loop that never
        // goes quiet ends instead of hanging the test.
        for (var i = 0; i < most && (Loop.Directing || Loop.Busy || World.PendingTurns.Count > 0 || World.PendingCue.Length > 0); i++)
            Loop.Tick(0.5f, null);
    }

    public CommandResult Type(string line, string listener = "")
    {
        // Settling after the submit lets the answer and any follow-on turns be logged before the
        // test reads them.
        var result = Commands.Submit(line, listener, Game, World, Loop, Session);
        Settle();
        return result;
    }

    /// <summary>
    /// Returns the actor's Say events in log order.
    /// </summary>
    public IEnumerable<WorldEvent> Said(string actor) => Log.Events.Where(e => e.Actor == actor && e.Verb == "Say");
}

/// <summary>A model that answers with the given replies in turn, the last one from then on.</summary>
sealed class Scripted(params string[] replies) : ITalkyDialogue
{
    /// <summary>
    /// Counts calls; Math.Min pins the index at the last reply, so with two replies the third and
    /// later calls all get the second.
    /// </summary>
    private int _next;
    /// <summary>
    /// Keeps every prompt so a test can count how often the model was asked.
    /// </summary>
    public List<IReadOnlyList<TalkyMessage>> Asked { get; } = new();

    public Task<string> RespondAsync(IReadOnlyList<TalkyMessage> messages, CancellationToken cancellationToken = default)
    {
        Asked.Add(messages);
        return Task.FromResult(replies[Math.Min(_next++, replies.Length - 1)]);
    }
}

public class TalkerTests
{
    [Fact]
    public void TheBootCueBuildsTheRoomAndTheStartCueGreetsOnce()
    {
        var room = new Room();

        Assert.Equal("player", room.World.Player?.Id);
        Assert.All(new[] { "floor", "table", "candle", "mara", "tobin" }, id => Assert.NotNull(room.World.Get(id)));
        // Counts Spawn events in the log; the entity check at the end counts only entities with a
        // non-empty name.
        Assert.Equal(6, room.Log.Events.Count(e => e.Verb == "Spawn"));
        Assert.Equal("player", room.World.Get("mara")!.Watch?.Target);
        // The start cue is played live: its line is staged and, once read, its end is logged.
        var greeting = Assert.Single(room.Said("mara"));
        Assert.Equal("Evening, traveller. Come in out of the wind.", greeting.Value);
        Assert.Contains("player", greeting.Observers);
        // A Speech End event's value is the sequence number, as text, of the Say it closes.
        Assert.Contains(room.Log.Events, e => e.Verb == "Speech End" && e.Value == greeting.Seq.ToString());
        Assert.Equal(5, room.World.Entities.Count(e => e.Name.Length > 0));
    }

    [Fact]
    public void ATypedLineReachesMaraWhoAnswersAndTheAnswerIsLogged()
    {
        var room = new Room();

        // The offline services answer by echoing the player's line with an "(echo) " prefix, as
        // the answer below shows.
        Assert.True(room.Type("Good evening, have you a bed?", "mara").Accepted);

        var line = room.Said("player").Single();
        // Takes the first answer after the player's line, because Mara's greeting from the start
        // cue is also in the log.
        var answer = room.Said("mara").First(e => e.Seq > line.Seq);
        Assert.Equal("(echo) Good evening, have you a bed?", answer.Value);
        Assert.Equal("player", answer.Object);
        Assert.Contains("Mara -> Traveller: (echo) Good evening, have you a bed?", room.Session.History().Select(h => h.Text));
        Assert.Equal("mara", room.Loop.Engagement);
        // Others may take it up, for at most the brain's chain of turns without the player.
        Assert.InRange(room.Loop.Outcomes.Attempted, 1, 1 + room.Game.Llm.Npc.ChainBudget);
        // Equal counts mean that every attempted turn was spoken.
        Assert.Equal(room.Loop.Outcomes.Attempted, room.Loop.Outcomes.Spoken);
    }

    [Fact]
    public void TheDecisionsChosenActionIsPerformedAndEndsTheStory()
    {
        // The scripted decision picks option 1, which the assertions below expect to be letting
        // the room.
        var room = new Room(decision: new Scripted("Thought: A civil guest.\nActions: 1"));

        room.Type("Good evening. A room, if you please.", "mara");

        Assert.Equal(true, room.World.Get("mara")!.State["room_given"].AsBool);
        var thought = room.Log.Events.First(e => e.Verb == "Thought");
        Assert.Equal("A civil guest.", thought.Value);
        // Only Mara observes her own thought.
        Assert.Equal(["mara"], thought.Observers);
        Assert.Contains(room.Log.Events, e => e is { Actor: "mara", Verb: "Let Room", Target: "player" });
        // Reads the outcome only after one tick beyond the settle that Type already did; the
        // settle that follows plays the closing narration.
        room.Loop.Tick(0.5f, null);
        Assert.Equal("room_let", room.World.Outcome);
        room.Settle();
        Assert.Contains(room.Log.Events, e => e.Verb == "Narrate" && e.Value.StartsWith("You climb the stairs"));
    }

    [Fact]
    public void ALineTypedToNobodyGoesToTheNpcThePlayerIsTalkingWith()
    {
        var room = new Room();
        room.Type("Hello, pedlar.", "tobin");
        Assert.Equal("tobin", room.Loop.Engagement);

        // With no listener given, the line goes to the NPC named in Loop.Engagement, which the
        // line to Tobin set.
        room.Type("What news from the road?");

        var line = room.Said("player").Last();
        Assert.Equal("tobin", line.Object);
        Assert.Contains(room.Said("tobin"), e => e.Seq > line.Seq && e.Value == "(echo) What news from the road?");
    }

    [Fact]
    public void ACueWritesTheDescriptionOfAnEntity()
    {
        // The extra source adds a cue that the start cue never plays, so the test primes it by id.
        var room = new Room("""
            Cue start snuffed
            candle desc "A cold stub of tallow candle."
            Cue end
            """);

        room.Loop.PrimeCue("snuffed");
        room.Settle();

        Assert.Equal("A cold stub of tallow candle.", room.World.Get("candle")!.Desc);
    }

    [Fact]
    public void SlashCommandsDoAndDumpAndPuppet()
    {
        var room = new Room();

        Assert.Equal("Do what?", room.Type("/do juggle").Feedback);
        room.Type("/do take candle");
        Assert.Equal("candle", room.World.HeldBy("player")?.Id);
        Assert.Contains(room.Log.Events, e => e is { Actor: "player", Verb: "Take", Target: "candle" });
        // /dump feedback begins with what the player holds, here the candle that /do take picked
        // up.
        Assert.StartsWith("player holding candle; ", room.Type("/dump").Feedback);
        Assert.Equal("You are now Mara.", room.Type("/as mara").Feedback);
        // After /as, World.Player is Mara.
        Assert.Equal("mara", room.World.Player?.Id);
    }

    [Fact]
    public void ASenseReadingIsCommittedAndItsRuleBarsTheAction()
    {
        // The sense model answers "1: yes" to the first question it is asked; the decision still
        // picks option 1.
        var room = new Room(decision: new Scripted("Thought: How rude.\nActions: 1"), sense: new Scripted("1: yes"));

        var insult = room.Type("Out of my way, you old hag.", "mara");

        var sense = room.Log.Events.First(e => e.Verb == "Sense");
        Assert.True(Senses.Decode(sense, out var readings, out var roles));
        Assert.True(readings["sense: The player insulted or was rude to Mara"].AsBool);
        // The reading's roles carry, under "seq", the sequence number of the player's line that it
        // judged.
        Assert.Equal(room.Said("player").Last().Seq.ToString(), roles["seq"]);
        Assert.True(insult.Accepted);
        Assert.Equal(true, room.World.Get("mara")!.State["annoyed"].AsBool);
        // Annoyed, Mara may no longer let the room: the decision's "1" names no option.
        Assert.Equal(false, room.World.Get("mara")!.State["room_given"].AsBool);
        Assert.Equal("", room.World.Outcome);
    }

    [Fact]
    public void AnUnparseableReplyIsAskedAgainThenDropped()
    {
        // A single reply is repeated on every call, so each answer is the same one the loop cannot
        // parse.
        var dialog = new Scripted("Mara shrugs.");
        var room = new Room(dialog: dialog);

        room.Type("Hello?", "mara");

        // The single Say is the start cue's greeting; the dropped reply adds none.
        Assert.Single(room.Said("mara"));
        Assert.Equal(2, dialog.Asked.Count);
        // Two asks give one retry, then one failure, and nothing spoken.
        Assert.Equal((1, 1, 0), (room.Loop.Outcomes.DialogRetried, room.Loop.Outcomes.DialogFailed, room.Loop.Outcomes.Spoken));
        Assert.False(room.Loop.Busy);
    }

    [Fact]
    public void AGoalIsAdoptedPursuedAndFinished()
    {
        // Adds the gossip content that ContentCartridgeTests defines to the room.
        var room = new Room(ContentCartridgeTests.Gossip);

        // 30 ticks of 0.5 s give 15 simulated seconds with no player input.
        for (var i = 0; i < 30; i++) room.Loop.Tick(0.5f, null);

        // The goal is set through a Direct event whose JSON value sets state.goal to "gossip".
        Assert.Contains(room.Log.Events, e => e.Actor == "tobin" && e.Verb == "Direct" && e.Value.Contains("\"state.goal\":\"gossip\""));
        var told = Assert.Single(room.Log.Events, e => e is { Actor: "tobin", Verb: "Share Rumour", Target: "player" });
        // Tobin speaks to the player before he shares the rumour and to Mara after it.
        Assert.Contains(room.Said("tobin"), e => e.Object == "player" && e.Seq < told.Seq);
        Assert.Contains(room.Said("tobin"), e => e.Object == "mara" && e.Seq > told.Seq);
        var tobin = room.World.Get("tobin")!;
        Assert.True(tobin.State["rumour_told"].AsBool);
        // Once the goal is finished, its state entry is removed.
        Assert.False(tobin.State.ContainsKey("goal"));
    }
}

/// <summary>The Pellelor stand-in on a free loopback port, asking credit of every request.</summary>
public sealed class UnpaidServer : IDisposable
{
    public UnpaidServer()
    {
        // Binding port 0 makes the OS choose a free port; the probe listener is stopped so that
        // the server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // With CreditRequired set, the server refuses every request for credit.
        Server = new PellelorServer(port) { CreditRequired = true };
    }

    public PellelorServer Server { get; }

    public void Dispose() => Server.Dispose();
}

/// <summary>
/// The class fixture creates one server for all tests in the class and disposes of it afterwards.
/// </summary>
public class TalkerCreditTests(UnpaidServer unpaid) : IClassFixture<UnpaidServer>
{
    [Fact]
    public void ATurnRefusedForCreditMarksCreditLow()
    {
        // This Room is built only for its compiled manifest.
        var game = new Room().Game;
        var options = GameTalky.Options(game, "talker-tests");
        options.ServerUrl = unpaid.Server.Url;
        options.PlayerToken = "talker-tests";
        using var talky = TalkyGameServices.FromEnvironment(options);
        var room = new Room(talky: talky);

        room.Type("Hello?", "mara");
        // The refusal comes back from the server asynchronously, so the test polls up to 200
        // times, 10 ms apart (about 2 s of wall time), and stops at the first counted failure.
        for (var i = 0; i < 200 && room.Loop.Outcomes.DialogFailed == 0; i++)
        {
            Thread.Sleep(10);
            room.Loop.Tick(0.1f, null);
        }

        Assert.Equal(1, room.Loop.Outcomes.DialogFailed);
        Assert.Equal(1, talky.Billing.CreditLowSeq);
        Assert.Equal("credit_low", talky.Billing.Notice);
    }
}
