using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalkyLlm;
using World;

namespace GameRunner;

/// <summary>Lifelike speech without making the stage wait for it.</summary>
public sealed class VoiceOver : IVoiceOver
{
    private readonly object _gate = new();
    private readonly ITalkyTts _tts;
    private readonly VoiceCaster _caster;
    private readonly IReadOnlyList<string> _models;
    private readonly string _format;
    private readonly string? _lang;
    private readonly SpeechDirector? _director;
    private readonly SemaphoreSlim _synthesis = new(1, 1);
    private readonly List<Task> _pending = new();
    private readonly Queue<Line> _lines = new();
    private readonly HashSet<int> _abandoned = new();
    private readonly Dictionary<int, LineReveal> _reveals = new();
    private readonly Dictionary<string, Task<byte[]>> _synth = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<SpeechPerformance>> _performances = new(StringComparer.Ordinal);
    private readonly Dictionary<int, string> _performanceKeys = new();
    private double _channelEnd;
    private double _pausedAt;
    private double _pausedFor;
    private bool _paused;

    public VoiceOver(ITalkyTts tts, VoiceCaster caster, string model,
                     string format = "pcm", string? lang = null,
                     SpeechDirector? director = null)
        : this(tts, caster, new[] { model }, format, lang, director) { }

    public VoiceOver(ITalkyTts tts, VoiceCaster caster, IReadOnlyList<string> models,
                     string format = "pcm", string? lang = null,
                     SpeechDirector? director = null)
    {
        _tts = tts ?? throw new ArgumentNullException(nameof(tts));
        _caster = caster ?? throw new ArgumentNullException(nameof(caster));
        _models = models ?? Array.Empty<string>();
        _format = string.IsNullOrWhiteSpace(format) ? "pcm" : format;
        _lang = string.IsNullOrWhiteSpace(lang) ? null : lang;
        _director = director;
    }

    public bool Enabled { get; set; } = true;
    public string Format => _format;

    /// <summary>
    /// Split long speech into shorter generations as lines arrive.
    /// </summary>
    public bool Chunked { get; set; }

    /// <summary>TTS calls made / clips that degraded to silence. Diagnostics only.</summary>
    public int Requests { get; private set; }
    public int Failures { get; private set; }

    private readonly HashSet<string> _troubles = new();

    /// <summary>
    /// Called once per distinct reason speech could not be produced ("speech model:
    /// code — message"). Dialogue degrades to silence by design; this is how the operator
    /// finds out why.
    /// </summary>
    public Action<string>? Trouble;

    private void ReportTrouble(string reason)
    {
        // Only the set is locked; the handler runs without holding _gate.
        lock (_gate) { if (!_troubles.Add(reason)) return; }
        Trouble?.Invoke(reason);
    }

    /// <summary>
    /// The actors change as scene bodies come and go.
    /// </summary>
    public void Recast(IEnumerable<Entity> speakers)
    {
        _caster.Cast(speakers);
    }

    public void SetPaused(bool paused)
    {
        lock (_gate)
        {
            // A repeated call is ignored, so _pausedAt is not overwritten and one pause is not
            // counted twice.
            if (_paused == paused) return;
            var c = Time();
            if (paused) _pausedAt = c;
            else _pausedFor += Math.Max(0.0, c - _pausedAt);
            _paused = paused;
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _lines.Clear();
            _abandoned.Clear();
            _reveals.Clear();
            _performances.Clear();
            _performanceKeys.Clear();
            // The next clip is scheduled from the current channel time. Cached synthesis, running
            // tasks and pause state are kept.
            _channelEnd = 0;
        }
        _director?.Reset();
    }

    /// <summary>
    /// Drop a beat that will not be spoken: its queued line is skipped, and its reveal
    /// completes at once when no audio was scheduled for it.
    /// </summary>
    public void Abandon(int stamp)
    {
        lock (_gate)
        {
            // Only a queued line is marked; TryDequeue clears the mark when that line reaches the
            // head.
            if (_lines.Any(l => l.Stamp == stamp)) _abandoned.Add(stamp);
            // A reveal that already has segments finishes through TryDequeue instead.
            if (_reveals.TryGetValue(stamp, out var orphan) && orphan.Segs.Count == 0)
                orphan.Finished = true;      // no audio to wait for: it is already complete
            if (_performanceKeys.TryGetValue(stamp, out var key)) DropPerformance(key);
        }
    }

