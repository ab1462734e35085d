namespace World;

/// <summary>
/// How long spoken lines stay up. A line is read in <see cref="Read"/> seconds: its characters at
/// <see cref="Chars"/> a second, kept between <see cref="Min"/> and <see cref="Max"/>. A voiced
/// line stays at least <see cref="Audio"/> times its voice's length. Either way it then lingers
/// <see cref="Linger"/> seconds more (the player's own lines <see cref="PlayerLinger"/> on top) and
/// fades over <see cref="Fade"/>.
/// </summary>
public sealed class DialogueTiming(double min, double max, double chars, double audio, double linger, double fade,
    double playerLinger)
{
    public static DialogueTiming Default { get; } = new(1.5, 8, 15, 1.1, 1.5, 0.4, 0.5);

    public double Min { get; } = min;
    public double Max { get; } = max;
    public double Chars { get; } = chars;
    public double Audio { get; } = audio;
    public double Linger { get; } = linger;
    public double Fade { get; } = fade;
    public double PlayerLinger { get; } = playerLinger;

    /// <summary>Seconds to read a line of <paramref name="chars"/> characters.</summary>
    public double Read(int chars) => Math.Clamp(Chars > 0 ? chars / Chars : Max, Min, Math.Max(Min, Max));

    /// <summary>Seconds a line stays up before it fades: read or voiced, whichever is longer, then
    /// the linger.</summary>
    public double Lifetime(int chars, double audioSeconds) => Math.Max(Read(chars), audioSeconds * Audio) + Linger;
}
