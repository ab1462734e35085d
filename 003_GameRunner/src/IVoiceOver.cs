/*
 * Speaks dialogue keyed by an integer stamp, which callers then use to ask how far the line has
 * been revealed, get its playback, or abandon it.
 */
namespace GameRunner;

using World;

/// <summary>Speaks dialogue lines, reporting how far each stamped line has been revealed.</summary>
public interface IVoiceOver {
    bool Enabled { get; set; }

    void Recast(IEnumerable<Entity> speakers);

    Task Prepare(string speakerId, string text);

    Task Speak(int stamp, string speakerId, string text);

    IReadOnlyList<string> ChunksFor(string text);

    double? Reveal(int stamp);

    SpeechPlayback Playback(int stamp);

    void Abandon(int stamp);

    void Reset();

    void SetPaused(bool paused);

    /// <summary>
    /// These defaults unpack a SpeechLine into speaker and text, and Speak also passes its stamp,
    /// so implementers only write the string overloads.
    /// </summary>
    public Task Prepare(SpeechLine line) => Prepare(line.Speaker, line.Text);

    public Task Speak(SpeechLine line) => Speak(line.Stamp, line.Speaker, line.Text);
}
