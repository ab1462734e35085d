using System.Globalization;

namespace World;

/// <summary>
/// Emotions felt by an entity. A level set without a duration is durable and replaces the last
/// durable level; a level with a duration stacks on top and cools linearly to zero over it.
/// </summary>
public static class Feelings
{
    /// <summary>Every emotion the entity has felt and not cleared, in the order first felt.</summary>
    public static IEnumerable<string> Names(Entity e) => e.Emotions.Select(x => x.Name);

    /// <summary>The emotion's level at <paramref name="time"/> world seconds: the durable level plus
    /// what is left of each timed stroke; 0 for an emotion never felt.</summary>
    public static float Level(Entity e, string name, double time)
    {
        var strokes = Strokes(e, name);
        if (strokes == null) return 0;
        double level = strokes.LastOrDefault(s => s.Seconds == 0)?.Level ?? 0;
        foreach (var s in strokes)
            if (s.Seconds > 0 && time >= s.Start && time < s.Start + s.Seconds)
                level += s.Level * (1 - (time - s.Start) / s.Seconds);
        return (float)level;
    }

    /// <summary>Reads an emotion direction: a finite level, then optionally a positive duration in
    /// seconds written "12" or "12s". Words may come as separate values or in one.</summary>
    public static bool TryRead(IReadOnlyList<string> values, out float level, out double seconds)
    {
        level = 0; seconds = 0;
        var words = values.SelectMany(v => v.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToList();
        if (words.Count is < 1 or > 2) return false;
        if (!float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out level) || !float.IsFinite(level))
            return false;
        if (words.Count == 1) return true;
        var duration = words[1].EndsWith('s') ? words[1][..^1] : words[1];
        return double.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)
            && double.IsFinite(seconds) && seconds > 0;
    }

    /// <summary>Feels an emotion from <paramref name="time"/>: durable when seconds is 0, else a
    /// timed stroke. Strokes that have cooled by then are dropped.</summary>
    internal static void Feel(Entity e, string name, float level, double seconds, double time)
    {
        var strokes = Strokes(e, name);
        if (strokes == null) e.Emotions.Add((name, strokes = new List<EmotionStroke>()));
        strokes.RemoveAll(s => s.Seconds > 0 ? time >= s.Start + s.Seconds : seconds == 0);
        strokes.Add(new EmotionStroke(level, time, seconds));
    }

    /// <summary>Forgets an emotion.</summary>
    internal static void Clear(Entity e, string name) => e.Emotions.RemoveAll(x => x.Name == name);

    private static List<EmotionStroke>? Strokes(Entity e, string name)
    {
        foreach (var (n, strokes) in e.Emotions)
            if (n == name) return strokes;
        return null;
    }
}
