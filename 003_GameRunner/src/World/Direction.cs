using SceneMaker;

namespace World;

/// <summary>
/// One effect line of an action or when rule: the subject it writes to, the field path it writes
/// ("state.mood", "pose", "cue"), split into its head <see cref="Field"/> and the rest
/// <see cref="Sub"/>, the key formula of a keyed state write, and the values, each a literal, a
/// formula or a template. <see cref="Wrote"/> is the path as the cartridge wrote it;
/// <see cref="Error"/> says why the line cannot run, or is null.
/// </summary>
public sealed class Direction
{
    public Subject Subject { get; init; } = new(false, true, "actor");
    public string Path { get; init; } = "";
    public string Field { get; init; } = "";
    public string Sub { get; init; } = "";
    public SceneValue? Key { get; init; }
    public IReadOnlyList<SceneValue> Args { get; init; } = [];
    public string Wrote { get; init; } = "";
    public string? Error { get; init; }
}
