namespace World;

/// <summary>One numbered option a mind is offered on its turn: an action on a target (and
/// object), or a goal to adopt.</summary>
public sealed class ActionCandidate(int number, Entity? target, Entity? obj, ActionSpec spec, GoalSpec? goal)
{
    public int Number { get; } = number;
    public Entity? Target { get; } = target;
    public Entity? Object { get; } = obj;
    public ActionSpec Spec { get; } = spec;
    public GoalSpec? Goal { get; } = goal;
}
