namespace GameRunner
{
    /// <summary>An operation a command can ask the client to perform.</summary>
    public enum CommandOperation
    {
        /// <summary>
        /// None is the zero value, so an unset operation requests nothing.
        /// </summary>
        None,
        ToggleLog,
        OpenMenu,
        Quit,
        Save,
        Replay,
    }
}
