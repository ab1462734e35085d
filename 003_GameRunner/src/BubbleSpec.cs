namespace GameRunner;

/// <summary>The state of a speech's audio playback</summary>
public readonly record struct SpeechPlayback(bool Expected, bool Tracked, double? Progress, double Seconds, bool Playing = false);

/// <summary>A cut in a speech: its sequence, its position and its stamp</summary>
public readonly record struct SpeechCut(int Seq, int At, int Stamp);

/// <summary>
/// One speech bubble as the shell hands it over: the speaker, the line, its measure,
/// and where it lands in the view
/// </summary>
public readonly record struct BubbleSpec(int Stamp, string Id, string Name, string Text, string Measure,
    // where the view says the card lands, as the view counts it.
    int X, int Y,
    // where the speaking mouth and the face are in the view.
    int MouthX, int MouthY, Rect Face = default,
    // how much of the speech is shown, 1 being all of it.
    double Visible = 1d,
    // "-behind": the card is drawn behind the lens.
    bool BehindLens = false,
    // "-turn": the turn the card belongs to.
    int Turn = 0,
    // the card's compact style.
    bool Compact = false,
    // "-targeted": this speaker is the turn's target.
    bool Targeted = false,
    // the speaking voice's progress, null when there is none.
    double? Audio = null,
    // the card is opaque, which also pins it.
    bool Opaque = false,
    // "" when the speech has no addressee.
    string ToId = "", string ToName = "",
    // the card is drawn without its tail.
    bool Tailless = false)
{
    /// <summary>
    /// Pinned has no field of its own and is read straight from Opaque, so an opaque card is always
    /// pinned and a pinned one always opaque. A card can be pinned only by making it opaque. Giving
    /// pinning its own flag would split the two, and every reader of Pinned would then need to
    /// decide which one it means.
    /// </summary>
    public bool Pinned => Opaque;

    /// <summary>The addressee suffix when the speech has an addressee</summary>
    public string Addressee => Bubbles.Addressee(ToName);

    /// <summary>The speaker's line under its avatar: the name, and the addressee when there is one</summary>
    public string Legend => Name + Addressee;
}

/// <summary>One card as its view placed it: the spec, where it lands, its fade and its wrap width</summary>
public readonly record struct BubblePlan(BubbleSpec Spec, Rect Rect, double Fade, int WrapCols);
