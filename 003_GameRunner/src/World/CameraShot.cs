namespace World;

/// <summary>
/// A scripted camera move: from one camera's framing to another's over <see cref="Seconds"/>,
/// eased (<see cref="Ease"/> is a <c>SceneMaker.Ease</c>), optionally orbiting an entity
/// (<see cref="Around"/>, sweeping <see cref="Degrees"/> when set) and blending its own field of
/// view. It starts at the tick <see cref="Start"/> on the world's 60-a-second tick clock.
/// </summary>
public sealed class CameraShot
{
    /// <summary>Ticks per second of the clock <see cref="Progress"/> is read on.</summary>
    private const double Rate = 60;

    /// <summary>The camera entities framed at the start and the end; empty is the player's eyes.</summary>
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Around { get; init; } = "";
    public double Seconds { get; init; }
    public double Degrees { get; init; }
    public int Ease { get; init; }
    public bool HasFov { get; init; }
    public double FovFrom { get; init; }
    public double FovTo { get; init; }
    public int Start { get; init; }

    /// <summary>How far the move has gone at <paramref name="tick"/>, 0 to 1; a move with no
    /// length is there at once.</summary>
    public double Progress(int tick) => Seconds <= 0 ? 1 : Math.Clamp((tick - Start) / (Seconds * Rate), 0, 1);
}
