using System;
using System.Collections.Generic;
using System.Linq;
using World;

namespace GameRunner;

/// <summary>
/// World speech, staged as bubbles. A player's line replaces the player's
/// previous one; chunked NPC lines are split into sentences that queue
/// behind any NPC line still showing. Up to Keep lines stand at once, the
/// oldest retiring first. Retired lines fade for Timing.Fade, then complete,
/// handing their seq back through TakeCompleted and TakeEnded.
/// </summary>
public sealed class SpeechFeed
{
    public const int Keep = 8;

    public DialogueTiming Timing { get; private set; } = DialogueTiming.Default;

    /// <summary>
    /// The player's name. Their lines are shown whole and replace the
    /// player's previous line.
    /// </summary>
    public string Player { get; set; } = "";

    private readonly List<StageLine> _lines = new();
    private readonly List<StageLine> _scan = new();
    private readonly List<StageLine> _queued = new();
    /// <summary>Every line of a speech, staged or queued, until it completes.</summary>
    private readonly List<StageLine> _prepared = new();
    private readonly Dictionary<int, Life> _life = new();
    private readonly List<Leaving> _leaving = new();
    private readonly List<StageLine> _ended = new();
    private readonly HashSet<int> _endedSeqs = new();
    private readonly List<StageLine> _completed = new();
    private int _cursor;
    private int _stamp;

    private const double VoiceWait = 2.0;
    private const double VoiceDeadline = 30.0;

    /// <summary>
    /// How fast a line's letters appear, in characters per second, when no
    /// voice progress paces them.
    /// </summary>
    public const double RevealCps = 40.0;

    /// <summary>The lines on stage, oldest first.</summary>
    public IReadOnlyList<StageLine> Lines => _lines;

    /// <summary>Every speech line still owing a bubble, staged or not, in speech order.</summary>
    public IReadOnlyList<StageLine> Prepared => _prepared;

    private sealed class Life
    {
        public double Wait;
        public double Age;
        public double Audio;
        public double Chars;
        public bool Started;
        public bool Flowing;
        public double AudioDoneAt = -1;
    }

    /// <summary>A line gone from the stage but still showing,
    /// kept one Fade so the tail is not cut off outright.</summary>
    private sealed class Leaving
    {
        public StageLine Line { get; }
        public double Age;
        public Leaving(StageLine line) { Line = line; }
    }

    /// <summary>Sets the timing and the player's name; with chunked, NPC
    /// lines are split into sentences (VoiceOver.Chunks), each its own line.</summary>
    public void Configure(DialogueTiming timing, string player, bool chunked = false)
    {
        Timing = timing;
        Player = player ?? "";
        Chunked = chunked;
    }

    /// <summary>Drops every line and record and resumes scanning events at the cursor.</summary>
    public void Reset(int cursor = 0)
    {
        _lines.Clear();
        _queued.Clear();
        _prepared.Clear();
        _life.Clear();
        _leaving.Clear();
        _ended.Clear();
        _endedSeqs.Clear();
        _completed.Clear();
        _cursor = cursor;
        _stamp = 0;
        Panel = 0;
    }

    /// <summary>
    /// Adds one line. A player's retires their previous line; a chunked NPC
    /// line is split into sentences that wait behind any NPC line showing.
    /// </summary>
    public void Add(string speaker, string text, int seq = -1,
        IReadOnlyCollection<string>? observers = null, string? listener = null)
    {
        // The sentences share one bubble stamp and carry the seq and the
        // observers on the last; each keeps its offset in the whole line.
        if (speaker == Player)
            foreach (var line in _lines.Where(l => l.Speaker == Player).ToList())
                Retire(line);
        // An ellipsis is never chunked, so a pause stays one line; the player's lines are never
        // chunked either.
        IReadOnlyList<string> chunks = Chunked && speaker != Player && text != "..."
            ? VoiceOver.Chunks(text) : [text];
        var bubble = _stamp + 1;
        var at = 0;
        for (var i = 0; i < chunks.Count; i++)
        {
            var last = i == chunks.Count - 1;
            // Each sentence is searched for after the end of the previous one, so a repeated
            // sentence maps to its own place in the whole text. If it is not found, the running
            // offset is used instead.
            var offset = text.IndexOf(chunks[i], at, StringComparison.Ordinal);
            if (offset < 0) offset = at;
            at = offset + chunks[i].Length;
            // Stamps rise by one per sentence, and bubble is the first sentence's stamp. A line of
            // three sentences added at stamp 4 gets stamps 5, 6, 7, all with bubble 5.
            var line = new StageLine(++_stamp, speaker, chunks[i],
                last ? seq : -1, last ? observers : null,
                bubble, offset, listener, Preview: false, text, i, chunks.Count);
            _prepared.Add(line);
            // Only the first sentence may stage, and only when no NPC line stands and nothing is
            // queued; later sentences always queue, so one NPC bubble shows at a time.
            if (Chunked && speaker != Player && (_queued.Count > 0 || HasNpcLine() || i > 0))
                _queued.Add(line);
            else
                Stage(line);
        }
    }

