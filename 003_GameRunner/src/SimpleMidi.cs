/*
 * Turns Standard MIDI File bytes into PCM audio in three steps: Read parses the header and tracks
 * into tick-stamped events, Notes replays those events in time order to pair note-ons with
 * note-offs as timed notes, and Synth.Render mixes the notes. Only tempo, note and program-change
 * events are kept; other messages are parsed past. Each note's timbre comes from its channel's
 * last program change, and channel 9 always plays drums.
 */
namespace GameRunner;

/// <summary>MIDI bytes → PCM through Synth, with a coarse General MIDI timbre mapping; no WinMM.</summary>
public static class SimpleMidi
{
    public static PcmAudio Render(byte[] data, int sampleRate = 44100) =>
        Synth.Render(Notes(Read(data)).ToList(), sampleRate);

    public static bool IsMidi(string path)
    {
        var e = Path.GetExtension(path);
        return e.Equals(".mid", StringComparison.OrdinalIgnoreCase) || e.Equals(".midi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Default tempo in microseconds per quarter note, the standard MIDI default, used until a
    /// tempo meta event arrives.
    /// </summary>
    private const int Tempo = 500000;
    private enum Kind { Tempo, On, Off, Prog }
    /// <summary>
    /// Order is a global sequence number, so events on the same tick keep file order after sorting.
    /// </summary>
    private sealed record Ev(int Tick, int Order, Kind Kind, int Channel, int A, int B, int Tempo);
    private sealed record Song(int Division, IReadOnlyList<Ev> Events);

    private sealed class Reader(byte[] data)
    {
        public int Pos { get; set; }
        public bool Done => Pos >= data.Length;
        /// <summary>
        /// Steps back one byte when a data byte arrives under running status, so it is read again
        /// as the first operand.
        /// </summary>
        public void Back() => Pos = Math.Max(0, Pos - 1);
        public void Skip(int n) => Pos = Math.Min(data.Length, Pos + Math.Max(0, n));
        public void Expect(string s) { for (int i = 0; i < s.Length; i++) if (U8() != s[i]) throw new FormatException("bad MIDI chunk"); }
        public int U8() => Done ? throw new EndOfStreamException() : data[Pos++];
        public int U16() => (U8() << 8) | U8();
        public int I32() => (U8() << 24) | (U8() << 16) | (U8() << 8) | U8();
        /// <summary>
        /// Reads a variable-length quantity of up to four bytes, seven bits each, high bit meaning
        /// more follows; for example, 0x81 0x00 gives 128.
        /// </summary>
        public int Var()
        {
            int v = 0;
            for (int i = 0; i < 4; i++)
            {
                int b = U8();
                v = (v << 7) | (b & 0x7F);
                if ((b & 0x80) == 0) return v;
            }
            throw new FormatException("bad MIDI varlen");
        }
    }

    private static Song Read(byte[] data)
    {
        var r = new Reader(data); r.Expect("MThd");
        int len = r.I32(); if (len < 6) throw new FormatException("bad MIDI header");
        r.U16(); int tracks = r.U16(), div = r.U16();
        if ((div & 0x8000) != 0) throw new FormatException("SMPTE MIDI timing is not supported");
        // Header bytes beyond the six parsed ones are skipped; the format word is read and
        // ignored.
        r.Skip(len - 6);
        var evs = new List<Ev>();
        int order = 0;
        // Stops early if the data ends before the declared track count.
        for (int k = 0; k < tracks && !r.Done; k++) Track(r, evs, ref order);
        return new Song(div, evs);
    }

    private static void Track(Reader r, List<Ev> evs, ref int order)
    {
        r.Expect("MTrk"); int len = r.I32(), end = r.Pos + len;
        int tick = 0, status = 0;
        while (r.Pos < end)
        {
            tick += r.Var();
            int b = r.U8();
            // A byte below 0x80 reuses the last channel status; meta and sysex bytes never become
            // the running status.
            if (b < 0x80) { if (status == 0) throw new FormatException("MIDI running status without status byte"); r.Back(); b = status; }
            else if (b < 0xF0) status = b;
            if (b == 0xFF)
            {
                int meta = r.U8(), l = r.Var();
                if (meta == 0x51 && l == 3) evs.Add(new(tick, order++, Kind.Tempo, 0, 0, 0, (r.U8() << 16) | (r.U8() << 8) | r.U8()));
                else r.Skip(l);
                // End-of-track stops reading; the Pos reset after the loop still lands on the
                // declared chunk end.
                if (meta == 0x2F) break;
                continue;
            }
            if (b == 0xF0 || b == 0xF7) { r.Skip(r.Var()); continue; }
            int type = b & 0xF0, ch = b & 0x0F;
            int first = r.U8();
            int second = type == 0xC0 || type == 0xD0 ? 0 : r.U8();
            // A note-on with velocity 0 counts as a note-off.
            if (type == 0x90 && second > 0) evs.Add(new(tick, order++, Kind.On, ch, first, second, 0));
            else if (type == 0x80 || type == 0x90) evs.Add(new(tick, order++, Kind.Off, ch, first, second, 0));
            else if (type == 0xC0) evs.Add(new(tick, order++, Kind.Prog, ch, first, 0, 0));
        }
        r.Pos = end;
    }

    private static IEnumerable<Note> Notes(Song song)
    {
        var on = new Dictionary<int, Stack<(double Time, int Velocity, Timbre Tone)>>();
        var prog = new int[16];
        int tempo = Tempo, tick = 0;
        double time = 0;
        foreach (var e in song.Events.OrderBy(e => e.Tick).ThenBy(e => e.Order))
        {
            // Converts elapsed ticks to seconds at the tempo in force before this event: 480 ticks
            // at 500000 µs with division 480 give 0.5 s.
            if (e.Tick > tick) { time += (double)(e.Tick - tick) * tempo / 1_000_000.0 / song.Division; tick = e.Tick; }
            if (e.Kind == Kind.Tempo) tempo = e.Tempo;
            else if (e.Kind == Kind.Prog) prog[e.Channel] = e.A;
            else
            {
                // One stack per channel and note number, so overlapping repeats of a note close
                // last-opened first.
                int key = e.Channel * 128 + e.A;
                if (e.Kind == Kind.On)
                {
                    if (!on.TryGetValue(key, out var stack)) on[key] = stack = new();
                    stack.Push((time, e.B, e.Channel == 9 ? Timbre.Drum : Gm(prog[e.Channel])));
                    continue;
                }
                if (!on.TryGetValue(key, out var st) || st.Count == 0) continue;
                var n = st.Pop();
                // Notes whose off falls at the same time as their on are dropped.
                if (time > n.Time) yield return new Note(e.A, n.Velocity / 127.0, n.Time, time, n.Tone);
            }
        }
        // Notes never switched off end half a second after the last event.
        foreach (var kv in on) while (kv.Value.Count > 0)
        {
            var n = kv.Value.Pop();
            yield return new Note(kv.Key % 128, n.Velocity / 127.0, n.Time, time + .5, n.Tone);
        }
    }

    /// <summary>
    /// Maps General MIDI program ranges to a timbre; for example, program 10 falls in 8–15 and
    /// plays Bell.
    /// </summary>
    private static Timbre Gm(int program) => program switch
    {
        <= 7 => Timbre.Organ, <= 15 => Timbre.Bell, <= 23 => Timbre.Organ, <= 39 => Timbre.Triangle, <= 79 => Timbre.Organ,
        <= 87 => Timbre.Square, <= 95 => Timbre.Saw, <= 111 => Timbre.Organ, <= 119 => Timbre.Drum, _ => Timbre.Organ,
    };
}
