namespace GameRunner
{
    /// <summary>Runner-side policy for authoring characters.</summary>
    internal static class CharacterAuthoringPolicy
    {
        /// <summary>How many drafts a character gets.</summary>
        public const int Attempts = 3;
    }
}
