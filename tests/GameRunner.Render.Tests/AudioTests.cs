/*
 * Makes a half-second 440 Hz mono tone with the ffmpeg command line and decodes it with
 * AudioOut.Mp3, then checks rate, channels, length and non-silent samples, and that non-MP3 bytes
 * give null.
 */
using System.Diagnostics;

namespace GameRunner.Render.Tests;

public class AudioTests
{
    [Fact]
    public void An_mp3_decodes_to_pcm_and_bad_data_is_refused()
    {
        var path = Path.Combine(Path.GetTempPath(), $"tone-{Guid.NewGuid():N}.mp3");
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y -f lavfi -i sine=frequency=440:duration=0.5 -ac 1 -ar 44100 {path}"))!;
        ffmpeg.WaitForExit();
        var mp3 = File.ReadAllBytes(path);
        File.Delete(path);

        var (pcm, rate, channels) = AudioOut.Mp3(mp3)!.Value;
        Assert.Equal((44100, 1), (rate, channels));
        // Bytes over two per sample, over the rate, give seconds; the range lets the decode run a
        // little past 0.5.
        Assert.InRange(pcm.Length / 2.0 / rate, 0.5, 0.6);
        Assert.Contains(pcm, b => b != 0);

        Assert.Null(AudioOut.Mp3("not an mp3 at all"u8.ToArray()));
    }
}
