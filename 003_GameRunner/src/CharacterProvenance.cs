namespace GameRunner
{
    /// <summary>Where a character's secret comes from.</summary>
    public enum CharacterSecretPolicy
    {
        /// <summary>The secret is authored alongside the rest. The default.</summary>
        Authored,
        /// <summary>The secret is generated.</summary>
        Generated,
        /// <summary>No secret.</summary>
        None,
    }

    /// <summary>Whether a character card still matches its seed.</summary>
    public enum CharacterCardStampState
    {
        /// <summary>The card's stamp matches the seed in force.</summary>
        Current,
        /// <summary>The stamp names an older seed.</summary>
        Stale,
        /// <summary>No card at all.</summary>
        Missing,
    }
}
