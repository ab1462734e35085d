namespace World;

/// <summary>
/// A title card on screen. Declared here only as the type of <see cref="World.Cinematic"/>; unit H
/// (cue scripts) gives it its members.
/// </summary>
public sealed class CinematicCue
{
}
