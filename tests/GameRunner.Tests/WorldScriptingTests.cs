/*
 * Runs the Scripting layer against a stock world whose hero has a mood, a key list and a joy
 * level. Each test builds a fresh world with Scene and calls Cond, Render, Score or List with a
 * scope of named CelValues and the shared At site. Failure messages name that site. The tests
 * cover state and emotion reads, programs already compiled into world.Programs, blank-formula
 * defaults, error reporting and seeded picks.
 */
using Cel;
using SceneMaker;
using World;

namespace GameRunner.Tests;

public class WorldScriptingTests
{
    /// <summary>
    /// One Direct event gives the hero mood "wary", keys ["lamp", "key"] and joy 0.75, and the
    /// assertions read these values back.
    /// </summary>
    static World.World Scene()
    {
        var world = Stock.World();
        Stage.Apply(world, WorldTests.Direct("hero", ("state.mood", SceneValue.String("wary")),
            ("state.keys", SceneValue.List([SceneValue.String("lamp"), SceneValue.String("key")])), ("emotion.joy", SceneValue.Number(0.75))));
        return world;
    }

    /// <summary>
    /// Shared site whose four parts form the "hero.hud.row.0: " prefix that the failure test
    /// expects.
    /// </summary>
    static readonly Site At = new("hero", "hud", "row", 0);

    [Fact]
    public void Conditions_and_templates_read_world_state()
    {
        var world = Scene();
        var scope = new Dictionary<string, CelValue> { ["actor"] = Scripting.Ref(world.Player!), ["target"] = Scripting.Id("lamp") };
        Assert.True(Scripting.Cond(world, "state(actor, 'mood') == 'wary' && emotion('hero', 'joy') > 0.5", scope, At));
        // The lamp has no mood, so the comparison yields false rather than throwing.
        Assert.False(Scripting.Cond(world, "state(target, 'mood') == 'wary'", scope, At));
        Assert.Equal("Hero is wary, joy 0.75.", Scripting.Render(world, "{{actor.name}} is {{state(actor, 'mood')}}, joy {{emotion(actor, 'joy')}}.", scope, At));
        // Joy 0.75 plus 1 gives 1.75.
        Assert.Equal(1.75, Scripting.Score(world, "emotion(actor, 'joy') + 1", scope, At));
        Assert.Equal(["lamp", "key"], Scripting.List(world, "state('hero', 'keys')", scope, At).Select(v => v.String));
    }

    [Fact]
    public void Compiled_programs_are_found_by_source_and_blank_formulas_are_defaults()
    {
        var world = Scene();
        var functions = Scripting.Functions(world);
        var scope = new ScopeProfile("when", new Dictionary<string, CelType> { ["actor"] = CelType.String });
        // Stores a program compiled with actor typed as a string under its exact source text; the
        // Render and Cond below pass that same text with actor bound to an id string.
        world.Programs.Add("state(actor, 'mood')", CelProgram.Compile("state(actor, 'mood')", scope, functions, CelType.Dyn, out _)!);
        var actor = new Dictionary<string, CelValue> { ["actor"] = Scripting.Id("hero") };
        Assert.Equal("wary", Scripting.Render(world, "{{state(actor, 'mood')}}", actor, At));
        Assert.True(Scripting.Cond(world, "state(actor, 'mood')", actor, At));
        // A null condition counts as true and a whitespace-only score as 0, so blank formulas act
        // as defaults.
        Assert.True(Scripting.Cond(world, null, Scripting.EmptyScope, At));
        Assert.Equal(0, Scripting.Score(world, " ", Scripting.EmptyScope, At));
        // The mood is a string, not a list, so List yields nothing.
        Assert.Empty(Scripting.List(world, "state('hero', 'mood')", Scripting.EmptyScope, At));
    }

    [Fact]
    public void Broken_formulas_fail_naming_their_site()
    {
        var world = Scene();
        var error = Assert.Throws<InvalidOperationException>(() => Scripting.Cond(world, "teleport('hero')", Scripting.EmptyScope, At));
        Assert.StartsWith("hero.hud.row.0: ", error.Message);
        // Leaf extends the site, so the division-by-zero message starts with npc.draw.at.2.1.
        error = Assert.Throws<InvalidOperationException>(() => Scripting.Score(world, "1 / 0", Scripting.EmptyScope, new Site("npc", "draw", "", 2).Leaf("at", 1)));
        Assert.StartsWith("npc.draw.at.2.1: ", error.Message);
        Assert.NotNull(Scripting.Diagnose(world, "{{teleport('hero')}}"));
        Assert.NotNull(Scripting.Diagnose(world, "{{#if}}"));
        Assert.Null(Scripting.Diagnose(world, "Hi {{state('hero', 'mood')}}"));
        Assert.Contains("state(dyn, string) -> dyn", Scripting.Signatures());
    }

    [Fact]
    public void Picks_draw_from_the_seed_turn_and_site()
    {
        var world = Scene();
        const string text = "{{#pick a}}{{#opt}}one{{/opt}}{{#opt}}two{{/opt}}{{#opt}}three{{/opt}}{{#opt}}four{{/opt}}{{/pick}}";
        string Draw(long seed, int turn)
        {
            world.Seed = seed;
            world.Turn = turn;
            return Scripting.Render(world, text, Scripting.EmptyScope, At);
        }
        Assert.Equal(Draw(5, 1), Draw(5, 1));
        // Over 40 turns with one seed, at least two branches must appear, so the turn feeds the
        // draw.
        var drawn = Enumerable.Range(0, 40).Select(turn => Draw(5, turn)).ToHashSet();
        Assert.True(drawn.Count > 1);
    }
}
