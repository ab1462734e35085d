namespace World;

/// <summary>
/// A camera that rides with entities: behind <see cref="Target"/> at a distance, height and side
/// offset, aiming above its eyes; or, when <see cref="Framing"/>, keeping all of
/// <see cref="Targets"/> in frame within the margin, widening between the lens limits. Zero
/// lengths and lenses fall back to the player's camera or the defaults.
/// </summary>
public sealed class CameraFollow
{
    public string Target { get; init; } = "";
    public List<string> Targets { get; init; } = new();
    public bool Framing { get; init; }
    public double Distance { get; init; }
    public double Height { get; init; }
    public double AimHeight { get; init; }
    public double Side { get; init; }
    public double Margin { get; init; }
    public double Fov { get; init; }
    public double MinFov { get; init; }
    public double MaxFov { get; init; }
    public double Near { get; init; }
    public double Far { get; init; }
}
