namespace GameRunner;

/// <summary>What the host platform offers the menus. Every hook does nothing, and every capability
/// is off, until the host sets it.</summary>
public sealed class GameMenuPlatform
{
    public GameMenuCapabilities Capabilities { get; set; }
    /// <summary>The saved episodes to list, or null when the platform has its own picker.</summary>
    public Func<IReadOnlyList<EpisodeSlot>?> Episodes { get; set; } = () => Array.Empty<EpisodeSlot>();
    /// <summary>Resumes a saved episode file; null asks the platform's own picker.</summary>
    public Action<string?> Resume { get; set; } = _ => { };
    public string ShareLabel { get; set; } = "Share";
    public Action<string> Save { get; set; } = _ => { };
    public Action<string> Share { get; set; } = _ => { };
    public Action Source { get; set; } = () => { };
    public Action Quit { get; set; } = () => { };
    public Func<bool> Fullscreen { get; set; } = () => false;
    public Action ToggleFullscreen { get; set; } = () => { };
}

/// <summary>Which menu items the platform can serve.</summary>
public readonly record struct GameMenuCapabilities(bool Fullscreen, bool Share, bool Source);
