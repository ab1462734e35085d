namespace World;

/// <summary>One step of a goal.</summary>
public abstract record GoalStep;
