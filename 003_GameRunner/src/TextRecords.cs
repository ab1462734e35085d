/*
 * Immutable, value-equality records for acts, player positions, percepts and talkers.
 */
namespace GameRunner;

/// <summary>
/// Only Type is required; the other strings default to empty, and X and Z default to null.
/// </summary>
public sealed record TextAct(string Type, string Text = "", string To = "", string Action = "", string Target = "", string Object = "", string Direction = "", double? X = null, double? Z = null);

public sealed record TextPlayer(string Id, string Name, double X, double Z, double Facing);

public sealed record TextPercept(string Id, string Name, string Description, string Location, bool Person);

public sealed record TextTalker(string Id, string Name);