    /// <summary>
    /// Stages a line still being typed, shown whole and carrying no seq.
    /// UpdatePreview rewrites its text and DropPreview takes it back.
    /// Returns its stamp.
    /// </summary>
    public int Preview(string speaker, string text, string? listener = null)
    {
        var line = new StageLine(++_stamp, speaker, text, -1, null, -1, 0, listener, Preview: true, "", 0, 1);
        Stage(line);
        return line.Stamp;
    }

    public void UpdatePreview(int stamp, string text)
    {
        var i = _lines.FindIndex(l => l.Stamp == stamp && l.Preview);
        if (i < 0) return;
        _lines[i] = _lines[i] with { Text = text };
    }

    public void DropPreview(int stamp)
    {
        var i = _lines.FindIndex(l => l.Stamp == stamp && l.Preview);
        if (i < 0) return;
        _lines.RemoveAt(i);
        _life.Remove(stamp);
        Promote();
    }

    /// <summary>
    /// Reads world events from the cursor on: speech is added, speech ends
    /// are applied, and events that change the shot start a new panel.
    /// </summary>
    public void Scan(IReadOnlyList<WorldEvent> events)
    {
        for (; _cursor < events.Count; _cursor++)
        {
            var e = events[_cursor];
            if (BreaksPanel(e.Verb))
                BreakPanel();
            else if (e is { Verb: "Say", Value: { Length: > 0 } })
                Add(e.Actor, e.Value, e.Seq, e.Observers, e.Object);
            else if (e.Verb == "Speech End" && int.TryParse(e.Value, out var seq))
                End(seq);
        }
    }

    public int Panel { get; private set; }

    /// <summary>Whether NPC lines are split into sentences.</summary>
    public bool Chunked { get; private set; }

    /// <summary>
    /// Whether an event with this verb changes the shot, starting a new panel.
    /// </summary>
    public static bool BreaksPanel(string verb, bool shots = false) =>
        verb == "Camera" || verb == "Cinematic" || verb == "Handoff" || shots && verb == "Shot";

    /// <summary>
    /// Starts a new panel.
    /// </summary>
    public void BreakPanel() => Panel++;

    /// <summary>
    /// Drops the stage, the fading lines and the queue, completing every
    /// line, and starts a new panel.
    /// </summary>
    public void Cut()
    {
        // The lines are gathered before the lists are cleared, because Complete calls Promote,
        // which would otherwise stage a queued line again.
        var all = _lines.Concat(_leaving.Select(l => l.Line)).Concat(_queued).ToList();
        _lines.Clear();
        _queued.Clear();
        _prepared.Clear();
        _life.Clear();
        _leaving.Clear();
        foreach (var line in all) Complete(line);
        BreakPanel();
    }

    public void DropThrough(int stamp, string? keep = null)
    {
        foreach (var line in _lines.Where(l => l.BubbleStamp <= stamp && (keep == null || l.Speaker != keep)).ToList())
            Retire(line);
    }

    /// <summary>
    /// The speech with this seq has ended: every line of it on stage retires.
    /// </summary>
    public void End(int seq)
    {
        _endedSeqs.Add(seq);
        foreach (var line in _lines.Where(l => l.Seq == seq).ToList())
            Retire(line);
    }

    /// <summary>Whether this speech has ended, or was scanned past and owes no line.</summary>
    public bool Ended(int seq) => _endedSeqs.Contains(seq) || seq < _cursor &&
        !_prepared.Any(l => l.Seq == seq);

    private void Retire(StageLine line)
    {
        if (!_lines.Remove(line)) return;
        _life.Remove(line.Stamp);

        // A line whose bubble still has sentences queued completes at once,
        // so the next sentence follows without a fade.
        if (_queued.Any(l => l.BubbleStamp == line.BubbleStamp))
        {
            Complete(line);
            return;
        }

        EndSpeech(line);

        // With no fade, the line completes at once and never enters the leaving list.
        if (Timing.Fade <= 0) { Complete(line); return; }
        _leaving.Add(new Leaving(line));
    }

    private void Complete(StageLine line)
    {
        EndSpeech(line);
        _prepared.Remove(line);
        // The carrier can complete more than once (through Cut, then Interrupt or a fade), so each
        // seq is queued for TakeCompleted only once.
        if (line.Seq >= 0 && !_completed.Any(l => l.Seq == line.Seq)) _completed.Add(line);
        Promote();
    }

