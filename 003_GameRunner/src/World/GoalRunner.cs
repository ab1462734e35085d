using System.Globalization;
using SceneMaker;

namespace World;

/// <summary>
/// Goals a mind pursues. An adopted goal is kept in the mind's state (<c>goal</c>, the step it
/// is on as <c>goal_step</c>, and <c>goal_since</c>, the world time it was adopted) through Direct
/// events, so a replayed log pursues it the same. Each tick a goal takes its current step (do an
/// action, wait for a condition, tell someone something) and ends when its <c>until</c> holds,
/// its timeout passes or its last step is done. A mind with no goal adopts its best eligible
/// engine-selected goal by itself; LLM-selected goals are offered on its turn.
/// </summary>
public static class GoalRunner
{
    /// <summary>Whether the mind may adopt the goal now: it is not already pursuing it, its
    /// <c>if</c> holds and its <c>until</c> does not yet.</summary>
    public static bool Eligible(World world, Entity actor, GoalSpec goal) =>
        Active(actor) != goal.Id
        && Scripting.Cond(world, goal.If, ActionPlanner.Chosen(actor, null, null), new Site(actor.Id, goal.Id, "if"))
        && !(goal.Until.Length > 0 && Scripting.Cond(world, goal.Until, ActionPlanner.Chosen(actor, null, null), new Site(actor.Id, goal.Id, "until")));

    /// <summary>Starts pursuing the goal from its first step, in place of any goal pursued
    /// before.</summary>
    public static void Adopt(World world, Entity actor, GoalSpec goal, EventLog events) =>
        Write(world, events, actor, SceneValue.String(goal.Id), SceneValue.Number(0), SceneValue.Number(world.Time));

    /// <summary>The goal the mind pursues, or empty.</summary>
    internal static string Active(Entity actor) =>
        actor.State.TryGetValue("goal", out var goal) ? DataValues.Text(goal) : "";

    /// <summary>
    /// Moves every pursued goal on by at most one step, and lets idle minds adopt engine goals.
    /// A tell step, and a do step whose action is spoken, is handed to <paramref name="speak"/>
    /// with the speech, whom it is said to, and the spoken action. Returns the actions the goals
    /// performed.
    /// </summary>
    internal static IReadOnlyList<WorldEvent> Tick(World world, EventLog events, Action<Entity, Speech, Entity?, ActionSpec?> speak)
    {
        var done = new List<WorldEvent>();
        foreach (var actor in world.Entities.Where(e => e.Mind != null).ToList())
        {
            var goals = PersonaSystem.Goals(world, actor).ToList();
            var id = Active(actor);
            if (id.Length == 0)
            {
                var best = goals.Where(g => g.Select == "engine" && Eligible(world, actor, g))
                    .OrderByDescending(g => Scripting.Score(world, g.Score, ActionPlanner.Chosen(actor, null, null), new Site(actor.Id, g.Id, "score")))
                    .FirstOrDefault();
                if (best != null) Adopt(world, actor, best, events);
                continue;
            }
            var goal = goals.FirstOrDefault(g => g.Id == id);
            var step = actor.State.TryGetValue("goal_step", out var at) ? (int)at.NumberOr(0) : 0;
            var since = actor.State.TryGetValue("goal_since", out var from) ? from.NumberOr(world.Time) : world.Time;
            var scope = ActionPlanner.Chosen(actor, null, null);
            if (goal == null || step >= goal.Steps.Count
                || goal.Until.Length > 0 && Scripting.Cond(world, goal.Until, scope, new Site(actor.Id, goal.Id, "until"))
                || goal.Timeout > 0 && world.Time - since >= goal.Timeout)
            {
                Write(world, events, actor, SceneValue.Null(), SceneValue.Null(), SceneValue.Null());
                continue;
            }
            switch (goal.Steps[step])
            {
                case DoStep d:
                    if (world.Get(d.Target) is not { } target) continue;
                    var spec = PersonaSystem.Actions(world, actor).Concat(PersonaSystem.Actions(world, target)).FirstOrDefault(a => a.Id == d.Action);
                    if (spec == null || !ActionPlanner.CanRun(world, actor, target, spec)) continue;
                    if (ActionExec.Speaks(world, actor, spec, target, null)) speak(actor, spec.Say!, target, spec);
                    else done.Add(ActionExec.Perform(world, events, actor, spec, target));
                    break;
                case WaitStep w:
                    if (!Scripting.Cond(world, w.Cond, scope, new Site(actor.Id, goal.Id, "wait" + step.ToString(CultureInfo.InvariantCulture)))) continue;
                    break;
                case TellStep t:
                    speak(actor, t.Speech, ActionExec.Addressee(world, t.Speech, actor, null, null), null);
                    break;
            }
            Stage.Emit(world, events, actor.Id, "Direct", Stage.EncodeDirect([KeyValuePair.Create("state.goal_step", SceneValue.Number(step + 1))]));
        }
        return done;
    }

    private static void Write(World world, EventLog events, Entity actor, SceneValue goal, SceneValue step, SceneValue since) =>
        Stage.Emit(world, events, actor.Id, "Direct", Stage.EncodeDirect([
            KeyValuePair.Create("state.goal", goal),
            KeyValuePair.Create("state.goal_step", step),
            KeyValuePair.Create("state.goal_since", since),
        ]));
}
