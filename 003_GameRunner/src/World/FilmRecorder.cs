using NLayer;

namespace World;

/// <summary>
/// The timing a recorded film gives its voice-over: the film's clock, stamped on each clip as its
/// offset, and how many frames (60 a second) a spoken clip holds once it is played at
/// <see cref="VoiceSpeed"/>.
/// </summary>
public sealed class FilmRecorder
{
    /// <summary>Frames of the film per second.</summary>
    public const int TicksPerSecond = 60;

    /// <summary>Frames of air the film leaves before each spoken clip.</summary>
    public const int Lead = 12;

    /// <summary>Seconds of film recorded so far; the recording loop advances it as it writes
    /// frames.</summary>
    public double Clock { get; set; }

    /// <summary>The tempo the film plays voice clips at: 1 is as synthesised, 1.25 a quarter
    /// faster.</summary>
    public double VoiceSpeed { get; set; } = 1.0;

    /// <summary>
    /// Frames a clip holds: the lead plus its decoded length at <see cref="VoiceSpeed"/>. Audio is
    /// "mp3" (decoded) or "pcm" (16-bit mono at 24 kHz); anything else, or audio that decodes to
    /// nothing, holds 0.
    /// </summary>
    public int ClipTicks(byte[] audio, string format)
    {
        var seconds = format switch
        {
            "mp3" => Mp3Seconds(audio),
            "pcm" => audio.Length / (24000.0 * 2),
            _ => 0,
        };
        if (seconds <= 0) return 0;
        return Lead + (int)Math.Ceiling(seconds / VoiceSpeed * TicksPerSecond);
    }

    private static double Mp3Seconds(byte[] audio)
    {
        try
        {
            using var mpeg = new MpegFile(new MemoryStream(audio));
            var buffer = new float[8192];
            long samples = 0;
            int read;
            while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0) samples += read;
            return samples / (double)Math.Max(1, mpeg.SampleRate * mpeg.Channels);
        }
        // NLayer throws on bytes that hold no MPEG frame.
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or ArgumentException) { return 0; }
    }
}
