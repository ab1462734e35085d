namespace World;

/// <summary>
/// What the talker loop was in the middle of when an episode was captured, so play resumed from
/// the episode's end picks it up again (<c>TalkerLoop.Continuation</c>, <c>TalkerLoop.Restore</c>):
/// the cue it was directing, or empty, and the turn a mind was taking. An episode file carries
/// every member as JSON.
/// </summary>
public sealed class Continuation
{
    public string Cue { get; set; } = "";
    public List<TurnRequest> Turns { get; set; } = new();
}
