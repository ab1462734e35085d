namespace World;

/// <summary>Field writes a cue line makes on one actor; an empty actor means the stage.</summary>
public sealed class CueDirect
{
    public string Actor { get; set; } = "";
    public List<CueSet> Sets { get; set; } = new();
}
