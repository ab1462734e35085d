using World;
using TalkyLlm;

namespace GameRunner;

// Voice-over: the cast is built once so each role stays bound to one voice across every line it speaks.
public static class Narration
{
    public static VoiceOver? Build(TalkyGameServices talky, GameManifest game, FilmRecorder? film)
    {
        // Voice-over needs both a TTS service and at least one configured model; without either
        // the run stays silent and gets null.
        if (talky.Tts is null) return null;
        var tts = game.Llm.Tts;
        if (tts is null || tts.Models.Count == 0) return null;

        // Only the first model picks the voices. The whole model list is still handed to
        // VoiceOver.
        var model = tts.Models[0];
        var caster = new VoiceCaster(Voices.Specs(model, tts.Voices), Voices.Roster(model), null);
        // Delivery direction needs a voice model that reads audio tags and a performance model to write them.
        var performance = game.Llm.Performance;
        var speech = Voices.SupportsAudioTags(model) && talky.Llm is not null && performance.Models.Count > 0
            ? new SpeechDirector(talky.Llm, performance, talky.Billing.OnActivated, talky.Billing.Refresh)
            : null;

        // A missing or non-positive speed falls back to normal speed, 1.0.
        if (film is not null) film.VoiceSpeed = tts.Speed is > 0 ? tts.Speed!.Value : 1.0;
        var voice = new VoiceOver(
            talky.Tts!, caster, tts.Models, film is not null ? "mp3" : "pcm", tts.Lang, speech)
        {
            Clock = () => film?.Clock ?? 0,
            Chunked = film is null,
        };
        return voice;
    }

    /// <summary>
    /// Starts synthesising the script's voiced lines before the run or the recording starts, so the first line does
    /// not wait on a cold synthesis.
    /// </summary>
    public static void Prefetch(IVoiceOver? voice, CueScript script)
    {
        if (voice is null || !voice.Enabled) return;
        // Only lines with a speaker and words have anything to synthesise.
        var lines = CueLines.All(script).Where(l => l.Actor.Length > 0 && l.Say.Length > 0)
                            .Select(l => (l.Actor, l.Say)).ToList();
        // Fire and forget: the caller does not wait, and a failure inside the warm-up goes
        // unobserved.
        if (lines.Count > 0) _ = WarmAsync(voice, lines);
    }

    // One line at a time; a line that had to wait on synthesis is followed by a short settle before the next.
    private static async Task WarmAsync(IVoiceOver voice, IReadOnlyList<(string Actor, string Say)> lines)
    {
        foreach (var (actor, say) in lines)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await voice.Prepare(new SpeechLine(-1, actor, say, say)).ConfigureAwait(false);
            if (sw.ElapsedMilliseconds > 30) await Task.Delay(150).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Synthesises the spoken lines of a replayed run and returns how many frames each one holds.
    ///
    /// Each hold comes from the clip's DECODED duration, fed through the dialogue timing, so a line reserves its own
    /// length rather than a typing guess. Synthesis runs in order and blocks; decoding runs in parallel.
    /// </summary>
    public static Func<WorldEvent, int>? Dwell(
        VoiceOver? voice, FilmRecorder? film, bool voiceover, IReadOnlyList<EpisodeRecord> records,
        IEnumerable<Entity> cast, DialogueTiming dialogue)
    {
        if (voice is null) return null;
        // Recast comes before any synthesis so every clip is voiced by the current cast.
        voice.Recast(cast);
        var clipFrames = new Dictionary<int, int>();
        var clips = new List<(WorldEvent Event, byte[] Bytes)>();
        var failed = 0; var total = 0;
        foreach (var r in records)
        {
            var e = r.Event;
            if (e is null || e.Verb != "Say" || e.Value is not { Length: > 0 } text) continue;
            // Replayed records can repeat a Seq; only the first is synthesised and counted.
            if (clipFrames.ContainsKey(e.Seq)) continue;
            total++;
            // ORDERED: one line at a time, with the same settle as the warm-up after a line that had to wait.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var bytes = voice.SynthesizeBytes(new SpeechLine(e.Seq, e.Actor, text, text)).GetAwaiter().GetResult();
            if (bytes is { Length: > 0 }) clips.Add((e, bytes)); else failed++; // a Say that produced no audio must not become a blank dwell
            if (sw.ElapsedMilliseconds > 30) System.Threading.Thread.Sleep(150);
        }

        var durations = new int[clips.Count];
        // Decode in parallel, at most four at once and never more than the core count. Each index writes only its own
        // slot of `durations`.
        Parallel.For(0, clips.Count,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, Math.Max(1, Environment.ProcessorCount)) },
            i =>
            {
                // Only reachable with film set, since it is dereferenced here without a null
                // check.
                var ticks = film.ClipTicks(clips[i].Bytes, voice.Format);
                if (ticks <= 0) return;
                // Ticks run at 60 a second; the first twelve do not count toward the spoken length.
                var sec = Math.Max(0, ticks - 12) / 60.0;
                // For example, 132 ticks gives (132 - 12) / 60 = 2 seconds passed to Lifetime, and
                // a result of 2.5 s becomes 150 frames.
                durations[i] = (int)Math.Ceiling(dialogue.Lifetime(clips[i].Event.Value.Length, sec) * 60);
            });
        for (var i = 0; i < clips.Count; i++)
        {
            if (durations[i] > 0) clipFrames[clips[i].Event.Seq] = durations[i];
            else failed++; // the bytes came back but decoding yielded no ticks
        }
        // A voiced render that lost some of its lines must not ship with silent holes.
        if (voiceover && failed > 0 && clipFrames.Count > 0)
            throw new InvalidOperationException(
                $"voiceover: {failed} of {total} lines failed TTS synthesis after retries — re-run to fill the rest from cache, or render with --no-voiceover");
        // Lines with no clip get 0; the caller is left to fall back on its own timing.
        return clipFrames.Count > 0 ? ev => clipFrames.TryGetValue(ev.Seq, out var f) ? f : 0 : null;
    }
}
