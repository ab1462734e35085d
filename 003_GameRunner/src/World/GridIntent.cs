namespace World;

/// <summary>What the player asks of their feet this frame: turn left (+1) or right (-1), step
/// forward (+1) or back (-1).</summary>
public readonly record struct GridIntent(int Turn, int Step);
