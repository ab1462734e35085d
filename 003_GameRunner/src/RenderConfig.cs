using System;

namespace GameRunner;

/// <summary>Frame/render configuration: pipeline, art style, shading and the scale of scene and text output.</summary>
public sealed class RenderConfig
{
    public const int DefaultBands = 3; public const int MinBands=2;
    public RenderConfig(string pipeline, int pixelScale, int sceneHeight = 0, int uiHeight = 0, string? shading = null, int? bands = null, bool blink = true, string style = "")
    {
        // A blank pipeline becomes standard. Any value is trimmed and lowercased before
        // validation, so " Pixel " is accepted as pixel.
        Pipeline = string.IsNullOrWhiteSpace(pipeline) ? "standard" : pipeline.Trim().ToLowerInvariant();
        if (Pipeline is not ("standard" or "pixel")) throw new FormatException("unknown render pipeline '" + Pipeline + "'");
        // Negative heights clamp to 0, which selects the flat behaviour of the scaling methods.
        // PixelScale is stored unclamped and only clamped when read in SceneScale.
        PixelScale = pixelScale; SceneHeight = Math.Max(0, sceneHeight); UiHeight = Math.Max(0, uiHeight);
        // An unknown style name throws, so construction never leaves Style null.
        Style = RenderStyle.Named(style) ?? throw new FormatException("unknown render style '" + style + "'");
        // The active style may define toon bands; without them shading defaults to standard.
        bool toon = Style.Bands > 0;
        // A blank shading follows the style, giving toon when the style defines bands and standard
        // otherwise. Given values are trimmed and lowercased before the check below.
        Shading = string.IsNullOrWhiteSpace(shading) ? (toon ? "toon" : "standard") : shading.Trim().ToLowerInvariant();
        if (Shading is not ("standard" or "toon")) throw new FormatException("unknown render shading '" + Shading + "'");
        // An explicit Bands is only meaningful with Shading=toon; otherwise keep the active design's hierarchy (or the compiled default).
        Bands = Math.Max(MinBands, bands ?? (toon ? Style.Bands : DefaultBands));
        Blink = blink;
    }
    /// <summary>Either "standard" or "pixel".</summary>
    public string Pipeline { get; }
    /// <summary>Individual source pixels per output pixel. Only applied in <c>pixel</c> mode (legacy; superseded by SceneHeight).</summary>
    public int PixelScale { get; }
    /// <summary>The readable render design — its palette, hierarchy, and art direction. Never a performance knob.</summary>
    public RenderStyle Style { get; }
    /// <summary>A standard-pipeline configuration with the same UI height and blinking under a different <paramref name="style"/>.</summary>
    public RenderConfig Restyled(RenderStyle style) => new("standard", 1, 0, UiHeight, null, blink: Blink,style:style.Name);
    /// <summary>Resolution-independent voxel-scene height. 0 preserves SceneMaker's flat hierarchical composite.</summary>
    public int SceneHeight { get; }
    /// <summary>Bitmap font height. 0 uses the scene height, preserving one chunky pixel contract in flat mode.</summary>
    public int UiHeight { get; }
    /// <summary>"standard" uses ordinary rendered lighting and colors; "toon" quantizes each surface against its toon color's ramp.</summary>
    public string Shading { get; }
    /// <summary>Highlight/midtone/shadow steps used only by <c>Shading=toon</c>; 2 is binary, higher blends more quietly.</summary>
    public int Bands { get; }
    /// <summary>Whether attention flashes blink with a changing duty cycle or stay steadily lit.</summary>
    public bool Blink { get; }
    /// <summary>The number of quantization steps, or 0 when the art uses ordinary lighting and palette colors.</summary>
    public int ToonBands => Shading == "toon" ? Bands : 0;
    /// <summary>Whether the output is drawn on a coarse pixel grid.</summary>
    public bool Pixelated => Pipeline == "pixel" || PixelScale > 1 || SceneHeight > 0;
    /// <summary>The scene packaging factor for a symbolic asset.</summary>
    public int SceneScale(int outputH, int dpi = 1)
        => SceneHeight <= 0 ? (Pixelated ? Math.Max(1, PixelScale) * Math.Max(1, dpi) : Math.Max(1, dpi)) : Fit(outputH, SceneHeight);
    /// <summary>The UI/type packaging factor for a symbolic asset.</summary>
    public int UiScale(int outputH, int dpi = 1) => UiHeight <= 0 ? SceneScale(outputH, dpi) : Fit(outputH, UiHeight);
    /// <summary>
    /// Rounds to the nearest whole multiple and never drops below 1: output 1080 with target 360
    /// gives 3, output 1000 with target 360 gives 3 (2.78 rounded), and output 100 with target 360
    /// gives 1.
    /// </summary>
    static int Fit(int outputH, int target) => Math.Max(1, (int)Math.Round(outputH / (double)target));
}
