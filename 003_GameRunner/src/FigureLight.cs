namespace GameRunner;

using System.Numerics;

/// <summary>One shared light on the cast figures. <see cref="Direction"/> is a unit vector
/// toward the light, <see cref="Color"/> its colour; <see cref="None"/> leaves a figure unlit.</summary>
public readonly record struct FigureLight(Vector3 Direction, Vector3 Color)
{
    /// <summary>
    /// Zero colour adds no light, and UnitY keeps Direction a unit vector.
    /// </summary>
    public static readonly FigureLight None = new(Vector3.UnitY, Vector3.Zero);
}
