using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cel;
using SceneMaker;
using World;

namespace GameRunner;

/// <summary>
/// Mixes each beat's spoken cast cues into the game video: the picture is
/// kept as captured, and the speech clips are sequenced in trace order so
/// overlapping cues do not pile into one sentence. <see cref="Sequence"/> is
/// the timeline; <see cref="Args"/> is the ffmpeg invocation (pure).
/// </summary>
public static class AudioMux
{
    /// <summary>
    /// Timeline, in the trace's order: each clip starts no earlier than its
    /// beat's fire and no earlier than the previous clip's end plus
    /// <paramref name="gap"/>s of breathing room.
    /// Returns (offset seconds, audio path) per clip; durations are the
    /// callers' own file clocks.
    /// </summary>
    public static List<(double Offset, string Path)> Sequence(
        IReadOnlyList<(double At, double Duration, string Path)> clips, double gap = 0.12)
    {
        // Ordering is by fire time, so callers may pass clips in any order.
        var ordered = clips.OrderBy(c => c.At).ToList();
        var result = new List<(double, string)>(ordered.Count);
        double prevEnd = 0;
        for (int i = 0; i < ordered.Count; i++)
        {
            // The gap applies only after an earlier clip, so the first clip starts exactly at its
            // fire time. For example, clips at 0s lasting 2s and at 1s give offsets 0 and 2.12.
            double offset = Math.Max(ordered[i].At, i == 0 ? 0 : prevEnd + gap);
            result.Add((offset, ordered[i].Path));
            // A negative duration counts as zero length, which keeps the next clip from starting
            // before this one.
            prevEnd = offset + Math.Max(0, ordered[i].Duration);
        }
        return result;
    }

    /// <summary>
    /// The muxing invocation: the captured picture untouched (copy), the
    /// cast cues delayed to their offsets and mixed, shortest stream wins.
    /// Empty <paramref name="clips"/> is an error; <see cref="SilentArgs"/>
    /// covers a video without speech.
    /// </summary>
    public static List<string> Args(string video, IReadOnlyList<(double Offset, string Path)> clips, string output)
    {
        if (clips.Count == 0) throw new ArgumentException("no clips to mux", nameof(clips));
        var args = new List<string> { "-y", "-v", "error", "-i", video };
        // Input 0 is the video, so clip i is ffmpeg input i+1. This is why the filter labels below
        // use i + 1.
        foreach (var c in clips) { args.Add("-i"); args.Add(c.Path); }
        var filter = new System.Text.StringBuilder();
        for (int i = 0; i < clips.Count; i++)
        {
            // The delay is given twice, once for each of the two channels, and a negative offset
            // becomes zero. For example, an offset of 2.1234s becomes 2123 ms.
            int ms = (int)Math.Round(Math.Max(0, clips[i].Offset) * 1000);
            filter.Append('[').Append(i + 1).Append("]adelay=").Append(ms).Append('|').Append(ms).Append("[a").Append(i).Append("];");
        }
        string amix;
        if (clips.Count == 1)
        {
            // apad extends the speech with silence so that -shortest ends on the video rather than
            // cutting at the last clip.
            filter.Append("[a0]apad[aout]"); amix = "aout";
        }
        else
        {
            for (int i = 0; i < clips.Count; i++)
                filter.Append("[a").Append(i).Append(']');
            // normalize=0 keeps each cue at its own level instead of dividing the volume by the
            // number of inputs.
            filter.Append("amix=inputs=").Append(clips.Count).Append(":normalize=0,apad[aout]");
            amix = "aout";
        }
        args.Add("-filter_complex"); args.Add(filter.ToString());
        args.Add("-map"); args.Add("0:v");
        args.Add("-map"); args.Add("[" + amix + "]");
        args.Add("-c:v"); args.Add("copy");
        args.Add("-c:a"); args.Add("aac");
        args.Add("-shortest");
        args.Add("-movflags"); args.Add("+faststart");
        args.Add(output);
        return args;
    }

    public static List<string> PrepArgs(string input, double tempo, string output)
    {
        string filter = OnsetCompression.Filter;
        if (Math.Abs(tempo - 1) > 0.001)
            filter += ",atempo=" + tempo.ToString("0.###", CultureInfo.InvariantCulture);
        return new List<string> { "-y", "-v", "error", "-i", input, "-filter:a", filter, output };
    }

    /// <summary>
    /// One ambient source for the background bed: optional stream looping and trim,
    /// linear volume, and click-free fades.
    /// </summary>
    public static List<string> StagePrepArgs(string input, double duration, bool loop, double volume,
        double fadeIn, double fadeOut, string output)
    {
        var args = new List<string> { "-y", "-v", "error" };
        // -stream_loop must come before the -i it applies to, and -1 loops it without end, so the
        // -t below is what bounds a looped bed.
        if (loop) { args.Add("-stream_loop"); args.Add("-1"); }
        args.Add("-i"); args.Add(input);
        if (duration > 0) { args.Add("-t"); args.Add(duration.ToString("0.###", CultureInfo.InvariantCulture)); }
        var filters = new List<string>();
        if (Math.Abs(volume - 1) > 0.001)
            filters.Add("volume=" + Math.Max(0, volume).ToString("0.###", CultureInfo.InvariantCulture));
        if (fadeIn > 0)
            filters.Add("afade=t=in:st=0:d=" +
                (duration > 0 ? Math.Min(fadeIn, duration) : fadeIn).ToString("0.###", CultureInfo.InvariantCulture));
        // A fade-out needs a known end, so it is skipped when duration is not positive. For
        // example, a duration of 10 with a fadeOut of 2 starts the fade at 8.
        if (fadeOut > 0 && duration > 0)
            filters.Add("afade=t=out:st=" + Math.Max(0, duration - fadeOut).ToString("0.###", CultureInfo.InvariantCulture) +
                ":d=" + Math.Min(fadeOut, duration).ToString("0.###", CultureInfo.InvariantCulture));
        if (filters.Count > 0) { args.Add("-filter:a"); args.Add(string.Join(',', filters)); }
        args.Add(output);
        return args;
    }

    /// <summary>
    /// A video with no clips at all is still a finished video: same picture,
    /// an anullsrc bed so the picture and the audio stream form a real pair.
    /// </summary>
    public static List<string> SilentArgs(string video, string output) => new()
    {
        "-y", "-v", "error", "-i", video,
        "-f", "lavfi", "-i", "anullsrc=channel_layout=stereo:sample_rate=48000",
        "-map", "0:v", "-map", "1:a",
        "-c:v", "copy", "-c:a", "aac",
        "-shortest", "-movflags", "+faststart", output
    };
}
