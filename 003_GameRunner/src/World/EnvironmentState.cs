using SceneMaker;

namespace World;

/// <summary>
/// The stage's atmosphere as the story moved it, leaf by leaf over what the cartridge's
/// <c>Game environment</c> set: a leaf left null keeps the authored value. A Direct event writes a
/// leaf as the field <c>environment.&lt;leaf&gt;</c>; an empty value hands it back.
/// </summary>
public sealed class EnvironmentState
{
    /// <summary>The leaves a story may move, named as in <c>Game environment</c>.</summary>
    public static IReadOnlyList<string> Leaves { get; } =
        ["sky.top", "sky.bottom", "fog.color", "fog.near", "fog.far", "ambient.sky", "ambient.ground", "sun.color", "sun.direction"];

    public ColorDef? SkyTop { get; set; }
    public ColorDef? SkyBottom { get; set; }
    public ColorDef? FogColor { get; set; }
    public double? FogNear { get; set; }
    public double? FogFar { get; set; }
    public ColorDef? AmbientSky { get; set; }
    public ColorDef? AmbientGround { get; set; }
    public ColorDef? SunColor { get; set; }
    public Vec3? SunDirection { get; set; }

    /// <summary>Writes one leaf: a colour as hex text or [r, g, b(, a)], a distance as a number, the
    /// sun's direction as [x, y, z]. A leaf this state does not hold is left alone.</summary>
    internal void Set(string leaf, SceneValue value)
    {
        var empty = value.Kind == SceneValueKind.Null || DataValues.Text(value).Trim().Length == 0;
        switch (leaf)
        {
            case "sky.top": SkyTop = empty ? null : Color(value); break;
            case "sky.bottom": SkyBottom = empty ? null : Color(value); break;
            case "fog.color": FogColor = empty ? null : Color(value); break;
            case "fog.near": FogNear = empty ? null : value.NumberOr(FogNear ?? 0); break;
            case "fog.far": FogFar = empty ? null : value.NumberOr(FogFar ?? 0); break;
            case "ambient.sky": AmbientSky = empty ? null : Color(value); break;
            case "ambient.ground": AmbientGround = empty ? null : Color(value); break;
            case "sun.color": SunColor = empty ? null : Color(value); break;
            case "sun.direction": SunDirection = empty ? null : Vector(value) ?? SunDirection; break;
        }
    }

    private static ColorDef Color(SceneValue value)
    {
        if (value.Kind != SceneValueKind.List) return ColorDef.FromHex(DataValues.Text(value));
        var c = value.AsList.Select(v => v.NumberOr(0)).ToList();
        return new ColorDef(c.ElementAtOrDefault(0), c.ElementAtOrDefault(1), c.ElementAtOrDefault(2), c.Count > 3 ? c[3] : 1);
    }

    private static Vec3? Vector(SceneValue value) =>
        value.Kind == SceneValueKind.List && value.AsList.Count == 3
            ? new Vec3(value.AsList[0].NumberOr(0), value.AsList[1].NumberOr(0), value.AsList[2].NumberOr(0)) : null;
}
