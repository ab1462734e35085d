namespace World;

/// <summary>
/// The stage's atmosphere as a cue moved it. Declared here only as the type of
/// <see cref="World.Environment"/>; unit I (camera and visual world state) gives it its members.
/// </summary>
public sealed class EnvironmentState
{
}
