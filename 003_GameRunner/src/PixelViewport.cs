namespace GameRunner;

using System;

/// <summary>The painted native-res grid the whole handoff works against: the painted float-32
/// scene is rendered on the backdrop at this resolution (<c>(W/Scale, H/Scale)</c>), cast
/// figures are depth-folded into its depth buffer and drawn flat at the scaled-up scene image's
/// pixel size — so a figure sits on the painted scene as if painted into it, same resolution.
/// <c>Scale=1</c> is a 1:1 mapping; between the scaling steps <see cref="From"/> uses ceil on
/// the divide so <c>W/Scale*Scale &gt;= total</c> — the backdrop always covers the viewport.</summary>
public readonly record struct PixelViewport(int W, int H, int Scale)
{
    /// <summary>The viewport for a <paramref name="w"/>×<paramref name="h"/> backdrop at the
    /// given scaling factor; falls back to 1:1 when <paramref name="scale"/> is invalid.</summary>
    public static PixelViewport From(int w, int h, int scale)
    {
        // A zero or negative scale becomes 1, so the divide below never hits zero.
        scale = Math.Max(1, scale);
        // For example, 1921×1080 at scale 3 gives 641×360, and 641*3 = 1923 still covers 1921.
        return new(Div(w, scale), Div(h, scale), scale);
    }

    /// <summary>
    /// Ceiling divide with both inputs clamped to at least 1. Div(10, 3) = (10+2)/3 = 4, and Div(0,
    /// 3) = 1, so a grid side is never 0.
    /// </summary>
    public static int Div(int n, int d) => Math.Max(1, (Math.Max(1, n) + Math.Max(1, d) - 1) / Math.Max(1, d));
}
