namespace GameRunner;

/// <summary>A parsed typed line: what it means and what it would change (not applied).</summary>
public readonly record struct CommandResult(
    bool Accepted,
    string Feedback = "",
    CommandOperation Operation = CommandOperation.None,
    string Argument = "");
