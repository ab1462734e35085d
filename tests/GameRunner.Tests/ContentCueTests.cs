/*
 * Compiles .drama cue scripts, and parses single stage maps through CueJson, to check where each
 * stage form lands in CueLine fields. Covers tracks, awaits with else branches, titles, sound and
 * effects, and the stage maps that must be refused. Also checks how audio stops survive encoding
 * into an event and are matched against playing sounds, and a title card's alpha over time.
 */
using System.Text.Json.Nodes;
using Drama;
using World;

namespace GameRunner.Tests;

public class ContentCueTests
{
    /// <summary>The cues of a .drama source, compiled as the program compiles a cartridge and read
    /// by CueJson.</summary>
    static Dictionary<string, CueScript> Cues(string drama)
    {
        // A single source is compiled as cartridge "cues", and the parsed cues are keyed by id.
        var built = DramaCompiler.CompileCartridge([new DramaSource("cues.drama", drama)], "cues");
        Assert.True(built.Succeeded, string.Join("\n", built.Problems));
        return CueJson.Parse(built.Cart["cues"]!).ToDictionary(c => c.Id);
    }

    /// <summary>
    /// Wraps one stage map in a cue named c and returns its first line. Single braces in the $$ raw
    /// string are literal JSON, and {{stage}} splices the map in.
    /// </summary>
    static CueLine Line(string stage) => Assert.Single(CueJson.Parse(JsonNode.Parse($$"""{"c": [{"stage": {{stage}}}]}""")!)).Lines[0];

    [Fact]
    public void ACueWithATrackParsesIntoTracksAwaitsTitlesSoundAndEffects()
    {
        var cue = Cues("""
            Cue start intro
            mara: Hello there.
            Track start side
            tobin gesture nod
            Stage wait 1s
            Track end
            Stage await scene { theme: "moor", timeout: 20 } as story else failure
            Stage narrate The lights fail.
            Stage end
            Title show "The Inn" #202020 2s subtitle "Night one"
            Sound music theme.mid
            Stage effect sparkle { at: mara }
            Cue end
            """)["intro"];

        // Once a cue has a Track block, all its lines live in tracks, so the top-level list is
        // empty.
        Assert.Empty(cue.Lines);
        // Lines outside any Track block go to a track named main, which comes before side.
        Assert.Equal(["main", "side"], cue.Tracks.Select(t => t.Id));
        var side = cue.Tracks[1].Lines;
        Assert.Contains(side, l => l.Actor == "tobin" && l.Sets.Single() is { Field: "gesture", Value.AsString: "nod" });
        Assert.Contains(side, l => l.Wait == 1);
        var main = cue.Tracks[0].Lines;
        Assert.Contains(main, l => l.Actor == "mara" && l.Say == "Hello there.");
        var wait = main.Single(l => l.Await != null).Await!;
        // The timeout comes from the await map. story and failure are the names bound for the
        // result and the error.
        Assert.Equal(("scene", "story", "failure", 20f), (wait.Task, wait.As, wait.ErrorAs, wait.Timeout));
        Assert.Equal("moor", wait.Input.AsMap["theme"].AsString);
        // The narration inside the else block runs when the await fails, and it stays out of the
        // main track.
        Assert.Equal("The lights fail.", Assert.Single(wait.Else).Narration);
        // Bindings lists names introduced by await lines, result first, then error.
        Assert.Equal(["story", "failure"], CueLines.Bindings(cue));
        var title = main.Single(l => l.HasCine);
        // The colour is stored without its #. The subtitle colour was not given and reads as
        // ffffff.
        Assert.Equal(("The Inn", "202020", "Night one", "ffffff", 2f), (title.CineText, title.CineColor, title.CineSubtitle, title.CineSubtitleColor, title.CineHold));
        var music = main.Single(l => l.Audio != null).Audio!;
        // A music line plays its asset on the music channel with looping on.
        Assert.Equal((StageAudioOp.Play, "theme.mid", "music", true), (music.Op, music.Asset, music.Channel, music.Loop));
        var effect = main.Single(l => l.VisualEffect.Length > 0);
        // With no separate id given, the effect's id repeats its name, and at holds the target
        // written in the map.
        Assert.Equal(("sparkle", "sparkle", "mara"), (effect.VisualEffect, effect.VisualEffectId, effect.VisualEffectAt));
    }