    public string VoiceOf(string speakerId) => _caster.Voice(speakerId);

    /// <summary>
    /// Start preparing a beat's voice and do nothing else.
    /// </summary>
    public Task Prepare(string speakerId, string text)
        => Prepare(new SpeechLine(-1, speakerId, text, text, 0, 1));

    /// <summary>
    /// Warms the synthesis cache so a later Speak with the same speaker, text and prompt reuses the
    /// task.
    /// </summary>
    public async Task Prepare(SpeechLine line)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(line.Text)
            || string.IsNullOrWhiteSpace(_caster.Voice(line.Speaker))) return;
        var performance = await Performance(line).ConfigureAwait(false);
        foreach (var (chunk, prompt) in PromptChunks(line, performance))
            await PreparedBytes(line.Speaker, chunk, prompt).ConfigureAwait(false);
    }

    public Task Speak(int stamp, string speakerId, string text)
        => Speak(new SpeechLine(stamp, speakerId, text, text, 0, 1));

    public async Task Speak(SpeechLine speech)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(speech.Text)
            || string.IsNullOrWhiteSpace(_caster.Voice(speech.Speaker)))
        {
            // Start is still called so a line with no voice gets a reveal that is complete at
            // once.
            await Start(speech, SpeechPerformance.Plain).ConfigureAwait(false);
            return;
        }
        var performance = await Performance(speech).ConfigureAwait(false);
        var started = Start(speech, performance);
        // Dropped only after Start has run, because Start records this stamp's performance key and
        // would otherwise add it back. The cue's last part clears the plan, so a later repeat of
        // the same speaker and full text gets a fresh one.
        if (speech.Part + 1 >= speech.Parts) lock (_gate) DropPerformance(PerformanceKey(speech));
        await started.ConfigureAwait(false);
    }

    private Task Start(SpeechLine speech, SpeechPerformance performance)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(speech.Text)) return Task.CompletedTask;
        if (string.IsNullOrWhiteSpace(_caster.Voice(speech.Speaker)))
        {
            // A finished reveal with no segments reads as fully spoken.
            lock (_gate) Track(speech.Stamp, speech.Text.Length).Finished = true;
            return Task.CompletedTask;
        }

        var parts = PromptChunks(speech, performance);
        var total = parts.Sum(c => c.Text.Length);
        Requests++;
        var line = new Line(speech.Stamp, speech.Speaker, Clock?.Invoke() ?? 0.0, parts);
        lock (_gate)
        {
            _lines.Enqueue(line);
            // Total counts the trimmed chunk text, not the raw line.
            Track(speech.Stamp, total);
            if (_director is not null) _performanceKeys[speech.Stamp] = PerformanceKey(speech);
            Prune();
        }
        // Synthesis runs OUTSIDE the lock, and is itself SERIAL (_synthesis). Each chunk
        // carries a hard deadline with retry: a stalled request would otherwise block the
        // whole ordered backlog behind it.
        var tasks = new Task[line.Chunks.Length];
        // All chunks start at once but pass through the single synthesis slot.
        for (var i = 0; i < line.Chunks.Length; i++) tasks[i] = SynthChunk(line, i);
        var all = Task.WhenAll(tasks);
        lock (_gate) _pending.Add(all);
        all.ContinueWith(t =>
        {
            lock (_gate) _pending.Remove(t);
        }, TaskScheduler.Default);
        return all;
    }

    public bool TryDequeue(out VoiceClip? clip)
    {
        lock (_gate)
        {
            // Only the head line is served, so a line whose next chunk is still pending holds back
            // every line behind it.
            while (_lines.Count > 0)
            {
                var line = _lines.Peek();
                if (_abandoned.Remove(line.Stamp)) { _lines.Dequeue(); if (_reveals.TryGetValue(line.Stamp, out var gone)) gone.Finished = true; continue; }
                var rev = _reveals.GetValueOrDefault(line.Stamp);
                while (line.Next < line.Chunks.Length)
                {
                    var chunk = line.Chunks[line.Next];
                    if (chunk.Frames.Count > 0)
                    {
                        var pcm = chunk.Frames.Dequeue();
                        clip = new VoiceClip(line.Stamp, line.Speaker, pcm, _format, line.Offset);
                        var chars = chunk.Text.Length - chunk.Revealed;
                        // When the chunk is complete and drained, all of its remaining
                        // characters go out with this frame; otherwise the reveal follows
                        // an estimate of 15 characters per second of audio.
                        var take = chunk.Done && chunk.Frames.Count == 0 ? chars
                            : Math.Min(chars, Math.Max(1, (int)Math.Ceiling(clip.Duration * 15.0)));
                        // A 0.5 s frame with 40 characters left reveals ceil(7.5) = 8 of them; a
                        // very short frame still reveals at least 1.
                        chunk.Revealed += take;
                        Schedule(rev, take, clip.Duration);
                        return true;
                    }
                    if (!chunk.Done) { clip = null; return false; }      // bind it when it arrives
                    line.Next++;
                    // Audio that did not stream is delivered as one clip covering the whole
                    // chunk's text.
                    if (chunk.Audio is { Length: > 0 })
                    {
                        clip = new VoiceClip(line.Stamp, line.Speaker, chunk.Audio, _format, line.Offset);
                        Schedule(rev, chunk.Text.Length, clip.Duration);
                        if (line.Next >= line.Chunks.Length) { _lines.Dequeue(); if (rev is not null) rev.Finished = true; }
                        return true;
                    }
                    // The chunk failed to speak. Its words must still reach the viewer
                    // instantly or nothing follows it — without taking time on the playhead.
                    Complete(rev, chunk.Text.Length - chunk.Revealed);
                }
                // Reached when every chunk is drained without a final whole clip, for example when
                // the last chunk streamed or failed.
                _lines.Dequeue();
                if (rev is not null) rev.Finished = true;
            }
        }
        clip = null;
        return false;
    }

    /// <summary>How much of a line has been spoken, 0..1, on the playhead's timeline.
    /// null while none of its audio is scheduled yet.</summary>
    public double? Reveal(int stamp)
    {
        lock (_gate) return _reveals.TryGetValue(stamp, out var r) ? Progress(r, ChannelTime()) : null;
    }

    public SpeechPlayback Playback(int stamp)
    {
        // Disabled speech reports default playback.
        if (!Enabled) return default;
        lock (_gate)
        {
            if (!_reveals.TryGetValue(stamp, out var r))
            {
                // Generation, network, pauses and content filters do not respect a fixed
                // frame budget. Pending or empty speech keeps presentation honest.
                return new SpeechPlayback(true, false, null, 0.0, false);
            }
            // Seconds of audio scheduled for the line.
            var total = r.Segs.Sum(s => Math.Max(0.0, s.End - s.Start));
            var now = ChannelTime();
            var presented = Progress(r, now);
            var speaking = r.Segs.Any(s => now >= s.Start && now < s.End);
            // Speaking counts whether the device reports the clip or the channel places a segment
            // at now.
            var output = OutputPlaying?.Invoke(stamp) ?? false;
            return new SpeechPlayback(true, true, presented, total, output || speaking);
        }
    }

    /// <summary>Deadline for one synthesis, retries and the wait for the slot included.</summary>
    public const int SynthesisDeadlineSeconds = 28;

    /// <summary>
    /// It repeats because new lines may be queued while it waits. Failures are swallowed since they
    /// already end in silence. It blocks the calling thread.
    /// </summary>
    public void WaitForIdle()
    {
        while (true)
        {
            Task[] all;
            lock (_gate) all = _pending.ToArray();
            if (all.Length == 0) break;
            try { Task.WaitAll(all); } catch (AggregateException) { }
        }
    }

    public IReadOnlyList<string> ChunksFor(string text)
        => Chunked ? Chunks(text) : new[] { text.Trim() };

    /// <summary>
    /// Split text at sentence ends into chunks of at least 24 characters,
    /// merging short tails so no request is tiny. Short text stays whole.
    /// </summary>
    public static IReadOnlyList<string> Chunks(string text)
    {
        var t = text.Trim();
        if (t.Length < 80) return new[] { t };
        var parts = new List<string>();
        var start = 0;
        // Starting at 23 means a piece needs at least 24 characters. Stopping 24 before the end
        // leaves a tail of that size before trimming. A 100 character text ending a sentence at
        // index 40 splits into 41 and 58 characters.
        for (var i = 23; i < t.Length - 24; i++)
        {
            if (t[i] is '.' or '?' or '!' or '…' && char.IsWhiteSpace(t[i + 1]))
            {
                var piece = t[start..(i + 1)].Trim();
                if (piece.Length >= 24)
                {
                    parts.Add(piece);
                    start = i + 1;
                    // The next cut is checked no sooner than 24 characters later.
                    i += 23;
                }
            }
        }
        if (parts.Count == 0) return new[] { t };
        var rest = t[start..].Trim();
        // Trimming can leave the tail short, so it is joined to the last piece.
        if (rest.Length < 24) parts[^1] += " " + rest;
        else parts.Add(rest);
        return parts;
    }

    private Task<SpeechPerformance> Performance(SpeechLine line)
    {
        if (_director is null) return Task.FromResult(SpeechPerformance.Plain);
        var key = PerformanceKey(line);
        lock (_gate)
        {
            // Checked and stored under the lock so concurrent calls for the same line share one
            // plan.
            if (_performances.TryGetValue(key, out var existing)) return existing;
            var task = _director.PlanAsync(line.Speaker, line.FullText);
            _performances[key] = task;
            return task;
        }
    }

    /// <summary>
    /// The null separator keeps speaker and text from running together into another pair's key. All
    /// parts of one cue share this key and so one plan.
    /// </summary>
    private static string PerformanceKey(SpeechLine line) => $"{line.Speaker}\0{line.FullText.Trim()}";

    /// <summary>
    /// Callers hold _gate. Every stamp pointing at the key is cleared with it.
    /// </summary>
    private void DropPerformance(string key)
    {
        _performances.Remove(key);
        foreach (var stamp in _performanceKeys.Where(item => item.Value == key).Select(item => item.Key).ToArray())
            _performanceKeys.Remove(stamp);
    }

    /// <summary>Pairs each piece of text with the prompt rendered for it.</summary>
    private IReadOnlyList<(string Text, string Prompt)> PromptChunks(SpeechLine line, SpeechPerformance performance)
    {
        var text = line.Text.Trim();
        // An authored cue part stays whole.
        if (line.Parts > 1 || !string.Equals(text, line.FullText.Trim(), StringComparison.Ordinal))
            return new[] { (text, ElevenAudioTags.Render(performance, text, line.Part)) };
        if (!Chunked) return new[] { (text, ElevenAudioTags.Render(performance, text)) };
        return Chunks(text).Select((chunk, i) => (chunk, ElevenAudioTags.Render(performance, chunk, i))).ToArray();
    }

    /// <summary>Synthesize a beat without revealing or enqueueing it.</summary>
    public Task<byte[]?> SynthesizeBytes(string speakerId, string text)
        => SynthesizeBytes(new SpeechLine(-1, speakerId, text, text, 0, 1));

    public async Task<byte[]?> SynthesizeBytes(SpeechLine line)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(line.Text)
            || string.IsNullOrWhiteSpace(_caster.Voice(line.Speaker))) return null;
        var performance = await Performance(line).ConfigureAwait(false);
        // Not chunked and not streamed, but still shared through the performance cache.
        return await SynthesizePromptBytes(line.Speaker, line.Text, ElevenAudioTags.Render(performance, line.Text), null)
            .ConfigureAwait(false);
    }

    private async Task<byte[]?> SynthesizePromptBytes(
        string speakerId, string text, string prompt,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task>? receive)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(text)) return null;        // silence, not an error
        var voice = _caster.Voice(speakerId);
        if (string.IsNullOrWhiteSpace(voice)) return null;

        // The deadline spans the whole attempt, retries AND the wait for the serial
        // synthesis slot: a line queued behind another must degrade to silence on its
        // own clock, not by holding up everything else forever.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(SynthesisDeadlineSeconds));
        var entered = false;
        try
        {
            // If the wait is cancelled the slot was never taken, which is why entered gates the
            // release.
            await _synthesis.WaitAsync(deadline.Token).ConfigureAwait(false);
            entered = true;
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                foreach (var model in _models)   // first = primary; the rest catch protocol faults
                {
                    // Blank models are skipped; with none usable, each round only waits and the
                    // call ends as a failure.
                    if (string.IsNullOrWhiteSpace(model)) continue;
                    // Whether THIS attempt already streamed audio to the listener. If it
                    // did, a retry would deliver the same words out-of-order behind the
                    // previous attempt's audio — so a mid-stream failure is final.
                    var emitted = false;
                    try
                    {
                        var request = new TalkyGenerateRequest
                        {
                            Model = model, Voice = voice,
                            // Audio tags go only to models that support them.
                            Prompt = Voices.SupportsAudioTags(model) ? prompt : text,
                            Format = _format, Lang = _lang,
                        };
                        TalkyGenerateResult result;
                        if (receive is not null && _tts is ITalkyStreamingTts streaming)
                            result = await streaming.SynthesizeStreamingAsync(request,
                                async (audio, ct) => { emitted = true; await receive(audio, ct).ConfigureAwait(false); },
                                deadline.Token).ConfigureAwait(false);
                        else result = await _tts.SynthesizeAsync(request, deadline.Token).ConfigureAwait(false);
                        // A success with empty audio counts as a failure and moves on to the next
                        // model.
                        if (result.Succeeded && result.Audio is { Length: > 0 }) return result.AudioBytes;
                        // Say WHY: silence alone would hide a dead provider.
                        var err = result.Error;
                        if (err is not null) ReportTrouble($"speech {model}: {err.Code} — {err.Message}");
                        if (emitted) { Failures++; return null; }                      // audio already went out: a retry would double it
                        // not delivered: fall THROUGH to the next model. Each model has
                        // its own health, so one degraded model must never hide a working one.
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        ReportTrouble($"speech {model}: {ex.Message}");
                        if (emitted) { Failures++; return null; }                      // a retry would double it
                    }
                }
                // The pause doubles each round: 500, 1000, 2000 then 4000 ms. All four fall inside
                // the same 28 second deadline, which also counts the slot wait.
                await Task.Delay(500 << (attempt - 1), deadline.Token).ConfigureAwait(false);
            }
            Failures++;
            return null;                     // degrade to silence (per model, then across models)
        }
        catch (OperationCanceledException) { Failures++; return null; }
        finally
        {
            // Never release a slot this call did not take.
            if (entered) _synthesis.Release();
        }
    }

    private async Task SynthChunk(Line line, int i)
    {
        var chunk = line.Chunks[i];
        // One lift per chunk, carried across that chunk's streamed frames, or run once over the
        // whole audio when nothing streamed.
        var onset = _format == "pcm" ? new OnsetCompression.Lift(24000) : null;
        var bytes = await PreparedBytes(line.Speaker, chunk.Text, chunk.Prompt, (audio, _) =>
        {
            var pcm = audio.ToArray();
            if (pcm.Length == 0) return Task.CompletedTask;
            if (onset is not null) pcm = onset.Run(pcm);
            // Streamed marks that the frames already carry the audio, so the final bytes are not
            // also stored as Audio and played twice.
            lock (_gate) { chunk.Streamed = true; chunk.Frames.Enqueue(pcm); }
            return Task.CompletedTask;
        }).ConfigureAwait(false);
        lock (_gate)
        {
            if (!chunk.Streamed) chunk.Audio = onset is not null && bytes is not null ? onset.Run(bytes) : bytes;
            // Done is set under the lock after the last frame was enqueued, so TryDequeue never
            // sees Done while a frame of this chunk is still to come.
            chunk.Done = true;
        }
    }

    private async Task<byte[]?> PreparedBytes(
        string speaker, string text, string prompt,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task>? receive = null)
    {
        var key = SynthesisKey(speaker, text, prompt);
        bool created;
        Task<byte[]?> task;
        lock (_gate)
        {
            if (!_synth.TryGetValue(key, out task!))
            {
                _synth[key] = task = SynthesizePromptBytes(speaker, text, prompt, receive);
                created = true;
            }
            else created = false;
        }
        var bytes = await task.ConfigureAwait(false);
        // A caller that joined another caller's task never saw its streamed frames, so it gets the
        // finished bytes in one call.
        if (!created && bytes is not null && receive is not null)
            await receive(bytes, CancellationToken.None).ConfigureAwait(false);
        // Only a failed entry is evicted, and only if it is still this task, so a newer attempt
        // under the same key is kept and the next request retries.
        if (bytes is null) lock (_gate) { if (_synth.TryGetValue(key, out var failed) && failed == task) _synth.Remove(key); }
        return bytes;
    }

    private string SynthesisKey(string speaker, string text, string prompt)
        => $"{_caster.Voice(speaker)}\0{string.Join("\0", _models)}\0{_format}\0{text}\0{prompt}";

    // --- the playhead's clock ---

    /// <summary>Supplies the offset stamped on each line's clips.</summary>
    public Func<double>? Clock;

    /// <summary>
    /// Whether this line's clip is actually playing on the output device.
    /// </summary>
    public Func<int, bool>? OutputPlaying { get; set; }

    /// <summary>One instant for everything that must not drift apart: the caption's
    /// letters and the figures' motions are both measured against it.</summary>
    public Func<double> Time = () => System.Diagnostics.Stopwatch.GetTimestamp()
        / (double)System.Diagnostics.Stopwatch.Frequency;

    private void Schedule(LineReveal? rev, int chars, double duration)
    {
        var now = ChannelTime();
        // Clips play back to back on one channel: with the channel ending at 12.0, now at 10.0 and
        // a 1.5 s clip, it runs 12.0 to 13.5. The channel advances even when the line has no
        // reveal.
        var start = Math.Max(now, _channelEnd);
        _channelEnd = start + duration;
        if (rev is null) return;
        rev.Segs.Add((rev.Cursor, rev.Cursor + chars, start, start + duration));
        rev.Cursor += chars;
    }

    /// <summary>Words that reached the viewer WITHOUT time on the playhead: their audio
    /// failed. They join the last scheduled segment.</summary>
    private static void Complete(LineReveal? rev, int chars)
    {
        if (rev is null || chars <= 0) return;
        if (rev.Segs.Count > 0)
        {
            var (a, b, s, e) = rev.Segs[^1];
            rev.Segs[^1] = (a, b + chars, s, e);
        }
        rev.Cursor += chars;
    }

    /// <summary>Fraction spoken so far. null while no segment is scheduled yet.</summary>
    private static double? Progress(LineReveal r, double now)
    {
        // An empty line counts as fully spoken, which also avoids dividing by zero.
        if (r.Total <= 0) return 1.0;
        if (r.Finished)
        {
            // Once finished and past the last segment's end the line is full, even if its segments
            // do not add up to Total.
            if (r.Segs.Count == 0 || now >= r.Segs[^1].End)
                return 1.0;
        }
        if (r.Segs.Count == 0) return null;
        double chars = 0;
        foreach (var (a, b, s, e) in r.Segs)
        {
            // Segments are in time order; inside one the characters grow linearly. A segment of 0
            // to 20 characters over 10.0 to 12.0 s gives 10 characters at 11.0, or 0.25 of a 40
            // character line.
            if (now >= e) chars = b;
            else if (now >= s) { chars = a + (b - a) * (now - s) / Math.Max(1e-9, e - s); break; }
            else break;
        }
        return Math.Clamp(chars / r.Total, 0.0, 1.0);
    }

    /// <summary>The clock that paces the caption: the reveal must ride the timeline the
    /// clips are scheduled on and which Pause freezes, not the wall clock — or a caption
    /// culls the instant its reveal ends while the clip is still speaking.</summary>
    private double ChannelTime() => (_paused ? _pausedAt : Time()) - _pausedFor;

    private LineReveal Track(int stamp, int total)
    {
        // Total is set only when the stamp is first tracked; a later line with the same stamp
        // keeps it.
        if (!_reveals.TryGetValue(stamp, out var r)) _reveals[stamp] = r = new LineReveal { Total = total };
        return r;
    }

    private void Prune()
    {
        while (_reveals.Count > 96) _reveals.Remove(_reveals.Keys.Min());
    }

    private sealed class Chunk
    {
        public readonly string Text;
        public readonly string Prompt;
        public byte[]? Audio;
        public int Revealed;
        public bool Streamed;
        public bool Done;
        public readonly Queue<byte[]> Frames = new();
        public Chunk(string text, string prompt) { Text = text; Prompt = prompt; }
    }

    private sealed class Line
    {
        public readonly int Stamp;
        public readonly string Speaker;
        public readonly double Offset;
        public readonly Chunk[] Chunks;
        public int Next;
        public Line(int stamp, string speaker, double offset, IReadOnlyList<(string Text, string Prompt)> chunks)
        { Stamp = stamp; Speaker = speaker; Offset = offset; Chunks = chunks.Select(c => new Chunk(c.Text, c.Prompt)).ToArray(); }
    }

    /// <summary>How far ONE line has been spoken.</summary>
    private sealed class LineReveal
    {
        public int Total;
        public int Cursor;     // characters assigned so far (chunks speak in order)
        public bool Finished;  // the last chunk's clip has been dequeued
        public readonly List<(int A, int B, double Start, double End)> Segs = new();
    }
}
