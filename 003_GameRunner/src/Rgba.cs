namespace GameRunner;

/// <summary>A straight (not premultiplied) 8-bit colour. Its text form names all four channels,
/// so it can stand in a signature.</summary>
public record struct Rgba(byte R, byte G, byte B, byte A);
