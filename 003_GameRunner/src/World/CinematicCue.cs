using SceneMaker;

namespace World;

/// <summary>
/// A full-screen card: a title and subtitle over a coloured veil that fades in over
/// <see cref="In"/> seconds, holds for <see cref="Hold"/> seconds (or, at -1, until released) and
/// fades out over <see cref="Out"/>, from the tick it starts. Colours are six-digit hex. A
/// Cinematic event carries it as <see cref="Encode"/> writes it.
/// </summary>
public sealed class CinematicCue
{
    /// <summary>Ticks per second of the clock <see cref="Alpha"/> is read on.</summary>
    private const double Rate = 60;

    public string Text { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Color { get; init; } = "000000";
    public string SubtitleColor { get; init; } = "ffffff";
    public double In { get; init; }
    public double Hold { get; init; }
    public double Out { get; init; }
    /// <summary>A release ends an open card rather than showing one.</summary>
    public bool Release { get; init; }
    /// <summary>The tick the card starts at.</summary>
    public int Start { get; init; }

    /// <summary>A card from an event value, starting at <paramref name="turn"/>; a value that is
    /// not a data map is the title alone.</summary>
    public static CinematicCue Parse(string value, int turn = 0)
    {
        SceneValue data;
        try { data = DataValues.Decode(value); }
        catch (FormatException) { return new CinematicCue { Text = value, Start = turn }; }
        if (data.Kind != SceneValueKind.Map) return new CinematicCue { Text = DataValues.Text(data), Start = turn };
        var map = data.AsMap;
        string Str(string key, string fallback) =>
            map.TryGetValue(key, out var v) && DataValues.Text(v) is { Length: > 0 } text ? text : fallback;
        double Num(string key) => map.TryGetValue(key, out var v) ? v.NumberOr(0) : 0;
        return new CinematicCue
        {
            Text = Str("text", ""), Subtitle = Str("subtitle", ""),
            Color = Str("color", "000000"), SubtitleColor = Str("subtitleColor", "ffffff"),
            In = Num("in"), Hold = Num("hold"), Out = Num("out"),
            Release = map.TryGetValue("release", out var release) && release.BoolOr(false),
            Start = turn,
        };
    }

    /// <summary>The value of a Cinematic event for this card.</summary>
    public string Encode() => DataValues.Encode(SceneValue.Map(new Dictionary<string, SceneValue>(StringComparer.Ordinal)
    {
        ["text"] = SceneValue.String(Text),
        ["subtitle"] = SceneValue.String(Subtitle),
        ["color"] = SceneValue.String(Color),
        ["subtitleColor"] = SceneValue.String(SubtitleColor),
        ["in"] = SceneValue.Number(In),
        ["hold"] = SceneValue.Number(Hold),
        ["out"] = SceneValue.Number(Out),
        ["release"] = SceneValue.Bool(Release),
    }));

    /// <summary>How opaque the card is at <paramref name="tick"/>: rising over the fade-in, 1
    /// through the hold (for good while the hold is open), falling over the fade-out, then 0. A
    /// release shows nothing.</summary>
    public double Alpha(int tick)
    {
        var t = (tick - Start) / Rate;
        if (Release || t < 0) return 0;
        if (t < In) return t / In;
        t -= In;
        if (Hold < 0 || t < Hold) return 1;
        t -= Hold;
        return t < Out ? 1 - t / Out : 0;
    }
}
