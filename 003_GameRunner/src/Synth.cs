using System.Globalization;

namespace GameRunner;

/// <summary>
/// Renders a score to sound. This is plain maths, so one score sounds the same everywhere; the only
/// thing passed in is the sample rate.
/// </summary>
public static class Synth
{
    /// <summary>
    /// The whole piece is mixed into one buffer, so this is a runaway guard, not a limit on taste.
    /// </summary>
    public const int MaxSeconds = 600;

    private const float Head = 0.16f;   // a full note at velocity 64, before per-timbre gain — loud enough to carry

    /// <summary>Render to stereo 16-bit PCM with half a second of room after the last note.</summary>
    public static PcmAudio Render(IReadOnlyList<Note> notes, int sampleRate = 44100)
    {
        if (notes.Count == 0)
        {
            return new PcmAudio(Array.Empty<byte>(), sampleRate, 2);
        }

        var end = 0d;
        foreach (var n in notes)
        {
            end = Math.Max(end, n.End);
        }

        var seconds = end + 0.5;
        // Checked before the buffer is allocated, so a stray far-off note end fails fast instead
        // of taking memory.
        if (seconds > MaxSeconds)
        {
            throw new FormatException($"music runs {seconds.ToString("F0", CultureInfo.InvariantCulture)}s, past the {MaxSeconds}s synth ceiling");
        }

        // Two floats per frame, left then right; the extra half second leaves room for release
        // tails.
        var mix = new float[Math.Max(0, (int)Math.Ceiling(seconds * sampleRate)) * 2];
        foreach (var note in notes)
        {
            Add(mix, sampleRate, note);
        }

        return new PcmAudio(Pack(mix), sampleRate, 2);
    }

    private static void Add(float[] mix, int sampleRate, Note n)
    {
        var t = Preset(n.Timbre);
        var frames = mix.Length / 2;
        var start = Math.Max(0, (int)(n.Start * sampleRate));
        var noteN = Math.Max(1, (int)((n.End - n.Start) * sampleRate));
        var relN = Math.Max(1, (int)(t.Release * sampleRate));

        // A pluck keeps ringing after its key; the sustains fade out over one release after the note end.
        var end = Math.Min(frames, start + noteN + relN * (t.Pluck ? 3 : 1));
        if (end <= start)
        {
            return;
        }

        // Equal temperament around key 69 at 440 Hz; key 81 is one octave up, 880 Hz.
        var freq = 440 * Math.Pow(2, (n.Key - 69) / 12.0);
        var gain = Head * n.Velocity * t.Amp;
        var attN = Math.Max(1, (int)(t.Attack * sampleRate));

        for (var i = start; i < end; i++)
        {
            var k = i - start;
            var env = Env(t, k, noteN, attN, relN);
            // Zero or negative envelope adds nothing, so silent frames skip the wave maths.
            if (env <= 0)
            {
                continue;
            }

            // Phase comes from the sample offset within the note, so each note starts at phase
            // zero.
            var v = (float)(Wave(t.Kind, freq * k / sampleRate, i) * gain * env);
            mix[i * 2] += v;
            mix[i * 2 + 1] += v;
        }
    }

    private static double Env(Tone t, int i, int noteN, int attN, int relN)
    {
        if (i < attN)
        {
            return i / (double)attN;
        }

        if (t.Pluck)
        {
            // A pluck decays exponentially right after its attack and ignores the note length.
            return Math.Exp(-(i - attN) / (double)relN);
        }

        // A sustain decays from full level to 0.82 across the note and then falls linearly to zero
        // over one release.
        if (i <= noteN)
        {
            return 0.82 + 0.18 * Math.Max(0, 1 - i / (double)noteN);
        }

        return 0.82 * Math.Max(0, 1 - (i - noteN) / (double)relN);
    }

