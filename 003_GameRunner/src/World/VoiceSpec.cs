namespace World;

/// <summary>
/// One voice a speech model offers: its id as the model takes it, a display name, and its traits
/// written "gender|accent|age|style" (any field may be empty, a field may hold several words), so
/// "female|british||" is a British woman's voice and "|||" says nothing about it.
/// </summary>
public sealed record VoiceSpec(string Id, string Name, string Traits)
{
    /// <summary>Whether one of the traits is <paramref name="word"/>, ignoring case.</summary>
    public bool Has(string word) =>
        word.Length > 0 && Traits.Split('|', ' ').Contains(word, StringComparer.OrdinalIgnoreCase);
}
