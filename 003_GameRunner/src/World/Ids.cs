using System.Text;

namespace World;

/// <summary>Ids the runtime mints from text.</summary>
public static class Ids
{
    /// <summary>A lower-case id of letters, digits and underscores, the same rule the drama
    /// compiler uses: " Big Door! " gives "big_door"; text with no letter or digit gives the
    /// fallback.</summary>
    public static string Slug(string value, string fallback) => Drama.DramaIds.Slug(value, fallback);

    /// <summary>64-bit FNV-1a over the UTF-8 bytes: the same text hashes the same in every run and
    /// on every machine, unlike <see cref="string.GetHashCode()"/>.</summary>
    public static ulong Hash(string value)
    {
        var hash = GameRunner.Fnv.Offset;
        foreach (var b in Encoding.UTF8.GetBytes(value)) hash = GameRunner.Fnv.Add(hash, b);
        return unchecked((ulong)hash);
    }
}
