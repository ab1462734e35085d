using SceneMaker;

namespace World;

/// <summary>
/// A hand-off to another map: the cue it names, the label shown on the card and how many ticks
/// the card holds. A Handoff event carries it as <see cref="Encode"/> writes it, the hold in
/// seconds.
/// </summary>
public sealed class HandoffCue
{
    /// <summary>Ticks per second of the clock the hold is counted on.</summary>
    private const double Rate = 60;

    public string Cue { get; init; } = "";
    public string Label { get; init; } = "";
    public int Hold { get; init; }

    /// <summary>A hand-off from an event value; a value that is not a data map is the cue
    /// alone.</summary>
    public static HandoffCue Parse(string value)
    {
        SceneValue data;
        try { data = DataValues.Decode(value); }
        catch (FormatException) { return new HandoffCue { Cue = value.Trim() }; }
        if (data.Kind != SceneValueKind.Map) return new HandoffCue { Cue = DataValues.Text(data).Trim() };
        var map = data.AsMap;
        return new HandoffCue
        {
            Cue = map.TryGetValue("cue", out var cue) ? DataValues.Text(cue) : "",
            Label = map.TryGetValue("label", out var label) ? DataValues.Text(label) : "",
            Hold = (int)Math.Round((map.TryGetValue("hold", out var hold) ? hold.NumberOr(0) : 0) * Rate),
        };
    }

    /// <summary>The value of a Handoff event: cue, label and hold seconds.</summary>
    public static string Encode(string cue, string label, double holdSeconds) =>
        DataValues.Encode(SceneValue.Map(new Dictionary<string, SceneValue>(StringComparer.Ordinal)
        {
            ["cue"] = SceneValue.String(cue),
            ["label"] = SceneValue.String(label),
            ["hold"] = SceneValue.Number(holdSeconds),
        }));
}
