/*
 * Tests that Cel formulas and templates compile against a typed scope and a function registry, and
 * that they then run or render to the expected values. Bad source must fail at compile time,
 * returning null along with an error text. The static Scope and Functions are shared by both
 * phases: Compile type-checks against them, and Run or Render reads Vars, whose values match the
 * scope's declared types.
 */
using Cel;

namespace Cel.Tests;

public class CelTests
{
    static readonly FunctionRegistry Functions = Builtins.Create();
    static readonly ScopeProfile Scope = new("npc", new Dictionary<string, CelType>
    {
        ["mood"] = CelType.Number,
        ["name"] = CelType.String,
        ["items"] = CelType.List,
    });

    /// <summary>
    /// The value types here must match Scope's declared types. items is indexed from zero, so
    /// items[1] is "lamp".
    /// </summary>
    static Dictionary<string, CelValue> Vars(double mood) => new()
    {
        ["mood"] = CelValue.FromNumber(mood),
        ["name"] = CelValue.FromString("Ada"),
        ["items"] = CelValue.FromList(new[] { CelValue.FromString("key"), CelValue.FromString("lamp") }),
    };

    [Fact]
    public void Formula_compiles_and_runs()
    {
        var program = CelProgram.Compile("clamp(mood * 2, 0, 10) > 5 && name == \"Ada\"", Scope, Functions, CelType.Bool, out var error);
        Assert.Null(error);
        Assert.Equal(CelType.Bool, program!.Type);
        // With mood 4, clamp(8, 0, 10) gives 8, which is above 5, so the result is true; with mood
        // 2 it gives 4, so false.
        Assert.True(program.Run(Vars(4), Functions).Bool);
        Assert.False(program.Run(Vars(2), Functions).Bool);
    }

    [Fact]
    public void Template_renders_branches_and_values()
    {
        var template = TemplateProgram.Compile("{{name}} has {{items[1]}}{{#if mood > 3}}, glad{{else}}, sad{{/if}} ({{mood / 10}})", Scope, Functions, out var error);
        Assert.Null(error);
        // With mood 5 the condition 5 > 3 holds and 5 / 10 shows as 0.5; with mood 1 the else
        // branch is taken and 0.1 shows.
        Assert.Equal("Ada has lamp, glad (0.5)", template!.Render(Vars(5), Functions));
        Assert.Equal("Ada has lamp, sad (0.1)", template.Render(Vars(1), Functions));
    }

    [Theory]
    [InlineData("mood + \"x\" > 1", CelType.Bool)]
    [InlineData("unknown > 1", CelType.Bool)]
    [InlineData("name", CelType.Number)]
    [InlineData("nosuch(1)", CelType.Number)]
    public void Type_errors_are_reported_at_check_time(string source, CelType expected)
    {
        // In order, these fail on adding a number to a string, on a variable outside Scope, on a
        // String where a Number is required, and on an unregistered function.
        Assert.Null(CelProgram.Compile(source, Scope, Functions, expected, out var error));
        Assert.NotNull(error);
    }

    [Fact]
    public void Template_errors_are_reported_at_compile_time()
    {
        Assert.Null(TemplateProgram.Compile("{{#if mood > 1}}open", Scope, Functions, out var unclosed));
        Assert.NotNull(unclosed);
        Assert.Null(TemplateProgram.Compile("{{#first a}}{{#opt}}y{{/opt}}{{/first}}", Scope, Functions, out var unguarded));
        Assert.Contains("needs a condition", unguarded);
        Assert.Null(TemplateProgram.Compile("{{#pick a}}{{#opt}}x{{/opt}}{{/pick}}{{#first a}}{{#opt mood > 1}}y{{/opt}}{{/first}}", Scope, Functions, out var mixed));
        Assert.Contains("both", mixed);
        Assert.Null(TemplateProgram.Compile("{{#if mood > 1}}a{{else}}b{{elseif mood > 2}}c{{/if}}", Scope, Functions, out var late));
        Assert.Contains("follows {{else}}", late);
    }

    [Fact]
    public void Pick_chooses_one_option_by_entropy_and_first_takes_the_first_that_holds()
    {
        var pick = TemplateProgram.Compile("{{#pick g}}{{#opt}}a{{/opt}}{{#opt}}b{{/opt}}{{/pick}}", Scope, Functions, out _)!;
        // The last argument supplies the entropy; with two options, 0.1 selects the first and 0.9
        // the second.
        Assert.Equal("a", pick.Render(Vars(0), Functions, () => 0.1));
        Assert.Equal("b", pick.Render(Vars(0), Functions, () => 0.9));
        var first = TemplateProgram.Compile("{{#first g}}{{#opt mood > 5}}high{{/opt}}{{#opt true}}low{{/opt}}{{/first}}", Scope, Functions, out _)!;
        // Options are tested in order: mood 9 passes the first guard, while mood 1 falls through
        // to the true guard.
        Assert.Equal("high", first.Render(Vars(9), Functions));
        Assert.Equal("low", first.Render(Vars(1), Functions));
    }

    [Fact]
    public void Empty_source_compiles_to_the_shared_empty_program()
    {
        // Source of whitespace only returns the shared instance, which runs to Null.
        Assert.Same(CelProgram.Empty, CelProgram.Compile("  ", Scope, Functions, CelType.Bool, out _));
        Assert.Equal(CelValue.Null, CelProgram.Empty.Run(Vars(0), Functions));
    }

    [Theory]
    [InlineData("{{0.1 + 0.2}}", "0.30000000000000004")]
    [InlineData("{{0.3}}", "0.3")]
    [InlineData("{{items[1.0]}}", "lamp")]
    [InlineData("{{round(2.5)}} {{round(-2.5)}}", "3 -2")]
    [InlineData("{{clamp(5, 8, 2)}}", "8")]
    public void Numbers_display_as_their_shortest_text(string source, string expected)
    {
        var template = TemplateProgram.Compile(source, Scope, Functions, out var error);
        Assert.Null(error);
        Assert.Equal(expected, template!.Render(Vars(0), Functions));
    }

    [Fact]
    public void Division_by_zero_is_refused_as_a_non_finite_number()
    {
        var program = CelProgram.Compile("mood / 0", Scope, Functions, CelType.Number, out _)!;
        // This type-checks as a Number, so the failure appears only at run time.
        Assert.Throws<ArgumentOutOfRangeException>(() => program.Run(Vars(1), Functions));
    }

    [Fact]
    public void Numbers_past_a_double_or_a_long_are_refused_not_thrown()
    {
        Assert.Null(CelProgram.Compile("1e999 > 1", Scope, Functions, CelType.Bool, out var huge));
        Assert.NotNull(huge);
        Assert.Null(CelProgram.Compile("0x1FFFFFFFFFFFFFFFF > 1", Scope, Functions, CelType.Bool, out var wide));
        Assert.NotNull(wide);
        // Unlike a literal, a string too large for a double converts to 0 instead of failing.
        Assert.Equal(0, Cast.ToNumber(CelValue.FromString("1e999")));
    }

    [Fact]
    public void Coercions_follow_script_rules()
    {
        Assert.False(Cast.ToBoolean(CelValue.FromString("")));
        // Surrounding spaces and case are ignored when spotting "no".
        Assert.False(Cast.ToBoolean(CelValue.FromString(" No ")));
        Assert.True(Cast.ToBoolean(CelValue.FromString("maybe")));
        Assert.Equal(0, Cast.ToNumber(CelValue.Null));
        Assert.Equal(12, Cast.ToNumber(CelValue.FromString(" 12 ")));
    }
}
