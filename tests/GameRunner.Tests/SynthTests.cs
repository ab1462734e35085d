/*
 * Renders notes and a handmade MIDI file to 16-bit stereo PCM and measures pitch by counting zero
 * crossings in the left channel. Further tests check that broken MIDI files raise specific
 * exceptions and that scores past `Synth.MaxSeconds` are refused. `StageClips` is checked to write
 * a MIDI clip as WAV and to refuse stop cues, missing assets and broken files.
 */
using World;

namespace GameRunner.Tests;

public sealed class SynthTests
{
    /// <summary>Left-channel samples of interleaved 16-bit stereo.</summary>
    private static short[] Left(PcmAudio audio) =>
        Enumerable.Range(0, audio.Data.Length / 4).Select(i => BitConverter.ToInt16(audio.Data, i * 4)).ToArray();

    /// <summary>Sign changes between nonzero samples in [from, to) seconds: twice the pitch per second.</summary>
    private static int Crossings(PcmAudio audio, double from, double to)
    {
        // Zero samples are dropped so silence does not split a sign change. A tone at f Hz gives
        // about 2f crossings a second, so 440 Hz over 0.25 s gives about 220.
        var left = Left(audio)[(int)(from * audio.SampleRate)..(int)(to * audio.SampleRate)].Where(s => s != 0).ToArray();
        return left.Zip(left.Skip(1)).Count(p => p.First > 0 != p.Second > 0);
    }

    [Fact]
    public void A_note_renders_its_length_plus_half_a_second_at_its_pitch()
    {
        // MIDI note 81 at a sample rate of 8000.
        var audio = Synth.Render([new Note(81, 1, 0, 1, Timbre.Square)], 8000);

        // 1.5 s × 8000 frames × 2 channels × 2 bytes = 48000 bytes.
        Assert.Equal((int)(1.5 * 8000) * 2 * 2, audio.Data.Length);
        // 880 Hz gives about 1760 crossings in one second.
        Assert.InRange(Crossings(audio, 0, 1), 1750, 1770);   // 880 Hz
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(audio.Wav(), 0, 4));
    }

    /// <summary>One format-0 track at 480 ticks a quarter: a tempo of 0.25 s a quarter, the square
    /// program, A4 on for a quarter, released by a running-status note-on of velocity 0.</summary>
    private static byte[] Midi(byte[]? header = null, byte[]? events = null)
    {
        events ??= [0, 0xFF, 0x51, 3, 0x03, 0xD0, 0x90, 0, 0xC0, 80, 0, 0x90, 69, 100, 0x83, 0x60, 69, 0, 0, 0xFF, 0x2F, 0];
        header ??= [0, 0, 0, 1, 0x01, 0xE0];
        // Chunk lengths are 4-byte big-endian values. Only the low byte of the track length is
        // set, so the events must stay under 256 bytes.
        return [.. "MThd"u8, 0, 0, 0, 6, .. header, .. "MTrk"u8, 0, 0, 0, (byte)events.Length, .. events];
    }

    [Fact]
    public void A_midi_file_plays_its_notes_at_its_tempo_and_program()
    {
        var audio = SimpleMidi.Render(Midi());

        // The 0.25 s note plus the half-second tail seen in the first test gives 0.75 s.
        Assert.Equal(0.75, audio.DurationSeconds, 3);
        Assert.InRange(Crossings(audio, 0, 0.25), 215, 225);  // 440 Hz, square from program 80
        // The extension check ignores case.
        Assert.True(SimpleMidi.IsMidi("theme.MID"));
    }

    /// <summary>
    /// Each broken file is paired with the exception it must raise.
    /// </summary>
    public static TheoryData<byte[], Type> BadMidi => new()
    {
        { "RIFF"u8.ToArray(), typeof(FormatException) },
        { Midi(header: [0, 0, 0, 1, 0xE7, 0x28]), typeof(FormatException) },              // SMPTE timing
        { Midi(events: [0, 0x45, 0x64]), typeof(FormatException) },                       // running status with no status
        { Midi(events: [0, 0x90, 0x45, 0x64, 0xFF, 0xFF, 0xFF, 0xFF, 0x7F]), typeof(FormatException) }, // five-byte delta
        { Midi()[..20], typeof(EndOfStreamException) },
    };

    [Theory]
    [MemberData(nameof(BadMidi))]
    public void A_broken_midi_file_is_refused(byte[] data, Type error) =>
        Assert.Throws(error, () => SimpleMidi.Render(data));

    [Fact]
    public void A_score_past_the_ceiling_is_refused_before_it_is_mixed() =>
        Assert.Throws<FormatException>(() => Synth.Render([new Note(60, 1, 0, Synth.MaxSeconds, Timbre.Organ)]));

    [Fact]
    public void A_midi_stage_clip_is_staged_as_wav_and_a_stop_a_missing_or_broken_asset_stage_nothing()
    {
        // One temporary file is overwritten by each write, then deleted at the end.
        var path = Path.GetTempFileName();
        var assets = new Dictionary<string, byte[]> { ["theme.mid"] = Midi(), ["broken.mid"] = Midi()[..20] };
        // Returns a fresh stream over the named asset's bytes, or null for an unknown name.
        Stream? Open(string name) => assets.TryGetValue(name, out var bytes) ? new MemoryStream(bytes) : null;
        StageAudioCue Play(string asset) => StageAudio.Play(asset, "theme", "music", 1, true, 0, 0);

        // A MIDI clip is staged under a .wav extension.
        Assert.Equal(".wav", StageClips.Ext(Play("theme.mid")));
        Assert.True(StageClips.Write(Open, Play("theme.mid"), path));
        // The staged file is byte for byte the WAV of a direct render.
        Assert.Equal(SimpleMidi.Render(Midi()).Wav(), File.ReadAllBytes(path));
        // A stop cue, a missing asset and a truncated MIDI file each make `Write` return false
        // rather than throw.
        Assert.False(StageClips.Write(Open, StageAudio.Stop("theme", "music", 1), path));
        Assert.False(StageClips.Write(Open, Play("gone.ogg"), path));
        Assert.False(StageClips.Write(Open, Play("broken.mid"), path));
        File.Delete(path);
    }
}
