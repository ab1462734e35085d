/*
 * Checks SystemVoiceOver against a fake platform speech object that records, for each stamp, which
 * voice was asked to speak. The voice-over picks a platform voice for each speaker from the cast's
 * phrases. It reports progress from the platform and reports nothing for blank, abandoned or
 * disabled speech.
 */
using World;

namespace GameRunner.Tests;

public sealed class VoiceSystemTests
{
    /// <summary>Platform speech as a shell would hand it over: it remembers what it was asked to say.</summary>
    private sealed class Speech : ISystemSpeech
    {
        /// <summary>
        /// Maps each stamp to the voice id used, not to the text.
        /// </summary>
        public readonly Dictionary<int, string> Spoken = new();
        public IEnumerable<PlatformVoice> Voices() =>
        [
            new("v1", "Samantha", "en-US", false, true), new("v2", "Daniel", "en-GB", false, false),
            new("v3", "Zarvox", "en-US", true, false),
        ];
        public void Speak(int stamp, string voice, string text) => Spoken[stamp] = voice;
        /// <summary>
        /// Reports progress 0.5 for anything still recorded and null otherwise.
        /// </summary>
        public double? Progress(int stamp) => Spoken.ContainsKey(stamp) ? 0.5 : null;
        public bool Playing(int stamp) => Spoken.ContainsKey(stamp);
        public void Abandon(int stamp) => Spoken.Remove(stamp);
        public void Reset() => Spoken.Clear();
        public void SetPaused(bool paused) { }
    }

    [Fact]
    public void Platform_speech_voices_each_speaker_by_gender_and_reports_its_progress()
    {
        var speech = new Speech();
        IVoiceOver voice = new SystemVoiceOver(speech, "en-US");
        voice.Recast([new Entity("mara") { Animate = true, Voice = "woman" }, new Entity("tobin") { Animate = true, Voice = "man" }]);

        voice.Speak(1, "mara", "Evening.");
        voice.Speak(2, "tobin", "A room, please.");

        Assert.Equal("v1", speech.Spoken[1]);
        // "woman" picks v1 (Samantha) and "man" picks v2 (Daniel).
        Assert.Equal("v2", speech.Spoken[2]);
        // The platform's progress of 0.5 comes through in the playback.
        Assert.Equal(new SpeechPlayback(true, true, 0.5, 0, true), voice.Playback(1));
    }

    [Fact]
    public void Blank_abandoned_or_disabled_speech_reports_nothing()
    {
        var speech = new Speech();
        IVoiceOver voice = new SystemVoiceOver(speech, "en-US");
        // Text that is only whitespace is never handed to the platform.
        voice.Speak(1, "mara", " ");
        voice.Speak(2, "mara", "Evening.");
        voice.Abandon(2);

        Assert.Empty(speech.Spoken);
        Assert.Null(voice.Reveal(1));
        // After it is abandoned the line has no progress, yet it still reports a playback.
        Assert.Equal(new SpeechPlayback(true, false, null, 0), voice.Playback(2));
        voice.Enabled = false;
        // Once disabled, the voice-over reports the default playback even for a known stamp.
        Assert.Equal(default, voice.Playback(2));
    }
}
