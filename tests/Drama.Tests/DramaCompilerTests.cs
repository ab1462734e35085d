/*
 * Compiles drama sources through DramaCompiler and checks the cartridge JSON, the source map and
 * the reported problems. Cartridge tests go through Compile, which names the sources f0.drama,
 * f1.drama and so on by position, so a problem's file shows which argument held the faulty line.
 * Base is a layer-0 game, and Layer overrides two of its fields. Further texts are stacked on top
 * of these to test the layering rules. Modules go through CompileModule instead, which gives them
 * a generated id and refuses lines that build a game.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Drama;

namespace Drama.Tests;

public class DramaCompilerTests
{
    private const string Base = """
        Game id "Tea House"
        Game title "The Tea House"
        Game version "1"
        hero name "Aiko"
        hero prompt You are Aiko.
        hero transform.position [0, 0, 0]
        Cue start intro
        hero: Welcome.
        Cue end
        """;

    /// <summary>
    /// Overrides two base fields and declares ui.hints fresh; the fresh field needs no Override
    /// because the base never set it.
    /// </summary>
    private const string Layer = """
        @layer 1
        Override Game title "Revised"
        Override hero name "Aiko-san"
        Game ui.hints false
        """;

    private static DramaCartridge Compile(params string[] texts) =>
        DramaCompiler.CompileCartridge(texts.Select((text, i) => new DramaSource("f" + i + ".drama", text)), "fallback");

    /// <summary>
    /// The joined problems are the failure message of Assert.True, so a failing build shows what
    /// the compiler reported.
    /// </summary>
    private static string Problems(DramaCartridge cartridge) => string.Join("\n", cartridge.Problems);

    [Fact]
    public void CompilesALayerOverItsBase()
    {
        var built = Compile(Base, Layer);
        Assert.True(built.Succeeded, Problems(built));
        var cart = built.Cart;
        Assert.Equal("tea_house", built.Id);
        Assert.Equal("Revised", built.Title);
        Assert.Equal("intro", built.Start);
        Assert.Equal(4, (int)cart["schema"]!);
        Assert.Equal("1", (string)cart["version"]!);
        Assert.False((bool)cart["ui"]!["hints"]!);
        Assert.Equal("Aiko-san", (string)cart["prefabs"]!["hero"]!["name"]!);
        Assert.Equal("[0,0,0]", cart["prefabs"]!["hero"]!["transform"]!["position"]!.ToJsonString(DramaJson.Compact));
        // persona is written in neither source; the compiled prefab carries its own key, hero,
        // there.
        Assert.Equal("hero", (string)cart["prefabs"]!["hero"]!["persona"]!);
        // The authored beat sits at index 1 of a cue not marked bare, so the compiler puts another
        // entry ahead of it, unlike the bare cues below.
        Assert.Equal("Welcome.", (string)cart["cues"]!["intro"]![1]!["hero"]!);
        Assert.StartsWith("{\n  \"schema\": 4,\n  \"id\": \"tea_house\"", built.Canonical());
        // The source map points an overridden field at the layer that won.
        Assert.Equal("f1.drama", (string)built.Map["paths"]!["title"]!["file"]!);
        Assert.Equal(2, (int)built.Map["paths"]!["title"]!["line"]!);
        // version is never overridden, so its entry still points at the base file.
        Assert.Equal("f0.drama", (string)built.Map["paths"]!["version"]!["file"]!);
    }

    [Fact]
    public void ReportsAFaultyLineWithItsFileAndLine()
    {
        var built = Compile(Base, Layer + "\nVoice pitch 3");
        Assert.False(built.Succeeded);
        var problem = Assert.Single(built.Problems);
        Assert.Equal("f1.drama", problem.File);
        Assert.Equal(5, problem.Line);
        Assert.StartsWith("f1.drama:5: Voice supports: speed <rate>", problem.ToString());
    }

    [Fact]
    public void CompilesAModule()
    {
        // A bare cue with a say, a timed wait and a formula-valued play; 1.5s becomes the number
        // 1.5, and the cue key and the formula site both carry the generated module id, so the
        // expected JSON substitutes it.
        var module = DramaCompiler.CompileModule([new DramaSource("generated.drama", "Cue start story bare\nactor say Hi.\nStage wait 1.5s\nStage play = child.cue\nCue end\n")]);
        Assert.True(module.Succeeded, string.Join("\n", module.Problems));
        Assert.StartsWith("runtime_", module.Id);
        var cue = module.Document["cues"]![module.Id + "__story"]!.AsArray();
        Assert.Equal("""[{"actor":"Hi."},{"stage":{"wait":1.5}},{"stage":{"play":{"$cel":"child.cue","$site":"{{id}}__story.play.0"}}}]""".Replace("{{id}}", module.Id), cue.ToJsonString(DramaJson.Compact));
    }

    [Theory]
    [InlineData("Game title \"B\"", "'title' is already declared on line 2")]
    [InlineData("hero name \"B\"", "'hero name' is already declared on line 4")]
    [InlineData("Override Game author x", "Override has no declaration named 'author'")]
    [InlineData("Override hero desc x", "Override has no declaration named 'hero desc'")]
    [InlineData("Override Game id other", "Game id cannot be overridden")]
    public void LayerRulesAreReported(string line, string message)
    {
        var built = Compile(Base, "@layer 1\n" + line);
        Assert.Equal(message, Assert.Single(built.Problems).Message);
    }

    [Fact]
    public void OverridesNeedAHigherLayerThanTheirTarget()
    {
        // An Override in a file with no @layer header is refused outright.
        Assert.Equal("Override requires @layer 1 or higher", Assert.Single(Compile(Base + "\nOverride Game title \"B\"").Problems).Message);
        // Two files at layer 1: the second targets a field already overridden at that same layer
        // and is refused, while at layer 2 the override wins and the title becomes C.
        var twice = Compile(Base, Layer, "@layer 1\nOverride Game title \"C\"");
        Assert.Equal("f2.drama:2: Override target must be declared in a lower layer", Assert.Single(twice.Problems).ToString());
        Assert.Equal("C", Compile(Base, Layer, "@layer 2\nOverride Game title \"C\"").Title);
    }

    [Fact]
    public void ModulesRejectConstructiveLines()
    {
        var module = DramaCompiler.CompileModule([new DramaSource("m.drama", "Game title x\nCue start a\nCue end\n")]);
        // Only the Game line is reported; the Cue start and Cue end lines are scene content and
        // pass.
        Assert.Equal("m.drama:1: Game title: runtime modules contain scenes and blocks only", Assert.Single(module.Problems).ToString());
    }

    [Fact]
    public void FormulasAreWrappedWithTheirSites()
    {
        // Each formula becomes an object with the expression under $cel and a site name under
        // $site, built from the owner and the field path, such as pour.control.cond for the
        // control condition; list slots add two trailing indexes.
        var built = Compile("""
            Game ui.controls.pour { label: "Pour" }
            Game ui.controls.pour.if = state(actor, 'kettle') == true
            hero face.smile = mood > 0.5
            Action start hero pour
            Action if hp > 0
            Actor state.hp = hp - 1
            Action end
            HUD start hero
            Draw start bar rect
            Draw at = [x * 2, 20]
            Draw end
            HUD end
            Cue start intro
            hero pos = [x, 0]
            Cue end
            """);
        Assert.True(built.Succeeded, Problems(built));
        var cart = built.Cart;
        Assert.Equal("""{"$cel":"state(actor, 'kettle') == true","$site":"pour.control.cond"}""", cart["ui"]!["controls"]!["pour"]!["if"]!.ToJsonString(DramaJson.Compact));
        Assert.Equal("""{"$cel":"mood > 0.5","$site":"hero.face.smile"}""", cart["prefabs"]!["hero"]!["face"]!["smile"]!.ToJsonString(DramaJson.Compact));
        var action = cart["prefabs"]!["hero"]!["actions"]![0]!;
        Assert.Equal("""{"$cel":"hp > 0","$site":"hero.pour.cond"}""", action["if"]!.ToJsonString(DramaJson.Compact));
        // Actor state.hp inside the action becomes its first effect, with the value wrapped as a
        // formula in an args list.
        Assert.Equal("""[{"$cel":"hp - 1","$site":"hero.pour.value.0.0"}]""", action["effects"]![0]!["args"]!.ToJsonString(DramaJson.Compact));
        // A bracketed formula list gives one formula per slot.
        Assert.Equal("""[{"$cel":"x * 2","$site":"hero.draw.at.0.0"},{"$cel":"20","$site":"hero.draw.at.0.1"}]""", cart["prefabs"]!["hero"]!["hud"]!["draw"]![0]!["rect"]!["at"]!.ToJsonString(DramaJson.Compact));
        // Again at index 1 of a non-bare cue; the site name here begins with the cue's own name.
        Assert.Equal("""{"hero":{"pos":[{"$cel":"x","$site":"intro.hero.pos.0.0"},{"$cel":"0","$site":"intro.hero.pos.0.1"}]}}""", cart["cues"]!["intro"]![1]!.ToJsonString(DramaJson.Compact));
        // Each site maps to the line that wrote it, not to the line of an enclosing field.
        Assert.Equal(2, (int)built.Map["sites"]!["pour.control.cond"]!["line"]!);
    }

    /// <summary>
    /// Quoting keeps 1 a string and a bare 3 becomes a number. 007 stays a string so its leading
    /// zeros survive. A dotted key nests into an object, and unquoted text keeps its inner quotes,
    /// escaped.
    /// </summary>
    [Theory]
    [InlineData("Game version \"1\"", "version", "\"1\"")]
    [InlineData("Game count 3", "count", "3")]
    [InlineData("Game code 007", "code", "\"007\"")]
    [InlineData("Game ui.hints false", "ui", "{\"hints\":false}")]
    [InlineData("Game description A quiet \"tea\" house", "description", "\"A quiet \\\"tea\\\" house\"")]
    [InlineData("Game tags { mood: [\"calm\"] }", "tags", "{\"mood\":[\"calm\"]}")]
    public void ArgumentColumnsBecomeTypedValues(string line, string key, string json)
    {
        // A cue is appended so the source has one; key names the top-level cart field the line
        // writes.
        var built = Compile(line + "\nCue start a\nCue end");
        Assert.True(built.Succeeded, Problems(built));
        Assert.Equal(json, built.Cart[key]!.ToJsonString(DramaJson.Compact));
    }

    [Fact]
    public void RingCopiesFaceTheCentreByDefault()
    {
        // Four guards at radius 2 in a bare cue, each compiled to a stage add.
        var built = Compile("Cue start a bare\nStage ring { count: 4, prefab: guard, radius: 2 }\nCue end");
        Assert.True(built.Succeeded, Problems(built));
        var adds = built.Cart["cues"]!["a"]!.AsArray().Select(x => x!["stage"]!["add"]!).ToList();
        // The rot values run 180, 270, 0 and 90 in order, and the second copy sits at [2,0,0].
        Assert.Equal(["180", "270", "0", "90"], adds.Select(x => x["rot"]!.ToJsonString(DramaJson.Compact)));
        Assert.Equal("[2,0,0]", adds[1]["pos"]!.ToJsonString(DramaJson.Compact));
        // No add carries a tn field when the ring line does not set one.
        Assert.All(adds, x => Assert.Null(x["tn"]));
    }
}
