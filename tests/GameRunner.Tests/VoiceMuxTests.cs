/*
 * Runs the ffmpeg arguments that AudioMux produces and checks the media files that result with
 * ffprobe. Run starts a tool, collects its output and fails the test on a non-zero exit. Probe
 * reports the sorted stream types and the duration of a file. Each test works in a temporary
 * directory that Dispose deletes.
 */
using System.Diagnostics;
using System.Globalization;

namespace GameRunner.Tests;

/// <summary>AudioMux's invocations run through ffmpeg (Debian package ffmpeg).</summary>
public sealed class VoiceMuxTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("voice-mux").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Path(string name) => System.IO.Path.Combine(_dir, name);

    private static string Run(string tool, IEnumerable<string> args)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Stdout is read asynchronously while stderr is read to its end, so neither pipe can fill
        // up and stall the child process.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A failed run shows the tool's stderr as the assertion message.
        Assert.True(process.ExitCode == 0, error);
        return output.Result;
    }

    /// <summary>The streams of a media file and its length in seconds.</summary>
    private static (string Streams, double Seconds) Probe(string file)
    {
        // With these options ffprobe prints one codec_type line for each stream and then the
        // duration of the whole file last.
        var lines = Run("ffprobe", ["-v", "error", "-show_entries", "stream=codec_type:format=duration", "-of", "csv=p=0", file])
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The stream types are sorted so that "audio,video" does not depend on the order of the
        // streams in the file.
        return (string.Join(",", lines[..^1].Order()), double.Parse(lines[^1], CultureInfo.InvariantCulture));
    }

    [Fact]
    public void Two_prepared_voice_clips_are_laid_on_a_silent_picture_in_order()
    {
        // Makes a 2-second, 32×32 black picture at 10 fps to lay the voices on.
        Run("ffmpeg", ["-y", "-v", "error", "-f", "lavfi", "-i", "color=c=black:s=32x32:d=2:r=10", "-c:v", "mpeg4", Path("video.mp4")]);
        var clips = new List<(double At, double Duration, string Path)>();
        foreach (var (name, key) in new[] { ("a", 60), ("b", 64) })
        {
            File.WriteAllBytes(Path(name + ".wav"), Synth.Render([new Note(key, 1, 0, 0.4, Timbre.Organ)], 24000).Wav());
            Run("ffmpeg", AudioMux.PrepArgs(Path(name + ".wav"), 1.25, Path(name + ".prep.wav")));
            // Both clips ask to start at 0.1 s; each one's length is measured from its prepared
            // file.
            clips.Add((0.1, Probe(Path(name + ".prep.wav")).Seconds, Path(name + ".prep.wav")));
        }

        var timeline = AudioMux.Sequence(clips);
        Run("ffmpeg", AudioMux.Args(Path("video.mp4"), timeline, Path("film.mp4")));

        Assert.Equal(0.1, timeline[0].Offset);
        // Sequence keeps the first clip at 0.1 and moves the second to the end of the first plus a
        // 0.12 s gap.
        Assert.Equal(0.1 + clips[0].Duration + 0.12, timeline[1].Offset, 6);
        var (streams, seconds) = Probe(Path("film.mp4"));
        Assert.Equal("audio,video", streams);
        // The finished film keeps roughly the length of the 2-second picture.
        Assert.InRange(seconds, 1.9, 2.2);
    }

    [Fact]
    public void A_film_with_no_speech_gets_a_silent_track_and_muxing_no_clips_is_refused()
    {
        Run("ffmpeg", ["-y", "-v", "error", "-f", "lavfi", "-i", "color=c=black:s=32x32:d=1:r=10", "-c:v", "mpeg4", Path("video.mp4")]);
        Run("ffmpeg", AudioMux.SilentArgs(Path("video.mp4"), Path("film.mp4")));

        Assert.Equal("audio,video", Probe(Path("film.mp4")).Streams);
        // An empty clip list is refused; a silent film gets its track from SilentArgs instead.
        Assert.Throws<ArgumentException>(() => AudioMux.Args(Path("video.mp4"), [], Path("x.mp4")));
    }
}
