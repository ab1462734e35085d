namespace World;

/// <summary>
/// A camera that follows or frames entities. Declared here only as the type of
/// <see cref="World.CameraFollow"/>; unit I (camera and visual world state) gives it its members.
/// </summary>
public sealed class CameraFollow
{
}
