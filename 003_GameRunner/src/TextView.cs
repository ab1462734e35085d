using System;
using System.Collections.Generic;
using Drama;
using SceneMaker;
using StbImageSharp;
using World;

namespace GameRunner
{
    /// <summary>
    /// A text-native view of one scene for <c>--text</c>: no renderer, no
    /// pixels, no audio. Describe and Options collapse to what the player can
    /// DO; Talk and Dialogue collapse to the words. The prose is the same
    /// narrator and dialogue the tabletop reads — this strips the medium, not
    /// the craft — and it is what lets the playtester drive a game headlessly.
    /// </summary>
    public sealed record TextView(
        string Type,
        int Turn,
        int Tick,
        string Title,
        string Description,
        string Feedback,
        TextPlayer? Player,
        IReadOnlyList<TextPercept> Percepts,
        IReadOnlyList<TextTalker> Talkers,
        IReadOnlyList<TextAction> Actions,
        IReadOnlyList<TextBeat> Beats,
        IReadOnlyList<TextStatus> Status,
        bool Ended,
        string? Outcome);
}
