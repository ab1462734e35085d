namespace GameRunner;

using System;
using System.Numerics;
using SceneMaker;

/// <summary>How a surface catches light: its <see cref="MaterialDef" />'s roughness, metallic and emissive as
/// shading-ready scalars, with <see cref="Materials" />' "flat on canvas" judgment already applied.</summary>
public readonly record struct MaterialLook(
    float Roughness,
    float Metallic,
    Vector3 Emissive,
    bool Unlit = false)
{
    /// <summary>A matte, non-emissive, lit surface.</summary>
    public static readonly MaterialLook Default = new(0.8f, 0f, Vector3.Zero);

    /// <summary>A drawn image: unlit, a cel flat.</summary>
    public static readonly MaterialLook Canvas = new(1f, 0f, Vector3.Zero, Unlit: true);

    /// <summary>The look a host renders <paramref name="material" /> with: scalars read through, Unlit
    /// resolved once by <see cref="Materials.Unlit" />.</summary>
    public static MaterialLook From(MaterialDef material) => new(
        Math.Clamp((float)material.Roughness, 0f, 1f),
        Math.Clamp((float)material.Metallic, 0f, 1f),
        RenderColor.Linear(material.Emissive),
        Materials.Unlit(material));
}

/// <summary>What an entity's material does to its body's look each cel.</summary>
public readonly record struct AppearanceEffect(
    Vector3 Tint,
    float TintStrength,
    float Opacity,
    float FadeBottom)
{
    /// <summary>No tint, fully opaque.</summary>
    public static readonly AppearanceEffect Opaque = new(Vector3.One, 0f, 1f, 0f);
}
