namespace World;

/// <summary>One question a mind asks of what it heard: its sense type, the proposition, and for a
/// choice the options. <see cref="Key"/> names its reading.</summary>
public sealed class SenseAsk(SenseType type, string ask, IReadOnlyList<string> options)
{
    public SenseType Type { get; } = type;
    public string Ask { get; } = ask;
    public IReadOnlyList<string> Options { get; } = options;

    /// <summary>The reading's name: the function and the ask, so the same words asked as two kinds
    /// are two readings.</summary>
    public string Key => Type.Function + ": " + Ask;
}
