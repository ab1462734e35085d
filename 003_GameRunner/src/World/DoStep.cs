namespace World;

/// <summary>A goal step: do the action (by id) on the target entity.</summary>
public sealed record DoStep(string Action, string Target) : GoalStep;
