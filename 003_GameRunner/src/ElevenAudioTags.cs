using System;
using System.Collections.Generic;
using System.Linq;

namespace GameRunner;

/// <summary>
/// A provider renderer: cue text becomes ElevenLabs v3 audio tags, whitelisted so a free-form
/// cue can never reach the model as instructions.
/// </summary>
public static class ElevenAudioTags
{
    /// <summary>
    /// Keys are the cue words authors write; values are the literal tag text sent to the service.
    /// Matching is ordinal, so "Sigh" is not "sigh".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Tags =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["softly"] = "softly", ["whisper"] = "whispers", ["hesitant"] = "hesitant",
            ["curious"] = "curious", ["amused"] = "amused", ["sarcastic"] = "sarcastic",
            ["sad"] = "sad", ["angry"] = "angry", ["excited"] = "excited",
            ["sigh"] = "sighs", ["laugh"] = "laughs", ["gasp"] = "gasps",
            ["clear_throat"] = "clears throat",
        };

    public static string Render(SpeechPerformance performance, string text, int part)
    {
        // Unknown cues are dropped rather than passed through; order and duplicates from the cue
        // list are kept, e.g. ["sigh","bogus","softly"] gives "[sighs] [softly]".
        var tags = performance.Cues(part).Where(Tags.ContainsKey)
            .Select(cue => "[" + Tags[cue] + "]").ToArray();
        // With no surviving tags the chunk text comes back unchanged, with no leading space.
        return tags.Length == 0 ? text : string.Join(" ", tags) + " " + text;
    }

    /// The whole line, split into its voice-over chunks and tagged chunk by chunk.
    public static string Render(SpeechPerformance performance, string text)
        => string.Join(" ", VoiceOver.Chunks(text).Select((part, i) => Render(performance, part, i)));
}
