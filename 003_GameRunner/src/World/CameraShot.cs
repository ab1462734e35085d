namespace World;

/// <summary>
/// A scripted camera move. Declared here only as the type of <see cref="World.Shot"/>; unit I
/// (camera and visual world state) gives it its members.
/// </summary>
public sealed class CameraShot
{
}
