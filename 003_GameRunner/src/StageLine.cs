using System.Collections.Generic;
using Drama;

namespace GameRunner;

/// <summary>
/// One spoken line as the game handed it over. <see cref="Text"/> is the whole line, never the part of it spoken so far.
/// </summary>
/// <param name="Stamp">When it was said, in seconds on the story&apos;s clock.</param>
/// <param name="Speaker">The game speaker name; <see cref="StageGame.NarratorName"/> is the narrator.</param>
/// <param name="Text">What was said.</param>
/// <param name="Seq">Its place in the game&apos;s numbering; <c>-1</c> when unknown.</param>
/// <param name="Observers">Everyone <c>told:</c> for, as grammar ids.</param>
/// <param name="Bubble">The clock a speech bubble runs from and decays on; <see cref="BubbleStamp"/> falls back to <see cref="Stamp"/> while it is unknown.</param>
/// <param name="Offset">Spoken from <c>offset:</c> seconds in.</param>
/// <param name="Listener">Who the line was said to.</param>
/// <param name="Preview">This line predates the player's place in the story.</param>
/// <param name="Source">The line&apos;s whole text, for a line that was split into several parts (<see cref="Part"/> of <see cref="Parts"/>), so the whole line can be shown once. Empty when it is unknown.</param>
/// <param name="Part">Which part of the line this is, 1-based.</param>
/// <param name="Parts">How many parts the line runs to; 1 when it is nothing to do with a split line.</param>
public readonly record struct StageLine(int Stamp, string Speaker, string Text,
                                        int Seq = -1, IReadOnlyCollection<string>? Observers = null,
                                        int Bubble = -1, int Offset = 0, string? Listener = null, bool Preview = false,
                                        string Source = "", int Part = 0, int Parts = 1)
{
    /// <summary>The clock the speech bubble runs from and decays on.</summary>
    public int BubbleStamp => Bubble >= 0 ? Bubble : Stamp;

    /// <summary>This line as a <see cref="SpeechLine"/>, with the whole text taken from <see cref="Source"/> or, when that is empty, <see cref="Text"/>.</summary>
    public SpeechLine Speech => new(Stamp, Speaker, Text, string.IsNullOrEmpty(Source) ? Text : Source, Part, Parts);
}
