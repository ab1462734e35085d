namespace World;

/// <summary>A goal step: say something to an addressee.</summary>
public sealed record TellStep(Speech Speech) : GoalStep;