    /// <summary>Lines with a seq that have completed since the last call, each seq once.</summary>
    public IReadOnlyList<StageLine> TakeCompleted()
    {
        if (_completed.Count == 0) return Array.Empty<StageLine>();
        var taken = _completed.ToArray();
        _completed.Clear();
        return taken;
    }

    /// <summary>
    /// Lines whose speech ended since the last call, each seq once.
    /// </summary>
    public IReadOnlyList<StageLine> TakeEnded()
    {
        if (_ended.Count == 0) return Array.Empty<StageLine>();
        var taken = _ended.ToArray();
        _ended.Clear();
        return taken;
    }

    private void EndSpeech(StageLine line)
    {
        // HashSet.Add returns false for a seq already ended, so each speech is reported to
        // TakeEnded at most once, even after End(seq) was called directly.
        if (line.Seq < 0 || !_endedSeqs.Add(line.Seq)) return;
        _ended.Add(line);
    }

    /// <summary>How much of the line is showing, 0 to 1; lines that are not
    /// revealed letter by letter count as whole.</summary>
    public double Reveal(int stamp)
    {
        if (!_life.TryGetValue(stamp, out var life)) return 1;
        foreach (var line in _lines)
            if (line.Stamp == stamp)
                return line.Speaker == Player || line.Text == "..." || line.Preview
                    ? 1
                    : Math.Clamp(life.Chars / Math.Max(1, line.Text.Length), 0, 1);
        return 1;
    }

    /// <summary>Whether any of the speaker's lines is partway revealed.</summary>
    public bool Speaking(string speaker) => _lines.Any(l =>
    {
        if (l.Speaker != speaker) return false;
        var reveal = Reveal(l.Stamp);
        return reveal > 0 && reveal < 1;
    });

    /// <summary>The text cut to what is shown, trimmed at the end and marked
    /// with an em dash.</summary>
    public static string Cut(string text, int shown) =>
        text[..Math.Clamp(shown, 0, text.Length)].TrimEnd() + "—";

    /// <summary>
    /// The player broke in: each NPC line still being shown is cut to what
    /// was shown and its queued sentences are dropped; every other queued
    /// bubble is dropped and its speech completed. Returns where each
    /// speech was cut.
    /// </summary>
    public IReadOnlyList<SpeechCut> Interrupt()
    {
        var cuts = new List<SpeechCut>();
        foreach (var line in _lines.ToList())
        {
            // Lines with no Life record are skipped; a line is not cut unless its bubble still has
            // a carrier holding the seq.
            if (line.Speaker == Player || line.Text == "..." || !_life.TryGetValue(line.Stamp, out var life)) continue;
            var carrier = Carrier(line.BubbleStamp);
            if (carrier is not { } c) continue;
            // Chars is fractional, so it is truncated. 12.7 letters of a 30-letter line shows 12.
            var shown = Math.Min((int)life.Chars, line.Text.Length);
            var heldUp = _queued.Any(q => q.BubbleStamp == line.BubbleStamp);
            // A line fully revealed with nothing queued behind it is left to finish normally.
            if (shown >= line.Text.Length && !heldUp) continue;
            // The cut line takes over the carrier's seq and observers, so the speech completes
            // through this bubble once the queued sentences are dropped.
            var cut = line with { Text = Cut(line.Text, shown), Seq = c.Seq, Observers = c.Observers };
            Replace(line, cut);
            Drop(line.BubbleStamp, line.Stamp);
            // Chars is set to the cut text's length, dash included, and the line flows. Age is
            // raised to at least the read time, so the line lingers only briefly before retiring.
            life.Chars = cut.Text.Length;
            life.Started = life.Flowing = true;
            life.Age = Math.Max(life.Age, Timing.Read(cut.Text.Length));
            // The cut position is an offset in the whole text: a second sentence at offset 20 cut
            // after 7 letters reports 27.
            cuts.Add(new SpeechCut(c.Seq, line.Offset + shown, line.Stamp));
        }
        // Bubbles still wholly queued are dropped without showing; their speech is reported as cut
        // at offset 0.
        foreach (var bubble in _queued.Select(l => l.BubbleStamp).Distinct().ToList())
        {
            var carrier = Carrier(bubble);
            Drop(bubble, -1);
            if (carrier is not { } c) continue;
            cuts.Add(new SpeechCut(c.Seq, 0, c.Stamp));
            Complete(c);
        }
        return cuts;
    }

