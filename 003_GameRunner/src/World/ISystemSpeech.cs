using GameRunner;

namespace World;

/// <summary>
/// The platform's own text-to-speech, as the shell hands it to <c>SystemVoiceOver</c>: it speaks
/// utterances keyed by the narrator's stamps and reports how far each has got.
/// </summary>
public interface ISystemSpeech
{
    /// <summary>The voices installed on the platform.</summary>
    IEnumerable<PlatformVoice> Voices();

    /// <summary>Starts speaking <paramref name="text"/> in the voice with that id.</summary>
    void Speak(int stamp, string voice, string text);

    /// <summary>How much of the utterance has been spoken, 0..1; null while nothing is known.</summary>
    double? Progress(int stamp);

    /// <summary>Whether the utterance is being heard now.</summary>
    bool Playing(int stamp);

    /// <summary>Stops and forgets one utterance.</summary>
    void Abandon(int stamp);

    /// <summary>Stops and forgets every utterance.</summary>
    void Reset();

    /// <summary>Pauses or resumes the utterance being spoken.</summary>
    void SetPaused(bool paused);
}
