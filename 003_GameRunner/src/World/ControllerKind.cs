namespace World;

/// <summary>Who drives an entity: nobody, the player's input (it floats free of any script), or
/// its own mind.</summary>
public enum ControllerKind
{
    None,
    Float,
    Ai,
}
