namespace World;

/// <summary>
/// A mind's authored self, by persona id. Declared here only as the type of
/// <see cref="World.Personas"/>; unit B (talker loop, NPC turn) gives it its members.
/// </summary>
public sealed class Persona
{
}
