namespace World;

/// <summary>Who hears a line <paramref name="speaker"/> says to <paramref name="listener"/> (or to
/// nobody): the ids a Say event is observed by.</summary>
public delegate IReadOnlyCollection<string> Overhear(World world, string speaker, string? listener);
