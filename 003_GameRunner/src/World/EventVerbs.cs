namespace World;

/// <summary>
/// The built-in event verbs. Perceivable ones are what characters notice and listeners may react
/// to; internal ones are stagecraft the log keeps for replay. Authored action verbs are neither and
/// count as perceivable.
/// </summary>
public static class EventVerbs
{
    private static readonly string[] Perceivable =
        ["Say", "Thought", "Move", "Turn", "Enter", "Exit", "Inside", "Duet", "Pulse"];

    private static readonly HashSet<string> Internal = new(StringComparer.Ordinal)
    {
        "Direct", "Narrate", "Cinematic", "Handoff", "Outcome", "Sense", "Spawn", "Layer",
        "Speech End", "Data Resolved", "State", "Camera", "Audio",
    };

    public static bool IsInternal(string verb) => Internal.Contains(verb);

    /// <summary>The perceivable built-in verbs, the ones an <c>Action on</c> listener may name.</summary>
    public static IEnumerable<string> All() => Perceivable;
}
