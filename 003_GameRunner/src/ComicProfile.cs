using System.Collections.Generic;

namespace GameRunner;

/// <summary>A panel-in-the-making: its lines, the caption over it and its boundary.</summary>
public readonly record struct ComicPanel(
    IReadOnlyList<int> Lines,
    string Caption,
    int Boundary);

/// <summary>The lettered panel — bubble specs, zones, caption and size.</summary>
public readonly record struct ComicLettering(
    IReadOnlyList<BubbleSpec> Specs,
    IReadOnlyList<Zone> Zones,
    string Caption,
    int W,
    int H);
