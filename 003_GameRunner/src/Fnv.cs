namespace GameRunner;

/// <summary>FNV-1a accumulation shared by every change signature in the runner. Keeping
/// them in one place is what stops one signature from disagreeing with another about
/// which bits of the world count as scene content.</summary>
public static class Fnv {
    /// <summary>
    /// Bit pattern of the 64-bit FNV offset basis, reinterpreted as signed so all hashing stays in
    /// long.
    /// </summary>
    public const long Offset = unchecked((long)14695981039346656037UL);

    /// <summary>
    /// unchecked lets the prime multiply wrap instead of throwing under checked builds.
    /// </summary>
    public static long Add(long h, long v) => unchecked((h ^ v) * 1099511628211L);

    /// <summary>
    /// Hashes the exact bits, so 0.0 and -0.0 give different signatures.
    /// </summary>
    public static long Num(long h, double v) => Add(h, BitConverter.DoubleToInt64Bits(v));

    public static long Vec(long h, double x, double y, double z) => Num(Num(Num(h, x), y), z);

    /// <summary>
    /// string.GetHashCode can vary between processes, so these hashes only compare within one run;
    /// null and a string hashing to 0 collide.
    /// </summary>
    public static long Text(long h, string? s) => Add(h, s?.GetHashCode() ?? 0);
}