    /// <summary>The line carrying a bubble's seq: its last sentence, or the
    /// whole line when it arrived unchunked.</summary>
    private StageLine? Carrier(int bubble)
    {
        foreach (var line in _prepared)
            if (line.BubbleStamp == bubble && line.Seq >= 0)
                return line;
        return null;
    }

    private void Replace(StageLine old, StageLine line)
    {
        var i = _lines.IndexOf(old);
        if (i >= 0) _lines[i] = line;
        var j = _prepared.IndexOf(old);
        if (j >= 0) _prepared[j] = line;
    }

    private void Drop(int bubble, int keep)
    {
        _queued.RemoveAll(l => l.BubbleStamp == bubble);
        // The kept stamp is the replaced line, which is already in _prepared under the cut value.
        _prepared.RemoveAll(l => l.BubbleStamp == bubble && l.Stamp != keep);
    }

    private bool HasNpcLine() => _lines.Any(l => l.Speaker != Player);

    private void Stage(StageLine line)
    {
        _lines.Add(line);
        _life[line.Stamp] = new Life();
        while (_lines.Count > Keep) Retire(_lines[0]);
    }

    private void Promote()
    {
        // Queued sentences are staged only when no NPC line is on stage, one at a time, in order.
        if (HasNpcLine() || _queued.Count == 0) return;
        var line = _queued[0];
        _queued.RemoveAt(0);
        Stage(line);
    }

    /// <summary>Moves speech through its paces. <paramref name="playback"/>
    /// reports a now-speaking line's voice, which the reveal follows; without
    /// voice progress letters appear at <see cref="RevealCps"/>.</summary>
    public void Advance(double dt, Func<int, SpeechPlayback>? playback = null)
    {
        dt = Math.Max(0, dt);
        // The list is walked backwards because entries are removed during the loop.
        for (var i = _leaving.Count - 1; i >= 0; i--)
        {
            var left = _leaving[i];
            left.Age += dt;
            // The 1e-9 tolerance lets floating-point sums of dt reach the fade exactly.
            if (left.Age + 1e-9 >= Timing.Fade) { Complete(left.Line); _leaving.RemoveAt(i); }
        }
        _scan.Clear();
        // Advance works on a copy because Retire, Complete and Promote change _lines inside the
        // loop.
        _scan.AddRange(_lines);
        foreach (var line in _scan)
        {
            if (!_life.TryGetValue(line.Stamp, out var life)) continue;
            if (line.Preview) { life.Started = true; life.Chars = line.Text.Length; continue; }
            life.Wait += dt;
            var p = playback?.Invoke(line.Stamp) ?? default;
            // Reveal waits for voice up to VoiceWait seconds, unless no voice is expected or
            // progress has already begun.
            if (!life.Started && (line.Speaker == Player || line.Text == "..." || !p.Expected ||
                  p.Progress is > 0 || life.Wait >= VoiceWait)) life.Started = true;
            if (!life.Started) continue;
            life.Age += dt;
            var total = Math.Max(1, line.Text.Length);
            if (line.Speaker == Player || line.Text == "...") life.Chars = total;
            else if (life.Flowing) life.Chars = Math.Min(total, life.Chars + dt * RevealCps);
            else if (p.Progress is { } reached) life.Chars = Math.Max(life.Chars, reached * total);
            else if (!p.Expected || life.Wait >= VoiceWait) { life.Flowing = true; life.Chars = Math.Min(total, life.Chars + dt * RevealCps); }
            life.Audio = Math.Max(life.Audio, p.Seconds);
            // AudioDoneAt is set only once, at the first tick the clip reports being done.
            if (p.Progress is >= 1 && !p.Playing && life.AudioDoneAt < 0) life.AudioDoneAt = life.Age;
            var hold = Timing.Read(line.Text.Length) + Timing.Linger +
                (line.Speaker == Player ? Timing.PlayerLinger : 0d);
            // Once its voice is done the bubble holds a share of the voice's
            // length past it, plus the linger.
            if (life.AudioDoneAt >= 0)
                hold = Math.Max(hold, life.AudioDoneAt + life.Audio * (Timing.Audio - 1d) + Timing.Linger);
            // A tracked, expected clip keeps its bubble while it plays, while
            // it is partway through, or, before any progress is reported,
            // until the voice deadline.
            bool sayMore;
            if (p.Expected && p.Tracked)
            {
                if (p.Playing || p.Progress is >= 0 and < 1 || p.Progress == null && life.Wait < VoiceDeadline) sayMore = true;
                else sayMore = false;
            }
            else
            {
                sayMore = false;
            }
            // A line retires only when it has aged past its hold and its voice no longer keeps it.
            if (life.Age + 1e-9 >= hold && !sayMore) Retire(line);
        }
    }
}
