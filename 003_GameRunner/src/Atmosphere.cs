using System.Numerics;
using SceneMaker;
using World;

namespace GameRunner;

/// <summary>The two colours each frame of a scene is painted with — its sky gradient and its fog. A readonly record struct: one for the handoff, compared by value.</summary>
public readonly record struct Atmosphere(Vector3 SkyTop, Vector3 SkyBottom, Vector3 FogColor, float FogNear, float FogFar)
{
    public static readonly Vector3 DefaultSky = new(0.06f, 0.07f, 0.09f);
    /// <summary>
    /// Static fields initialise in text order, so DefaultSky must stay above this line.
    /// </summary>
    public static readonly Atmosphere Default = Flat(DefaultSky);

    /// <summary>One colour for the whole frame, with no fog.</summary>
    public static Atmosphere Flat(Vector3 color) => new(color, color, color, 0, 0);

    /// <summary>Resolves a scene&apos;s environment into colours. Anything not supplied falls back to <see cref="DefaultSky"/> (the fog colour to the sky bottom, fog distances to zero); <paramref name="state"/> overrides over base.</summary>
    public static Atmosphere Resolve(EnvironmentDef environment, EnvironmentState? state = null)
    {
        SkyDef? sky = environment.Sky;
        // An override wins; otherwise a sky giving only one end, or a single Color, uses it for
        // both ends, so a half-set sky is flat (Gradient false) rather than blending into
        // DefaultSky.
        ColorDef? top = state?.SkyTop ?? sky?.Top ?? sky?.Color ?? sky?.Bottom;
        Vector3 skyTop = Rgb(top, DefaultSky);
        ColorDef? bottom = state?.SkyBottom ?? sky?.Bottom ?? sky?.Color ?? sky?.Top;
        Vector3 skyBottom = Rgb(bottom, DefaultSky);
        FogDef? fog = environment.Fog;
        // Fog colour falls back to the resolved sky bottom, not DefaultSky, so skyBottom must be
        // worked out first.
        Vector3 fogColor = Rgb(state?.FogColor ?? fog?.Color, skyBottom);
        return new(skyTop, skyBottom, fogColor, (float)(state?.FogNear ?? fog?.Near ?? 0), (float)(state?.FogFar ?? fog?.Far ?? 0));
    }

    static Vector3 Rgb(ColorDef? c, Vector3 fallback)
        => c is { } v ? new((float)v.R, (float)v.G, (float)v.B) : fallback;

    /// <summary>True when the sky is a gradient rather than a flat colour.</summary>
    public bool Gradient => SkyTop != SkyBottom;
}
