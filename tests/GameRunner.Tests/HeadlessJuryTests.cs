/*
 * Tests that a juror row is looked up in a markdown roster table and that its character cards are
 * checked against that row's rule. They also test how a design review's JSON is read into a pass
 * flag and feedback text. `CharacterRoster` parses the table.
 * `JuryCharacterCardValidator.Validate` accepts a layer whose verdict write is clamped and throws
 * when it is not. `CharacterDesignAudit.Read` turns findings into feedback, or throws
 * `FormatException` for a malformed finding.
 */
namespace GameRunner.Tests;

/// <summary>A Jury Room juror: found in the roster table, its card stack held to the roster's rule.</summary>
public class HeadlessJuryTests
{
    /// <summary>
    /// The table has two data rows; `Read` counts only those, not the header, the separator or the
    /// text after the table. Mara's mechanic cell is wrapped in backticks, but `Find` returns it
    /// without them.
    /// </summary>
    const string Roster = """
        # Jurors

        | **Name** | Pair / category | Decision rule | Derived vote | Proactive behavior |
        |---|---|---|---|---|
        | Mara | innkeepers | civil guests | `guilty when the guest was rude` | offers a bed |
        | Tobin | pedlars | gossip | not guilty unless proven | tells rumours |

        After the table.
        """;

    const string Core = "mara name \"Mara\"\nmara prompt You are Mara, who keeps a small inn.\n";

    /// <summary>
    /// The `$$` raw string keeps the single braces of the drama text literal, so only `{{writer}}`
    /// is filled in. The mechanic in `data.jury` repeats Mara's roster rule word for word.
    /// </summary>
    static string Layer(string writer) => $$"""
        @layer 1
        mara data.jury { mechanic: "guilty when the guest was rude", seeds: { "state.verdict": "leans on how civil the guest was" } }
        mara state.verdict 0
        mara sense rude "The guest was rude"
        mara when sense.rude == true {
          state.verdict = {{writer}}
        }
        """;

    [Fact]
    public void ARosterJurorWithABoundedVerdictIsAccepted()
    {
        // The padded, lower-case " mara " still finds the row named Mara, and its `Id` comes back
        // as "mara".
        var entry = CharacterRoster.Find(Roster, " mara ");

        Assert.Equal(("mara", "guilty when the guest was rude"), (entry.Id, entry.Mechanic));
        Assert.Equal(2, CharacterRoster.Read(Roster).Count);
        // `clamp(..., -1, 1)` bounds the written verdict on both sides, so `Validate` returns
        // without throwing.
        JuryCharacterCardValidator.Validate(new CharacterCard("mara", Core), new CharacterCard("mara", Layer("clamp(state.verdict - 0.5, -1, 1)")), entry);
    }

    [Theory]
    [InlineData("state.verdict - 0.5")]
    [InlineData("min(state.verdict + -2, 1)")]
    public void AnUnboundedVerdictWriterIsRejected(string writer)
    {
        var entry = CharacterRoster.Find(Roster, "Mara");

        var error = Assert.Throws<InvalidOperationException>(() =>
            JuryCharacterCardValidator.Validate(new CharacterCard("mara", Core), new CharacterCard("mara", Layer(writer)), entry));

        Assert.Contains("not visibly bounded", error.Message);
    }
}

/// <summary>A design review as the generator reads it from the reviewing model.</summary>
public class HeadlessDesignReviewTests
{
    [Fact]
    public void AFailedReviewBecomesFeedbackAndABrokenOneARetryableFault()
    {
        // A failing review with one finding, given as raw JSON the way the reviewing model returns
        // it.
        var audit = CharacterDesignAudit.Read("""{ "passed": false, "findings": [ { "target": "voice", "message": "too modern" } ] }""");

        Assert.False(audit.Passed);
        // `Feedback` renders each finding as "- target: message".
        Assert.Equal("- voice: too modern", audit.Feedback());
        // A finding that has a target but no message makes `Read` throw a `FormatException` naming
        // the missing field.
        Assert.Contains("needs message", Assert.Throws<FormatException>(() =>
            CharacterDesignAudit.Read("""{ "passed": true, "findings": [ { "target": "voice" } ] }""")).Message);
    }
}
