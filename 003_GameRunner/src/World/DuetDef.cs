namespace World;

/// <summary>
/// A two-person routine the cartridge declares. Declared here only as the type of
/// <see cref="World.Duets"/>; unit C (authoring definitions) gives it its members.
/// </summary>
public sealed class DuetDef
{
}
