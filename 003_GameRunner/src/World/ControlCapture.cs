namespace World;

/// <summary>How much of the player's control a cue has taken: none (the player has it), movement
/// only, or movement and interaction both.</summary>
public enum ControlCapture
{
    Player,
    Movement,
    Full,
}
