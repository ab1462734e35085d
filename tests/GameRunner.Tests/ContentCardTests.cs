/*
 * Checks the character card validators. The jury validator refuses a judge core whose
 * state.verdict starts outside the -1 to 1 range. The core validator returns the card's id and
 * refuses a core line that names an entity id no card defines.
 */
namespace GameRunner.Tests;

public class ContentCardTests
{
    static readonly CharacterRosterEntry Judge = new("Judge", "court", "weighs the case", "majority", "asks questions");

    const string Layer = """
        @layer 1
        judge data.jury { mechanic: "majority", seeds: { "state.verdict": "how guilty the judge holds the accused" } }
        judge when sense.moved == true {
          state.verdict = clamp(state.verdict + 0.2, -1, 1)
        }
        """;

    /// <summary>
    /// Only the start value of state.verdict varies between tests; it is spliced into the card's
    /// third line.
    /// </summary>
    static CharacterCard Core(string verdict) => new("judge", $"""
        judge name "Judge"
        judge prompt You are the judge of a small court.
        judge state.verdict {verdict}
        """);

    [Fact]
    public void AVerdictStartingOutOfRangeIsRefused()
    {
        // A start of 2 lies above the upper bound of 1, which the layer's clamp also keeps, so
        // validation throws instead of returning.
        var error = Assert.Throws<InvalidOperationException>(() =>
            JuryCharacterCardValidator.Validate(Core("2"), new CharacterCard("judge", Layer), Judge));
        Assert.Contains("state.verdict must begin as a number from -1 to 1", error.Message);
    }

    [Fact]
    public void ACoreCardCompilesLintsAndStagesCleanly()
    {
        var card = CharacterCardValidator.Core(Core("0").Drama, "judge");
        Assert.Equal("judge", card.Id);
        // Appending a watch of an id that no card defines turns an otherwise valid core into a
        // failure.
        var error = Assert.Throws<InvalidOperationException>(() => CharacterCardValidator.Core(Core("0").Drama + "\njudge watch nobody\n"));
        Assert.Contains("unknown entity id 'nobody'", error.Message);
    }
}
