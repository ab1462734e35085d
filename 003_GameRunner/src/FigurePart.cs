/*
 * Defines an immutable record holding two integers and a texture string.
 */
namespace GameRunner;

/// <summary>
/// As a positional record, two instances are equal when First, Count and Texture all match.
/// </summary>
public sealed record FigurePart(int First, int Count, string Texture);
