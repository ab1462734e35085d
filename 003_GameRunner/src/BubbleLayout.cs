namespace GameRunner;

/// <summary>
/// Two frames are equal when every field matches, since record structs compare by value.
/// </summary>
public readonly record struct BubbleFrame(BubblePlan Plan, Rect Rect, double Fade, double Tail, bool Leaving);

/// <summary>The plan-time constants and how a bubble frame is laid out.</summary>
public readonly record struct BubbleLayout(
    int MaxVisible, int WrapCols, int EdgeMargin, int FaceClear, int Bottom, bool SolidTails = true);

public readonly record struct Zone(Rect Rect, double Weight);
