namespace GameRunner;

/// <summary>A validated character card: the entity id it defines and its .drama source.</summary>
public sealed record CharacterCard(string Id, string Drama);
