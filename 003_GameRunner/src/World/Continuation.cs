namespace World;

/// <summary>
/// What the talker loop was in the middle of when an episode was captured, so play resumed from
/// the episode's end picks it up again: the cue it was directing, or empty. The loop
/// (<c>TalkerLoop.Continuation</c>, <c>TalkerLoop.Restore</c>) adds what else it needs; an episode
/// file carries every member as JSON.
/// </summary>
public sealed class Continuation
{
    public string Cue { get; set; } = "";
}
