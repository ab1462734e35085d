namespace GameRunner;

/// <summary>
/// One entry of a profile assignment matrix: which cast member adopts
/// which reaction profile on which decision channel while a dialogue is in
/// which state.
///
/// Member — the cast member. Channel — the decision channel this assignment
/// applies to. State — the dialogue state the assignment is tied to.
/// Profile — the profile key the member is assigned in that state.
/// </summary>
public readonly record struct ProfileAssignment(string Member, string Channel, string State, string Profile);