    /// <summary>Phase in cycles; the sample index only seeds the noise.</summary>
    private static double Wave(Wave kind, double ph, int i)
    {
        var x = ph - Math.Floor(ph);
        switch (kind)
        {
            case GameRunner.Wave.Organ:
                return Math.Sin(2 * Math.PI * ph) + 0.22 * Math.Sin(4 * Math.PI * ph);   // fundamental plus a soft octave
            case GameRunner.Wave.Square:
                return x < 0.5 ? 1 : -1;
            case GameRunner.Wave.Saw:
                return 2 * x - 1;
            case GameRunner.Wave.Triangle:
                return 1 - 4 * Math.Abs(x - 0.5);
            case GameRunner.Wave.Pulse:
                return x < 0.25 ? 1 : -1;
            case GameRunner.Wave.Bell:                                                   // inharmonic partials
                return Math.Sin(2 * Math.PI * ph) + 0.4 * Math.Sin(2 * Math.PI * 2.76 * ph) + 0.2 * Math.Sin(2 * Math.PI * 5.4 * ph);
            default:
                return Noise(i);
        }
    }

    private static double Noise(int i)
    {
        unchecked
        {
            // An integer hash of the sample index alone, so noise is the same on every run and
            // every machine.
            var h = (i * unchecked((int)0x9E3779B1) ^ (i * unchecked((int)0x9E3779B1) >>> 15)) * unchecked((int)0x85EBCA77);
            // Maps the unsigned 32-bit hash onto roughly -1 to 1.
            return ((uint)(h ^ (h >>> 13)) / 2147483647.5) - 1;
        }
    }

    private readonly record struct Tone(Wave Kind, float Amp, double Attack, double Release, bool Pluck);

    private static Tone Preset(Timbre t) => t switch
    {
        Timbre.Square => new(GameRunner.Wave.Square, 0.60f, 0.006, 0.060, false),
        Timbre.Saw => new(GameRunner.Wave.Saw, 0.50f, 0.006, 0.060, false),
        Timbre.Triangle => new(GameRunner.Wave.Triangle, 0.90f, 0.008, 0.080, false),
        Timbre.Pulse => new(GameRunner.Wave.Pulse, 0.55f, 0.006, 0.060, false),
        Timbre.Bell => new(GameRunner.Wave.Bell, 0.90f, 0.002, 0.280, true),
        Timbre.Drum => new(GameRunner.Wave.Noise, 0.90f, 0.001, 0.060, true),
        _ => new(GameRunner.Wave.Organ, 1.00f, 0.010, 0.083, false),
    };

    private static byte[] Pack(float[] mix)
    {
        var bytes = new byte[mix.Length * 2];
        for (var i = 0; i < mix.Length; i++)
        {
            // Clamped before scaling, so an overloaded mix clips instead of wrapping round in the
            // short cast.
            var s = (short)Math.Round(Math.Clamp(mix[i], -1f, 1f) * 32767);
            // Low byte first, matching the little-endian layout a WAV expects.
            bytes[i * 2] = (byte)(s & 0xFF);
            bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }

        return bytes;
    }
}

/// <summary>Raw interleaved 16-bit PCM plus the two numbers a decoder otherwise has to guess. No codec, no dependency.</summary>
public sealed class PcmAudio
{
    /// <summary>Wrap already-decoded audio.</summary>
    public PcmAudio(byte[] data, int sampleRate, int channels)
    {
        Data = data;
        SampleRate = sampleRate;
        Channels = channels;
    }

    /// <summary>Interleaved 16-bit little-endian samples.</summary>
    public byte[] Data { get; }

    /// <summary>Hertz, as a recording or the synth recorded it.</summary>
    public int SampleRate { get; }

    /// <summary>Interleaved channels, so a WAV always names its own layout instead of assuming one.</summary>
    public int Channels { get; }

    /// <summary>Length in seconds.</summary>
    public double DurationSeconds => (double)Data.Length / Math.Max(1, SampleRate * Channels * 2);

    /// <summary>One RIFF/WAVE file holding these samples.</summary>
    public byte[] Wav()
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, System.Text.Encoding.ASCII))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // RIFF size counts everything after this field: the 36 header bytes still to come plus
            // the data.
            w.Write(36 + Data.Length);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)Channels);
            w.Write(SampleRate);
            // Byte rate, then block align: two bytes per sample per channel, matching the 16-bit
            // samples.
            w.Write(SampleRate * Channels * 2);
            w.Write((short)(Channels * 2));
            w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            w.Write(Data.Length);
            w.Write(Data);
            // Read before the writer is disposed; that disposal also closes the stream.
            return stream.ToArray();
        }
    }
}
