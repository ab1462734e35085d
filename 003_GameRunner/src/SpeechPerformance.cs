using System;
using System.Collections.Generic;

namespace GameRunner;

/// <summary>
/// Optional spoken performance cues owned by the cartridge, keyed by the index of the line's
/// chunk they apply to.
/// </summary>
public sealed class SpeechPerformance
{
    /// <summary>
    /// Shared instance with no cues, for lines that carry no performance. It is never tagged and
    /// answers an empty list for every part.
    /// </summary>
    public static readonly SpeechPerformance Plain =
        new SpeechPerformance(new Dictionary<int, IReadOnlyList<string>>());

    private readonly IReadOnlyDictionary<int, IReadOnlyList<string>> _cues;

    public SpeechPerformance(IReadOnlyDictionary<int, IReadOnlyList<string>> cues) => _cues = cues;

    /// <summary>
    /// True when at least one chunk has cues, even if none of those cues survive a provider's
    /// whitelist.
    /// </summary>
    public bool Tagged => _cues.Count > 0;

    /// <summary>
    /// A part with no entry gets an empty list, never null, so callers can enumerate without
    /// checking.
    /// </summary>
    public IReadOnlyList<string> Cues(int part) =>
        _cues.TryGetValue(part, out var cues) ? cues : Array.Empty<string>();
}
