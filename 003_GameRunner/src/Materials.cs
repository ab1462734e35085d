using System;
using SceneMaker;

namespace GameRunner;

/// <summary>Resolution of a SceneMaker material for the runner: its
/// colour, its shader and its toon band count. What the material itself
/// says wins; the runner's render config defaults are the last resort.</summary>
public static class Materials
{
    /// <summary>The effective colour: the material's own colour, else the
    /// colour of <see cref="SceneMaker.MaterialDef.Default"/>.</summary>
    public static ColorDef Resolve(MaterialDef material)
    {
        // The null-forgiving operator assumes Default always carries a colour; a material without
        // one takes that colour.
        return material.Color ?? MaterialDef.Default.Color!;
    }

    /// <summary>The shading to apply: the shader NAME — <c>standard</c>,
    /// <c>toon</c> or <c>unlit</c>. A <c>shader</c> the material names wins
    /// (trimmed, lower-cased), else the shading the <paramref name="render"/>
    /// config supplies, else <c>standard</c>. Unknown names throw.</summary>
    public static string Shader(MaterialDef material, RenderConfig? render = null)
    {
        // A blank or whitespace-only shader counts as unnamed and falls through to the render
        // config, then to "standard".
        var shader = !string.IsNullOrWhiteSpace(material.Shader)
            ? material.Shader.Trim().ToLowerInvariant()
            : render?.Shading ?? "standard";
        // The render config's shading is checked too, so a bad config value throws here even for
        // materials naming no shader.
        if (shader is not ("standard" or "toon" or "unlit"))
            throw new InvalidOperationException($"unknown material shader '{shader}'");
        return shader;
    }

    /// <summary><c>shader: unlit</c> — flat colour, no lighting.</summary>
    public static bool Unlit(MaterialDef material) => Shader(material) == "unlit";

    /// <summary>The toon band count for a <c>toon</c> material, else 0.
    /// A <c>bands</c> parameter on the material (at least 2) wins over
    /// <paramref name="render"/>'s <c>bands</c>, which defaults to 3.</summary>
    public static int Bands(MaterialDef material, RenderConfig? render = null)
    {
        // Passing render matters: a config that supplies "toon" makes an unnamed material banded.
        if (Shader(material, render) != "toon")
            return 0;

        var bands = render?.Bands ?? 3;
        if (material.Parameters.TryGetValue("bands", out var bandsValue))
            bands = Math.Max(2, (int)Math.Round(bandsValue.NumberOr(bands)));
        return bands;
    }
}
