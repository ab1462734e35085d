namespace World;

/// <summary>A line an act has spoken: to whom (a role or an entity id), the direction the model
/// writes it from, and the authored line used when no model answers.</summary>
public sealed record Speech(string Addressee, string Direction, string Fallback);
