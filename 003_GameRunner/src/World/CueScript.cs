namespace World;

/// <summary>
/// A cue: its spine of lines and its concurrent tracks. Declared here with the shape
/// <see cref="CueLines"/> walks; unit H (cue scripts) completes it.
/// </summary>
public sealed class CueScript
{
    public string Id { get; set; } = "";
    public List<CueLine> Lines { get; set; } = new();
    public List<CueTrack> Tracks { get; set; } = new();
}

/// <summary>One track of a cue: lines that play in order beside the spine.</summary>
public sealed class CueTrack
{
    public string Id { get; set; } = "";
    public List<CueLine> Lines { get; set; } = new();
}

/// <summary>
/// One cue line. Declared here with the members <see cref="CueLines"/> reads; unit H (cue scripts)
/// adds the rest of its fields.
/// </summary>
public sealed class CueLine
{
    public CueAwait? Await { get; set; }
}

/// <summary>
/// A line that waits on a host task: the names its result and its error are bound to, and the
/// lines played when it fails. Unit H (cue scripts) adds the rest of its fields.
/// </summary>
public sealed class CueAwait
{
    public string As { get; set; } = "";
    public string ErrorAs { get; set; } = "";
    public List<CueLine> Else { get; set; } = new();
}
