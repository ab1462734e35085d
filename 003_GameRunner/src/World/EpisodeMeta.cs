namespace World;

/// <summary>
/// What a saved episode says about itself: its label, when it was recorded (round-trip UTC text),
/// the scene it plays, the ending it reached, its id, and the episode it was branched from with
/// the tick it forked at.
/// </summary>
public sealed class EpisodeMeta
{
    public string Label { get; set; } = "";
    public string RecordedAt { get; set; } = "";
    public string Scene { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string Id { get; set; } = "";
    public string Parent { get; set; } = "";
    public int ForkTick { get; set; }

    public static string NewId() => Guid.NewGuid().ToString("N");
}
