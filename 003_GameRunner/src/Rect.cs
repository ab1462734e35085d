namespace GameRunner;

/// <summary>
/// A rectangle in whole pixels: <see cref="X"/>, <see cref="Y"/> at its top-left corner,
/// <see cref="W"/> by <see cref="H"/> in size, right and bottom edges exclusive.
/// </summary>
public record struct Rect(int X, int Y, int W, int H)
{
    public readonly int Right => X + W;
    public readonly int Bottom => Y + H;
    public readonly int CenterX => X + W / 2;
    public readonly int CenterY => Y + H / 2;

    /// <summary>Grown by <paramref name="dx"/> on the left and right and <paramref name="dy"/>
    /// on the top and bottom; negative values shrink it.</summary>
    public readonly Rect Inflate(int dx, int dy) => new(X - dx, Y - dy, W + 2 * dx, H + 2 * dy);

    /// <summary>The overlap of the two; zero-sized when they do not overlap.</summary>
    public readonly Rect Intersect(Rect other)
    {
        int x = Math.Max(X, other.X), y = Math.Max(Y, other.Y);
        return new(x, y, Math.Max(0, Math.Min(Right, other.Right) - x), Math.Max(0, Math.Min(Bottom, other.Bottom) - y));
    }

    /// <summary>True when the two share at least one pixel.</summary>
    public readonly bool Intersects(Rect other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    public readonly bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}
