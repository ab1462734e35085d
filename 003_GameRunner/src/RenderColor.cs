using System;
using System.Numerics;
using SceneMaker;

namespace GameRunner;

/// <summary>
/// The renderer's colour conversions: authored colours are sRGB, lighting is
/// done in linear light, and the result is tone-mapped and encoded back to sRGB.
/// </summary>
public static class RenderColor
{
    /// <summary>Single-precision view of <see cref="ColorDef.ToLinear"/>.</summary>
    public static float Linear(float c) => (float)ColorDef.ToLinear(c);

    /// <summary>Single-precision view of <see cref="ColorDef.FromLinear"/>.</summary>
    public static float Srgb(float c) => (float)ColorDef.FromLinear(c);

    /// <summary>A <c>ColorDef</c> into linear light; zero when unset.</summary>
    public static Vector3 Linear(ColorDef? c)
        => c is null ? Vector3.Zero : new Vector3(Linear((float)c.R), Linear((float)c.G), Linear((float)c.B));

    /// <summary>An sRGB triple into linear light, componentwise.</summary>
    public static Vector3 Linear(Vector3 c) => new(Linear(c.X), Linear(c.Y), Linear(c.Z));

    /// <summary>A linear-light triple into sRGB, componentwise.</summary>
    public static Vector3 Srgb(Vector3 c) => new(Srgb(c.X), Srgb(c.Y), Srgb(c.Z));

    /// <summary>The knee of <see cref="Tone(float)" />: below it values pass
    /// through unchanged; above it they are compressed.</summary>
    public const float Knee = 0.75f;

    /// <summary>
    /// The tone curve. Identity below the knee (negatives clamped to zero) and
    /// an exponential compression above it, so the sum of lights never writes
    /// past linear white.
    /// </summary>
    public static float Tone(float c)
        => c <= Knee ? MathF.Max(0f, c) : Knee + (1f - Knee) * (1f - MathF.Exp(-(c - Knee) / (1f - Knee)));

    /// <summary>Componentwise <see cref="Tone(float)" />.</summary>
    public static Vector3 Tone(Vector3 c) => new(Tone(c.X), Tone(c.Y), Tone(c.Z));

    /// <summary>A surface's sRGB colour: albedo times light, plus a highlight
    /// driven by the light above <c>Lighting.Floor</c> and the material's gloss,
    /// plus emission, tone-mapped. An unlit material ignores the light and is
    /// not tone-mapped.</summary>
    public static Vector3 Surface(Vector3 albedo, Vector3 light, in MaterialLook material)
    {
        if (material.Unlit)
        {
            // Unlit surfaces skip tone mapping, so albedo plus emission above 1 is passed straight
            // to the sRGB encoding.
            return Srgb(albedo + material.Emissive);
        }

        float metallic = Math.Clamp(material.Metallic, 0f, 1f);
        // Squaring the gloss makes the highlight fall away quickly as roughness rises: roughness
        // 0.5 gives 0.25.
        float gloss = 1f - Math.Clamp(material.Roughness, 0f, 1f);
        gloss *= gloss;

        // Only the light above the ambient floor drives the highlight.
        var glow = Vector3.Max(light - Lighting.Floor, Vector3.Zero);
        // The strongest channel of light above the floor sets one highlight strength for all three
        // channels.
        float strength = MathF.Max(glow.X, MathF.Max(glow.Y, glow.Z));
        // Dielectric reflectance, moving toward the albedo as the surface
        // becomes metallic.
        var f0 = Vector3.Lerp(new Vector3(0.04f), albedo, metallic);
        // Metals dim their diffuse term by up to 35 %; the highlight is scaled by 0.45 before tone
        // mapping.
        return Srgb(Tone(albedo * light * (1f - metallic * 0.35f) + f0 * (strength * gloss * 0.45f) + material.Emissive));
    }
}
