/*
 * Checks that `Bubbles.Plan` keeps two nearby speakers' bubbles apart and on screen, and fades the
 * older one.
 */
namespace GameRunner.Tests;

public class StageBubbleTests
{
    [Fact]
    public void TwoSpeakersSideBySideGetBubblesThatDoNotOverlap()
    {
        // Each speaker's id and text fill two slots each, and the bubble is anchored at the given
        // x with y values 135 and 145.
        BubbleSpec Speech(int stamp, string id, string text, int x) =>
            new(stamp, id, id, text, text, x, 135, x, 145);
        var specs = new[]
        {
            Speech(1, "mara", "Evening, traveller. Come in out of the wind.", 150),
            Speech(2, "tobin", "They say lights walk on the moor after dark.", 180),
        };

        // Plans bubbles on a 480x270 screen; a `dropped` value of -1 means no bubble was
        // discarded.
        var (plans, dropped) = Bubbles.Plan(specs, 480, 270, 0, []);

        Assert.Equal(-1, dropped);
        Assert.Equal(["mara", "tobin"], plans.Select(p => p.Spec.Id));
        var (older, newer) = (plans[0], plans[1]);
        // The rectangles are compared after `Grown`, so even their margins must not touch.
        Assert.False(Bubbles.Grown(older.Rect).Intersects(Bubbles.Grown(newer.Rect)));
        foreach (var p in plans)
            Assert.True(p.Rect.X >= 0 && p.Rect.Right <= 480 && p.Rect.Y >= 0 && p.Rect.Bottom <= 270);
        // The newest line is fully shown; the one behind it fades.
        Assert.True(newer.Fade > older.Fade);
    }
}
