/*
 * Turns a persona's goal list, held as scene values, into goal specs: List checks the outer list
 * and hands each map to One, which reads the goal's fields and optional steps and passes each step
 * map to Step. A null from Step becomes a FormatException naming the goal and step index.
 */
using SceneMaker;

namespace World;

/// <summary>
/// Reads a persona's goals as the drama compiler writes them: <c>{id, label, select, if, score,
/// until, timeout, steps}</c>, each step <c>{do, on}</c>, <c>{wait}</c> or
/// <c>{tell, direction, fallback}</c>. A list, goal or step of the wrong shape is a
/// <see cref="FormatException"/>.
/// </summary>
public static class GoalJson
{
    public static IReadOnlyList<GoalSpec> List(SceneValue value)
    {
        if (value.Kind != SceneValueKind.List) throw new FormatException("goals must be a list of maps");
        // The index names the failing entry in the message, e.g. goals[2] for the third item.
        return value.AsList.Select((item, i) => item.Kind == SceneValueKind.Map ? One(item.AsMap)
            : throw new FormatException($"goals[{i}] must be a map")).ToList();
    }

    private static GoalSpec One(IReadOnlyDictionary<string, SceneValue> map)
    {
        var id = ActionJson.Text(map, "id");
        var steps = new List<GoalStep>();
        // A goal with no steps key gets an empty step list rather than an error.
        if (map.TryGetValue("steps", out var list))
        {
            if (list.Kind != SceneValueKind.List) throw new FormatException($"goal '{id}' steps must be a list");
            for (var i = 0; i < list.AsList.Count; i++)
                steps.Add(list.AsList[i].Kind == SceneValueKind.Map ? Step(list.AsList[i].AsMap)
                    ?? throw new FormatException($"goal '{id}' step {i} must be do, wait or tell")
                    : throw new FormatException($"goal '{id}' step {i} must be a map"));
        }
        // A goal with no timeout key gets a timeout of 0.
        return new GoalSpec
        {
            Id = id,
            Label = ActionJson.Text(map, "label"),
            Select = ActionJson.Text(map, "select"),
            If = ActionJson.Text(map, "if"),
            Score = ActionJson.Text(map, "score"),
            Until = ActionJson.Text(map, "until"),
            Timeout = map.TryGetValue("timeout", out var timeout) ? timeout.NumberOr(0) : 0,
            Steps = steps,
        };
    }

    private static GoalStep? Step(IReadOnlyDictionary<string, SceneValue> map)
    {
        // Keys are tried in the order do, wait, tell, so a map carrying more than one is read as
        // the first kind found.
        if (map.ContainsKey("do")) return new DoStep(ActionJson.Text(map, "do"), ActionJson.Text(map, "on"));
        if (map.ContainsKey("wait")) return new WaitStep(ActionJson.Text(map, "wait"));
        if (map.ContainsKey("tell"))
            return new TellStep(new Speech(ActionJson.Text(map, "tell"), ActionJson.Text(map, "direction"), ActionJson.Text(map, "fallback")));
        // Returning null lets One report the bad step with its goal id and index.
        return null;
    }
}
