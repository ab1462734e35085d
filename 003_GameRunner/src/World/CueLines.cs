namespace World;

/// <summary>Walks a cue's lines.</summary>
public static class CueLines
{
    /// <summary>Every line of a cue, flattened: the spine, then each track, with an await's
    /// fallback lines right after the await.</summary>
    public static IEnumerable<CueLine> All(CueScript cue) =>
        Flatten(cue.Lines).Concat(cue.Tracks.SelectMany(track => Flatten(track.Lines)));

    /// <summary>The names the cue's awaits bind, result and error alike, each once in line
    /// order.</summary>
    public static IEnumerable<string> Bindings(CueScript cue) =>
        All(cue).Where(line => line.Await != null)
            .SelectMany(line => new[] { line.Await!.As, line.Await.ErrorAs })
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.Ordinal);

    private static IEnumerable<CueLine> Flatten(IEnumerable<CueLine> lines)
    {
        foreach (var line in lines)
        {
            yield return line;
            if (line.Await == null) continue;
            foreach (var inner in Flatten(line.Await.Else)) yield return inner;
        }
    }
}
