namespace GameRunner;

using System.Collections.Generic;
using System.Numerics;

/// <summary>A named look the listener paints the scene in — composes the per-style constants
/// of the renderers that use it (<c>PaintedEnvironment</c>,
/// <c>PaintedEnvironmentRenderer</c>, <c>WorldStageRenderer</c>, and
/// <c>OutlineBandPostProcessor</c>) in one place, so picking a look doesn't touch a dozen
/// magic numbers and types scattered across the codebase.
/// <see cref="None"/> is the identity: no contours, no texture, no band.</summary>
public sealed record RenderStyle(
    string Name,
    // painted-environment shader (PaintedEnvironment.vert/.frag)
    int Bands,          // 0 = smooth shading; 2|3 = quantised value bands
    Vector4 Line,       // contours (zero = off)
    Vector4 Ink,        // fold/crease ink: xyz = ink colour, w = weight
    Vector4 Hand,       // line texture: x = strength, y = fineness, z = tremor, w = dash length
    Vector4 Hatch,      // crosshatch: x=strength, y=band frequency, z=pitch, w=breakup
    Vector4 Tone,       // ground half-tone: xyz = dot colour, w = strength
    Vector4 Paper,      // paper: xyz = paper colour, w = amount
    Vector4 Grain,      // paper grain: x = strength, y = scale
    Vector4 Color,      // colour: x = saturation, y = contrast (1, 1 = unchanged)
    Vector4 Fade)       // distance fade toward paper (0 = off)
{
    /// <summary>The unstyled look — all subsystems disabled.</summary>
    public static readonly RenderStyle None = new("", 0,
        Line: Vector4.Zero, Ink: Vector4.Zero, Hand: new(0, 1, 0, 1),
        Hatch: Vector4.Zero, Tone: Vector4.Zero,
        Paper: Vector4.One, Grain: Vector4.Zero, Color: new(1, 1, 0, 0), Fade: Vector4.Zero);

    /// <summary>
    /// Looks a look up by name, ignoring case and surrounding spaces. An unknown name returns null
    /// rather than None, so callers can tell a typo from an explicit request for the unstyled look.
    /// They must check for null before using the result.
    /// </summary>
    public static RenderStyle Named(string name)
    {
        // Every preset name is stored lower-case, so " Sketch" and "SKETCH" both match "sketch".
        var n = name.Trim().ToLowerInvariant();
        // An empty name or "none" gives None, whose empty Name makes Styled false.
        if (n.Length == 0 || n == "none") return None;
        // The list is scanned in order and the first equal name wins. Adding a preset that reuses
        // an existing name would never be reachable by this lookup.
        foreach (var p in Presets) if (p.Name == n) return p;
        return null;
    }

    /// <summary>
    /// Among the shown styles only None has an empty name, so every preset reports true here. A new
    /// style added with an empty name would count as unstyled.
    /// </summary>
    public bool Styled => Name.Length > 0;

    /// <summary>Named look presets: paper/pencil drawings, ink-and-wash, crosshatch comics,
    /// painted toys. Each composes the existing constants of PaintedEnvironmentRenderer /
    /// PaintedEnvironment.frag / OutlineBandPostProcessor.frag into one coherent look.</summary>
    public static readonly IReadOnlyList<RenderStyle> Presets =
    [
        new("sketch", Bands: 0,
            Line: new(1f, 0.80f, 0.45f, 1.5f),      // ink contours on the forms
            Ink: new(0.2f, 0.14f, 0.11f, 0.8f),     // warm graphite creases
            Hand: new(1.6f, 22f, 0.35f, 11f),       // sketched line, faint dashes
            Hatch: new(0.75f, 5f, 0.42f, 0.68f),    // pencil shading in the shadowed bands
            Tone: Vector4.Zero,
            Paper: new(0.95f, 0.91f, 0.82f, 0.32f), // light paper wash
            Grain: new(0.14f, 2.5f, 0.28f, 0),      // paper fibre
            Color: new(0.72f, 0.92f, 0f, 0),        // kept colours on, desaturated
            Fade: new(8f, 30f, 0.8f, 0)),           // haze paper-ward with distance

        new("ink", Bands: 0,
            Line: new(1f, 0.90f, 0.55f, 2f),        // heavy inked contours
            Ink: new(0.05f, 0.04f, 0.05f, 0.92f),   // near-black creases
            Hand: new(0.5f, 40f, 0f, 10f),          // fine crisp line, no tremor
            Hatch: new(0.40f, 4f, 0.58f, 0.8f),     // tight ink hatching
            Tone: Vector4.Zero,
            Paper: new(1f, 1f, 1f, 0f),             // clean paper, no tint
            Grain: new(0.05f, 3f, 0.18f, 0),
            Color: new(1.12f, 1.1f, 0f, 0),         // richer colour, punchier contrast
            Fade: Vector4.Zero),

        new("cel", Bands: 3,
            Line: new(1f, 1f, 0.7f, 2.5f),          // strong contours per flat band
            Ink: new(0.02f, 0.02f, 0.03f, 1f),      // black facet border + occlusion joints
            Hand: new(0f, 1f, 0f, 1f),              // ruler-true, no hand
            Hatch: new(0.85f, 4f, 0.55f, 0.78f),    // crosshatched shadow bands — comic look
            Tone: Vector4.Zero,
            Paper: new(1f, 1f, 1f, 0f),
            Grain: new(0f, 1f, 0.1f, 0),
            Color: new(1.25f, 1.12f, 0f, 0),        // full colour straight up
            Fade: Vector4.Zero),

        new("gouache", Bands: 2,
            Line: new(1f, 0.7f, 0.3f, 1.8f),        // soft contours
            Ink: new(0.12f, 0.09f, 0.08f, 0.85f),
            Hand: new(1.2f, 18f, 0.45f, 9f),
            Hatch: Vector4.Zero,
            Tone: Vector4.Zero,
            Paper: new(0.96f, 0.94f, 0.88f, 0.08f), // warm paper, faint wash
            Grain: new(0.08f, 4f, 0.12f, 0),
            Color: new(1.05f, 1.04f, 0f, 0),
            Fade: Vector4.Zero),
    ];
}
