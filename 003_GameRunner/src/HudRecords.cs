namespace GameRunner;

/// <summary>A "hud" component as authored: where it sits, its title and condition, its text rows,
/// its draw ops in a <see cref="DrawW"/> × <see cref="DrawH"/> area, and the roster of actor
/// cards with the meter expression each card shows.</summary>
public sealed record HudPanel(string Id, string Anchor, string Title, string? Cond, IReadOnlyList<HudRow> Rows,
    IReadOnlyList<DrawOp> Ops, int DrawW, int DrawH, IReadOnlyList<string> Roster, string Meter);

/// <summary>A text row; with <see cref="For"/> set it repeats once per item of that list.</summary>
public sealed record HudRow(string? For, string Text);

/// <summary>A panel evaluated for one tick: its lines, its marks and its actor cards.</summary>
public sealed record HudPanelFrame(string Anchor, string Title, IReadOnlyList<string> Lines, IReadOnlyList<Mark> Marks,
    int DrawW, int DrawH, IReadOnlyList<HudActorFrame> Actors);

/// <summary>One actor card: who, the portrait and mood to show, the meter (0..1) if any, and
/// whether it is the player.</summary>
public sealed record HudActorFrame(string Id, string Name, string Portrait, string Mood, double? Meter, bool Player);

/// <summary>Where an actor card was drawn, for clicks.</summary>
public readonly record struct HudActorHit(string Id, Rect Bounds);
