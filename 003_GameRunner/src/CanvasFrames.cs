using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameRunner;

/// <summary>One mark on a canvas.</summary>
public sealed record Mark(string Kind, IReadOnlyList<(double X, double Y)> Pts,
    string Text, double Size, Rgba Color, string Align = "left", bool Bold = false);

/// <summary>A resolved canvas at a checkpoint: its def and crushed raster.</summary>
public sealed record CanvasFrame(CanvasDef Def, Raster Raster, bool Dirty);
