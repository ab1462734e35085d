namespace GameRunner;

/// <summary>
/// A small seeded generator (SplitMix64) for picks that must come out the same on every run and
/// machine: the same key and salt always give the same sequence. The key is hashed with
/// <see cref="World.Ids.Hash"/>, not <see cref="string.GetHashCode()"/>, which varies by process.
/// </summary>
public sealed class Prng
{
    private ulong _state;

    public Prng(string key, int salt)
    {
        _state = World.Ids.Hash(key) ^ unchecked((ulong)salt * 0x9E3779B97F4A7C15UL);
    }

    /// <summary>The next value in [0, 1), from the top 53 bits of the next output.</summary>
    public double Next()
    {
        var z = unchecked(_state += 0x9E3779B97F4A7C15UL);
        z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
        z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
        return ((z ^ (z >> 31)) >> 11) * (1.0 / (1UL << 53));
    }
}
