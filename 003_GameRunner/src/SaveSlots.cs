using World;

namespace GameRunner;

/// <summary>A recording as it appears in a save slot: its text file, its metadata, and the
/// error if that file no longer matches the game.</summary>
public sealed class EpisodeSlot(string file, EpisodeMeta meta, string? error = null)
{
    /// <summary>
    /// Listed slots keep their file and metadata even when they cannot be played, so the menu can
    /// still show them.
    /// </summary>
    public string File { get; } = file;
    public EpisodeMeta Meta { get; } = meta;
    /// <summary>
    /// Null means the slot plays back; any message disables it.
    /// </summary>
    public string? Error { get; } = error;

    /// <summary>A slot that no longer matches the game (or a corrupted one) cannot be played
    /// back; it stays listed.</summary>
    public bool Enabled => Error is null;
}

/// <summary>
/// The single cartridge row, as the menu describes it.
/// </summary>
public sealed class UiCartridge(string title, string meta, bool enabled)
{
    public string Title { get; } = title;
    public string Meta { get; } = meta;
    /// <summary>
    /// The menu shows this row either way; this flag only decides whether it can be chosen.
    /// </summary>
    public bool Enabled { get; } = enabled;
}
