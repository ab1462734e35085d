/*
 * Checks how VoiceCaster gives voices to entities. A voice is matched to each speaker's phrase, a
 * voice named outright is held, non-animate entities get none, and voices are shared when the pool
 * is small. Voices.Score and Voices.Query measure how far a phrase matches a voice's traits, and
 * SupportsAudioTags decides which speech models read tags.
 */
using World;

namespace GameRunner.Tests;

public sealed class VoiceCastTests
{
    private static Entity Speaker(string id, string voice, bool animate = true) =>
        new(id) { Animate = animate, Voice = voice };

    /// <summary>The caster as Narration builds it for the default speech model.</summary>
    private static VoiceCaster Kokoro() =>
        new(Voices.Specs(LlmDefaults.TtsModel, LlmDefaults.Voices), Voices.Roster(LlmDefaults.TtsModel), null);

    [Fact]
    public void Three_speakers_get_distinct_voices_that_answer_their_phrases_and_stay_put()
    {
        Entity[] cast = [Speaker("mara", "a warm English woman"), Speaker("tobin", "gruff man"), Speaker("guard", "")];
        var first = Kokoro();
        first.Cast(cast);
        var voices = cast.Select(e => first.Voice(e.Id)!).ToArray();

        // The phrases steer the choice: an English woman gets a "bf_" voice, and a gruff man gets
        // an "am_" or "bm_" voice.
        Assert.StartsWith("bf_", voices[0]);
        Assert.Matches("^[ab]m_", voices[1]);
        // The guard has an empty phrase but still gets a voice of its own, so all three differ.
        Assert.Equal(3, voices.Distinct().Count());

        var again = Kokoro();
        // Casting the speakers in reverse order gives the same voices, so the result does not
        // depend on the order of the cast.
        again.Cast(cast.Reverse());
        Assert.Equal(voices, cast.Select(e => again.Voice(e.Id)!));
    }

    [Fact]
    public void A_named_voice_is_held_first_a_prop_gets_none_and_a_small_pool_is_shared()
    {
        var caster = new VoiceCaster(Voices.Specs("tts/kokoro", ["af_sky", "am_adam"]), Voices.Roster("tts/kokoro"));
        // "c" names af_sky outright and holds it even though it is listed after "a" and "b", so
        // "a" takes the other voice; with only two voices, "b" must share one.
        caster.Cast([Speaker("a", ""), Speaker("b", ""), Speaker("c", "af_sky"), Speaker("lamp", "", animate: false)]);

        Assert.Equal("af_sky", caster.Voice("c"));
        Assert.Equal("am_adam", caster.Voice("a"));
        Assert.Contains(caster.Voice("b"), new[] { "af_sky", "am_adam" });
        // A non-animate entity gets no voice.
        Assert.Null(caster.Voice("lamp"));
    }

    [Theory]
    [InlineData("british woman", "bf_emma", 2)]
    [InlineData("british woman", "bm_george", 0)]   // the other gender never answers
    [InlineData("a jolly old man", "am_adam", 1)]   // only "male" is known
    [InlineData("ghostly", "af_bella", 0)]
    public void A_phrase_scores_the_traits_a_voice_has(string phrase, string voice, int score) =>
        Assert.Equal(score, Voices.Score(Voices.Query(phrase), Voices.Roster("tts/kokoro").Single(v => v.Id == voice)));

    [Theory]
    [InlineData("tts/eleven_v3", true)]
    [InlineData("tts/kokoro", false)]
    public void Only_v3_speech_models_read_audio_tags(string model, bool tags) =>
        Assert.Equal(tags, Voices.SupportsAudioTags(model));
}
