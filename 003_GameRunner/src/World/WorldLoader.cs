namespace World;

/// <summary>How a cartridge's prefabs load into the world.</summary>
public static class WorldLoader
{
    /// <summary>
    /// The prefab fields kept as components beside transform, geometry, material, light, camera
    /// and collider: the ones a spawned entity takes (see <see cref="Stage"/>), its actions, and
    /// the description, face, hud, canvas and data that formulas and hosts read from the prefab.
    /// </summary>
    public static IReadOnlyCollection<string> ComponentFields { get; } =
    [
        "name", "desc", "persona", "state", "controller", "solid", "takeable", "hidden", "perceivable", "opaque",
        "person", "animate", "height", "body", "hair", "wearing", "mouth", "portrait", "voice", "pose", "doing",
        "gesture", "emotion", "watch", "seek", "anchor", "attach", "actions", "face", "hud", "canvas", "data",
    ];
}
