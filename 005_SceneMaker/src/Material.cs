/*
 * Defines immutable descriptions of scene materials, colors, lights, cameras and colliders, each
 * set once through its constructor. A material slot carries either a named reference or an inline
 * material. ColorDef stores its components as doubles, normally from 0 to 1. It converts to and
 * from hex strings, and between linear-light and sRGB values. Hex parsing and byte formatting
 * share the private digit helpers, and malformed hex raises SceneLoadException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SceneMaker;

public sealed class MaterialSlot
{
    /// <summary>
    /// Private so that instances come only from Ref or Value, and each of those fills one side and
    /// leaves the other null.
    /// </summary>
    private MaterialSlot(string? reference, MaterialDef? inline)
    {
        Reference = reference;
        Inline = inline;
    }
    public string? Reference { get; }
    public MaterialDef? Inline { get; }

    public static MaterialSlot Ref(string name) => new(name, null);
    public static MaterialSlot Value(MaterialDef material) => new(null, material);
}

public sealed class MaterialDef
{
    public MaterialDef(ColorDef color, ColorDef? emissive, string? texture,
        double roughness, double metallic, string? shader = null,
        IReadOnlyDictionary<string, SceneValue>? parameters = null)
    {
        Color = color; Emissive = emissive; Texture = texture;
        Roughness = roughness; Metallic = metallic; Shader = shader;
        // A missing parameter map becomes a fresh empty one with ordinal, case-sensitive keys, so
        // Parameters is never null.
        Parameters = parameters ?? new Dictionary<string, SceneValue>(StringComparer.Ordinal);
    }

    public ColorDef Color { get; }
    public ColorDef? Emissive { get; }
    public string? Texture { get; }
    public double Roughness { get; }
    public double Metallic { get; }
    public string? Shader { get; }
    public IReadOnlyDictionary<string, SceneValue> Parameters { get; }

    /// <summary>
    /// Builds a new instance on every read; #cccccc parses to 204/255 = 0.8 in each channel, fully
    /// opaque.
    /// </summary>
    public static MaterialDef Default => new(ColorDef.FromHex("#cccccc"), null, null, 0.8, 0);
}

public sealed class ColorDef
{
    public ColorDef(double r, double g, double b, double a)
    {
        R = r; G = g; B = b; A = a;
    }
    public double R { get; }
    public double G { get; }
    public double B { get; }
    public double A { get; }

    /// <summary>Parse one of #rgb, #rrggbb or #rrggbbaa. Leading '#' is
    /// optional.</summary>
    public static ColorDef FromHex(string hex)
    {
        if (hex is null) throw new ArgumentNullException(nameof(hex));
        // Whitespace is trimmed before the '#' is removed, so "  #fff " is accepted but "# fff" is
        // rejected.
        string raw = hex.Trim();
        if (raw.StartsWith("#", StringComparison.Ordinal)) raw = raw.Substring(1);
        // Three digits are each scaled by 15, so 'a' = 10 gives 10/15 ≈ 0.667. Six and eight
        // digits scale each pair by 255, so "cc" gives 0.8. Any other length throws.
        if (raw.Length == 3)
            return new ColorDef(Hex1(raw[0]), Hex1(raw[1]), Hex1(raw[2]), 1);
        if (raw.Length == 6)
            return new ColorDef(Hex2(raw, 0), Hex2(raw, 2), Hex2(raw, 4), 1);
        if (raw.Length == 8)
            return new ColorDef(Hex2(raw, 0), Hex2(raw, 2), Hex2(raw, 4), Hex2(raw, 6));
        throw new SceneLoadException("color must be #rgb, #rrggbb, or #rrggbbaa");
    }

    public string ToHex()
    {
        string hex = "#" + Byte(R) + Byte(G) + Byte(B);
        // Alpha is written only when it is below 1, so an opaque color comes out as six digits and
        // FromHex restores alpha 1.
        return A < 1 ? hex + Byte(A) : hex;
    }

    /// <summary>Interpret r, g, b as linear-light values and convert them to
    /// sRGB space for storage; alpha is kept as given.</summary>
    public static ColorDef FromLinear(double r, double g, double b, double a = 1)
    {
        return new ColorDef(FromLinear(r), FromLinear(g), FromLinear(b), a);
    }

    /// <summary>Convert one sRGB component to linear light.</summary>
    public static double ToLinear(double c)
    {
        // sRGB decoding uses a linear segment up to 0.04045 and a 2.4 power curve above it. Unlike
        // FromLinear, the input is not clamped here.
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>Convert one linear-light component to sRGB space, clamped to
    /// the 0..1 range first.</summary>
    public static double FromLinear(double c)
    {
        // Clamping first keeps Math.Pow off negative bases. Example: 0.5 gives 1.055 * 0.5^(1/2.4)
        // - 0.055 ≈ 0.735.
        c = Math.Max(0, Math.Min(1, c));
        return c <= 0.0031308 ? c * 12.92 : (1.055) * Math.Pow(c, 1.0 / 2.4) - 0.055;
    }

    private static string Byte(double v)
    {
        // The value is clamped to 0..1 and then rounded. Math.Round defaults to
        // round-half-to-even, so 0.5 * 255 = 127.5 becomes 128, written "80".
        int n = (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);
        return n.ToString("x2", CultureInfo.InvariantCulture);
    }
    private static double Hex1(char c) => Hex(c) / 15.0;
    private static double Hex2(string s, int offset) =>
        (Hex(s[offset]) * 16 + Hex(s[offset + 1])) / 255.0;
    private static int Hex(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        // Any digit outside 0-9, a-f and A-F aborts the whole parse with SceneLoadException.
        throw new SceneLoadException("invalid hex color");
    }
}

public sealed class LightDef
{
    public LightDef(LightKind kind, double intensity, ColorDef color, double range, double angle)
    {
        Kind = kind; Intensity = intensity; Color = color; Range = range; Angle = angle;
    }
    public LightKind Kind { get; }
    public double Intensity { get; }
    public ColorDef Color { get; }
    public double Range { get; }
    public double Angle { get; }
}

public sealed class CameraDef
{
    public CameraDef(double fov, double near, double far)
    {
        Fov = fov; Near = near; Far = far;
    }
    public double Fov { get; }
    public double Near { get; }
    public double Far { get; }
}

public sealed class ColliderDef
{
    public ColliderDef(ColliderKind kind, Vec3 center, Vec3 size, double radius)
    {
        Kind = kind; Center = center; Size = size; Radius = radius;
    }
    public ColliderKind Kind { get; }
    public Vec3 Center { get; }
    public Vec3 Size { get; }
    public double Radius { get; }
}
