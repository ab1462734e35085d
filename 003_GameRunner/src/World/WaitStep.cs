namespace World;

/// <summary>A goal step: wait until the condition (formula source) holds.</summary>
public sealed record WaitStep(string Cond) : GoalStep;
