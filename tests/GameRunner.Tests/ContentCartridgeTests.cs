/*
 * Compiles the sample room folder, plus optional extra .drama text, into a cartridge, then checks
 * each reader of it. CartridgeJson.Load turns the JSON into personas, actions, goals, cues and
 * outcomes, and its compiled conditions are run against a world. CartridgeLint reports findings
 * with paths and, given a source map, file and line. Prefabs are placed by parent and survive a
 * snapshot, and the dialogue section sets line timing. Edited changes the compiled JSON directly,
 * to reach shapes the .drama compiler does not write.
 */
using System.Text.Json.Nodes;
using Cel;
using Drama;
using World;

namespace GameRunner.Tests;

public class ContentCartridgeTests
{
    /// <summary>The sample room, with any extra .drama lines, compiled as the program compiles a
    /// cartridge.</summary>
    static DramaCartridge Build(string extra = "")
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "data", "room");
        // The extra text is added as zz_extra.drama; the source-line lint test expects its finding
        // to map back to that file name.
        var sources = FileBundles.ReadDirectory(folder).Append(new DramaSource("zz_extra.drama", extra)).ToList();
        var built = DramaCompiler.CompileCartridge(sources, "room");
        // Putting every compile problem in the message means a failed build reports what went
        // wrong, not just a false flag.
        Assert.True(built.Succeeded, string.Join("\n", built.Problems));
        return built;
    }

    /// <summary>
    /// The loaded goal is expected to hold just do, wait and tell steps, so the select and if lines
    /// do not become steps of their own.
    /// </summary>
    internal const string Gossip = """
        Goal start tobin gossip
        Goal select engine
        Goal if state(actor, 'rumour_told') != true
        Goal do share_rumour on player
        Goal wait state(actor, 'rumour_told') == true
        Goal tell mara { direction: "Tell Mara the rumour is out", fallback: "Told them, Mara." }
        Goal end
        """;

    [Fact]
    public void TheRoomLoadsWithItsPersonasActionsGoalsAndCues()
    {
        var built = Build(Gossip);
        var game = CartridgeJson.Load(built.Canonical(), "room");

        Assert.Empty(game.Problems);
        Assert.Equal("opening", built.Start);
        Assert.Equal("player", (string)built.Cart["prefabs"]!["player"]!["controller"]!);
        // [^2] takes the second-to-last entry of the opening cue's list, where mara's greeting
        // sits.
        Assert.Equal("Evening, traveller. Come in out of the wind.", (string)built.Cart["cues"]!["opening"]!.AsArray()[^2]!["mara"]!);
        var action = built.Cart["personas"]!["mara"]!["actions"]![0]!;
        // The action's condition is kept as CEL source text under $cel, joining both state checks
        // with &&.
        Assert.Equal("state(actor, 'room_given') != true && state(actor, 'annoyed') != true", (string)action["if"]!["$cel"]!);
        // The state line written in .drama compiles to an effect whose subject is the actor role
        // and whose verb carries the field path.
        Assert.Equal("""[{"subject":{"role":"actor"},"verb":"state.room_given","args":[true]}]""", action["effects"]!.ToJsonString(DramaJson.Compact));
        Assert.Equal("state('mara', 'room_given') == true", (string)built.Cart["outcomes"]![0]!["when"]!["$cel"]!);
        // Order() sorts the keys, so the check does not depend on dictionary order.
        Assert.Equal(["mara", "tobin"], game.Personas.Keys.Order());
        var mara = game.Personas["mara"];
        Assert.Equal(["let_room", "answer"], mara.Actions.Select(a => a.Id));
        // The answer action fires on Say and is a reaction, not a menu choice.
        Assert.Equal(("Say", true), (mara.Actions[1].On, mara.Actions[1].IsReaction));
        var let = mara.Actions[0];
        Assert.Equal(("let_room", "Let Room", "Let a room"), (let.Id, let.Verb, let.Label));
        var effect = Assert.Single(let.Effects);
        Assert.Equal(("state", "room_given", true, null), (effect.Field, effect.Sub, effect.Subject.IsRole, effect.Error));
        Assert.Equal("sense.rude == true", Assert.Single(mara.Whens).Cond);
        Assert.Equal("They say lights walk on the moor after dark.", game.Personas["tobin"].Actions[0].Say!.Fallback);
        var goal = Assert.Single(game.Personas["tobin"].Goals);
        Assert.Equal([typeof(DoStep), typeof(WaitStep), typeof(TellStep)], goal.Steps.Select(s => s.GetType()));
        Assert.Equal(new DoStep("share_rumour", "player"), goal.Steps[0]);
        Assert.Equal(["boot", "goodnight", "opening"], game.Cues.Keys.Order());
        // Six of the boot cue's lines add an entity to the stage.
        Assert.Equal(6, game.Cues["boot"].Lines.Count(l => l.Add != null));
        Assert.Equal("goodnight", Assert.Single(game.Outcomes).Cue);
        Assert.Contains("sparkle", game.Vfx.Keys);
    }

    [Fact]
    public void FormulasCompileAndAFaultyOneIsReportedAtItsSite()
    {
        // A quoted string where a score formula belongs cannot compile, and Load records this as a
        // problem rather than throwing.
        var game = CartridgeJson.Load(Build("""
            Action start tobin boast
            Action label "Boast"
            Action score 'very loudly'
            Action end
            """).Canonical(), "room");

        // The problem is prefixed with persona, action and field, so it names where the formula
        // was written.
        Assert.Contains(game.Problems, p => p.StartsWith("tobin.boast.score: "));
        Assert.Single(game.Problems);
        // The compiled condition runs against a world with the cartridge's programs.
        var world = new World.World { Prefabs = game.Prefabs, Programs = game.Programs, Personas = game.Personas };
        // A freshly spawned mara has neither room_given nor annoyed set, so both != true checks
        // hold.
        world.Spawn(new SpawnRecord("mara", null, "", null, null, null, ""));
        // The condition reads actor, so the scope must bind it to mara's id.
        var scope = new Dictionary<string, CelValue> { ["actor"] = Scripting.Id("mara") };
        var cond = game.Personas["mara"].Actions[0].Cond;
        Assert.True(Scripting.Cond(world, cond, scope, new Site("mara", "let_room", "cond")));
        // The sense program collects the natural-language question from mara's when on sense.rude.
        Assert.Equal(["The player insulted or was rude to Mara"], game.Programs.Sense("mara").Asks.Select(a => a.Ask));
    }

    [Fact]
    public void LintPassesTheRoomAndReportsAPlantedFault()
    {
        // The unedited room must lint clean, so any finding below comes from the planted text.
        Assert.Empty(CartridgeLint.Run(Build().Canonical(), "room.json", "room"));

        var findings = CartridgeLint.Run(Build("""
            Cue start haunt
            Stage add ghost
            Cue end
            Outcome start lost
            Outcome when nosuch('mara')
            Outcome cue goodnight
            Outcome end
            """).Canonical(), "room.json", "room");
        // Both faults are reported and in this order: the outcome's unknown function, then the
        // cue's missing prefab.
        Assert.Equal([("outcome.lost.when", "unknown function 'nosuch'"), ("cues.haunt", "no prefab named 'ghost'")],
            findings.Select(f => (f.Path, f.Message)));
    }

    [Fact]
    public void LintFindingsOnAnOutcomeGetTheirSourceLine()
    {
        var built = Build("""
            Outcome start crossing
            Outcome when state('mara', 'annoyed') == true
            Outcome cue nowhere
            Outcome end
            """);

        // Passing the compiled map lets a finding carry the .drama file and line that produced it.
        var finding = Assert.Single(CartridgeLint.Run(built.Canonical(), "room.json", "room", sourceMap: built.CanonicalMap()));

        Assert.Equal(("zz_extra.drama", 3, "no cue named 'nowhere'"), (finding.File, finding.Line, finding.Message));
    }

    [Fact]
    public void ATruncatedModelIsASceneLoadFinding()
    {
        var json = "{\"asset\":{\"version\":\"2.0\""u8.ToArray();
        // The header's length fields are computed from the JSON chunk: 20 bytes of headers plus
        // its length. The JSON itself stops before its object closes, so only the model parse
        // fails.
        var glb = new[] { 0x46546C67u, 2u, 20u + (uint)json.Length, (uint)json.Length, 0x4E4F534Au }.SelectMany(BitConverter.GetBytes).Concat(json).ToArray();

        // The lint receives a model opener that hands back these bytes for whatever file it asks
        // for.
        var findings = CartridgeLint.Run(Build("statue model \"statue.glb\"").Canonical(), "room.json", "room", _ => new MemoryStream(glb));

        Assert.Contains(findings, f => f.Message.StartsWith("glTF: "));
    }

    /// <summary>The room's compiled JSON with one edit, as a hand-written cartridge could be.</summary>
    static string Edited(Action<JsonObject> edit)
    {
        // The room is built with Gossip so tobin has goals, then parsed into a mutable JsonObject
        // for the edit.
        var cart = JsonNode.Parse(Build(Gossip).Canonical())!.AsObject();
        edit(cart);
        return cart.ToJsonString();
    }

    [Fact]
    public void AnEffectThatCannotRunIsReportedWhereItIsWritten()
    {
        // Setting the first effect's subject to an undeclared role leaves an effect that lint
        // cannot resolve.
        var doc = Edited(cart => cart["personas"]!["mara"]!["actions"]![0]!["effects"]![0]!["subject"] = new JsonObject { ["role"] = "bystander" });
        var finding = Assert.Single(CartridgeLint.Run(doc, "room.json", "room"));
        // The finding path goes through prefabs and names the action and the effect's field path,
        // not array indexes.
        Assert.Equal("prefabs.mara.actions.let_room.effects.state.room_given", finding.Path);
        Assert.StartsWith("unknown role 'bystander'", finding.Message);
    }

    /// <summary>
    /// Each case replaces one tobin section with JSON of the wrong shape. Load throws with exactly
    /// the expected message instead of listing a problem.
    /// </summary>
    [Theory]
    [InlineData("goals", """[{"id": "g", "steps": [{"sing": "loudly"}]}]""", "goal 'g' step 0 must be do, wait or tell")]
    [InlineData("actions", """{"id": "a"}""", "actions must be a list of maps")]
    [InlineData("whens", """[{"id": "w", "when": "true", "effects": {"verb": "pose"}}]""", "when 'w' effects must be a list")]
    public void AMisshapenPersonaSectionFailsTheLoad(string section, string json, string message)
    {
        var doc = Edited(cart => cart["personas"]!["tobin"]![section] = JsonNode.Parse(json));
        Assert.Equal(message, Assert.Throws<FormatException>(() => CartridgeJson.Load(doc, "room")).Message);
    }

    [Fact]
    public void APlacedPrefabCompilesWhereTheWorldPutsIt()
    {
        var game = CartridgeJson.Load(Build().Canonical(), "room");
        var world = new World.World { Prefabs = game.Prefabs };
        // The table is placed at (2, 0.4, 3), and the candle below is parented to it at local (0,
        // 0.45, 0).
        world.Spawn(new SpawnRecord("table", null, "", new SceneMaker.Vec3(2, 0.4, 3), null, null, ""));
        world.Spawn(new SpawnRecord("candle", null, "table", new SceneMaker.Vec3(0, 0.45, 0), null, null, ""));
        world.Spawn(new SpawnRecord("empty", "mark", "", null, null, null, ""));

        var candle = PrefabInstancer.Compile(world, world.Spawns[1]);
        // The mesh's local-to-world transform maps the candle's origin to (2, 0.4 + 0.45, 3) = (2,
        // 0.85, 3). Rounding to six places absorbs floating-point error.
        var at = Assert.Single(candle.Meshes).LocalToWorld.TransformPoint(SceneMaker.Vec3.Zero);
        Assert.Equal((2, 0.85, 3), (Math.Round(at.X, 6), Math.Round(at.Y, 6), Math.Round(at.Z, 6)));
        // The record's second argument names prefab mark; compiled, it has a root from that prefab
        // and no meshes.
        var mark = PrefabInstancer.Compile(world, world.Spawns[2]);
        Assert.Equal("mark", mark.Root.Source.Id);
        Assert.Empty(mark.Meshes);
    }

    [Fact]
    public void APrefabsOwnActionsSurviveASnapshot()
    {
        var game = CartridgeJson.Load(Build("""
            Action start candle snuff
            Action label "Snuff the candle"
            Target hidden true
            Action end
            """).Canonical(), "room");
        var world = new World.World { Prefabs = game.Prefabs };
        world.Spawn(new SpawnRecord("candle", null, "", null, null, null, ""));

        // Capture then Restore round-trips the world through WorldStore's snapshot form.
        var restored = WorldStore.Restore(WorldStore.Capture(world));
        var snuff = Assert.Single(restored.Get("candle")!.Actions);
        // The Target line becomes the action's first effect, with path hidden.
        Assert.Equal(("snuff", "Snuff the candle", "hidden"), (snuff.Id, snuff.Label, snuff.Effects[0].Path));
    }

    [Fact]
    public void TheDialogueSectionTimesLines()
    {
        // The lifetime map sets min 2, max 4, chars 10, audio 1.5 and linger 1 for line timing.
        var doc = Edited(cart => cart["dialogue"] = JsonNode.Parse("""{"lifetime": {"min": 2, "max": 4, "chars": 10, "audio": 1.5, "linger": 1}}"""));
        var timing = CartridgeJson.Load(doc, "room").Dialogue;
        // The expected reads fit characters divided by chars, clamped to min and max: 5 gives 0.5,
        // raised to 2; 30 gives 3; 100 gives 10, cut to 4.
        Assert.Equal([2, 3, 4], new[] { 5, 30, 100 }.Select(timing.Read));
        // For 30 characters and a second argument of 4, the configured Lifetime must come to 7.
        Assert.Equal(7, timing.Lifetime(30, 4));
    }
}