    /// <summary>
    /// Each map differs from an accepted stage form in one field or value; parsing must throw
    /// FormatException for all of them.
    /// </summary>
    [Theory]
    [InlineData("""{"mount": "screen"}""")]
    [InlineData("""{"mount": {"surface": "screen"}}""")]
    [InlineData("""{"arrive": {"actor": "mara", "target": "door", "timeout": 5}}""")]
    [InlineData("""{"arrive": {"actor": "mara", "target": "door", "else": "lost"}}""")]
    [InlineData("""{"await": {"task": "scene", "as": "True"}}""")]
    [InlineData("""{"await": {"task": "scene", "as": "story", "errorAs": "oops"}}""")]
    [InlineData("""{"await": {"task": "scene", "as": "story", "errorAs": "story", "else": []}}""")]
    [InlineData("""{"await": {"task": "scene", "as": "story", "timeout": 0}}""")]
    [InlineData("""{"effect": {"effect": "sparkle", "seed": 1.5}}""")]
    public void MalformedStageMapsAreRefused(string stage) =>
        Assert.Throws<FormatException>(() => Line(stage));

    /// <summary>
    /// A two-number pos is read as ground x and depth z, with y set to 0: [2, 5] becomes (2, 0, 5).
    /// </summary>
    [Fact]
    public void AnAddedPairPositionIsGroundAndDepth() =>
        Assert.Equal(new SceneMaker.Vec3(2, 0, 5), Line("""{"add": {"prefab": "guard", "pos": [2, 5]}}""").Add!.Pos);

    [Fact]
    public void AStopReachesTheSoundItNamesOrTheWholeChannel()
    {
        // The cue travels in an Audio event, read back as the player reads it.
        static StageAudioCue Sent(string stage)
        {
            // Encode produces the event text, and TryParse must read it back into a cue.
            Assert.True(StageAudio.TryParse(Line(stage).Audio!.Encode(), out var cue));
            return cue;
        }
        // A named stop matches only the sound with that name, and keeps its two-second fade-out.
        var rain = Sent("""{"audio": {"stop": "rain", "fadeOut": 2}}""");
        Assert.Equal((StageAudioOp.Stop, 2.0), (rain.Op, rain.FadeOut));
        Assert.True(StageAudio.Matches("rain", "sfx", rain));
        Assert.False(StageAudio.Matches("wind", "sfx", rain));
        // A music stop without a name matches whatever plays on the music channel, and nothing on
        // sfx.
        var music = Sent("""{"music": {"stop": true}}""");
        Assert.True(StageAudio.Matches("theme", "music", music));
        Assert.False(StageAudio.Matches("rain", "sfx", music));
        // A bare stop matches sounds on both channels.
        var all = Sent("""{"audio": "stop"}""");
        Assert.True(StageAudio.Matches("rain", "sfx", all) && StageAudio.Matches("theme", "music", all));
        // Text that is not an encoded cue is rejected, not read as a play.
        Assert.False(StageAudio.TryParse("footsteps", out _));
    }

    [Fact]
    public void ATitleCardFadesInHoldsAndFadesOut()
    {
        // With the card starting at 100, the expected alphas fit 60 units a second. It fades in
        // over 60 to 0.5 at 130, holds from 160 to 280, and fades out over 120: 0.5 at 240 and 0
        // at 300.
        var card = CinematicCue.Parse("""{"text": "The Inn", "in": 1, "hold": 2, "out": 2}""", 100);
        Assert.Equal(0.5, card.Alpha(100 + 30), 6);
        Assert.Equal(1, card.Alpha(100 + 150), 6);
        Assert.Equal(0.5, card.Alpha(100 + 240), 6);
        Assert.Equal(0, card.Alpha(100 + 300), 6);
        // A hold of -1 keeps the card fully shown however far later it is read.
        Assert.Equal(1, CinematicCue.Parse("""{"text": "Open", "hold": -1}""").Alpha(100000));
    }
}
