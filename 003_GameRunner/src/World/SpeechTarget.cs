namespace World;

/// <summary>Whom the player's next line goes to: the mind the player is engaged with, or
/// nobody.</summary>
public sealed record SpeechTarget(Entity? Listener);
