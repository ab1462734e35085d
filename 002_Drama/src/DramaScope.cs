namespace Drama;

/// <summary>
/// Reserved subjects that a cue line addresses instead of an actor; the names are matched
/// case-insensitively against the line's subject.
/// </summary>
internal enum DramaScope
{
    Stage,
    Camera,
    Title,
    Sound,
}
