using System;
using System.Collections.Generic;
using System.Numerics;

// The character figures: lit eight-sided pillars with a marker on the front.
namespace GameRunner;

public static class Figures
{
    /// An eight-sided pillar along Y as (position, colour, light) triples — 9 floats per
    /// vertex — each face lit by `Lighting.Illuminate` from its normal.
    public static float[] Pillar(float r, float g, float b, float radius, float halfH)
    {
        Vector3 Ring(int ch, float cp) => new(
            MathF.Cos(MathF.PI * 2 * ch / Sides) * radius, cp,
            MathF.Sin(MathF.PI * 2 * ch / Sides) * radius);
        var lifted = (Lift(r), Lift(g), Lift(b));
        var tris = new List<(Vector3 p, Vector3 n, Vector3 a, (float, float, float) base_)>();
        var tone = (r, g, b);
        for (int s = 0; s < Sides; s++)
        {
            var t0 = Ring(s, halfH); var t1 = Ring(s + 1, halfH);
            var b0 = Ring(s, -halfH); var b1 = Ring(s + 1, -halfH);
            // Each side face is split into two triangles. The caps fan from the centre, wound so
            // the top faces up and the bottom faces down.
            tris.Add((b0, t0, t1, tone)); tris.Add((b0, t1, b1, tone));
            tris.Add((new Vector3(0, halfH, 0), t1, t0, tone));
            tris.Add((new Vector3(0, -halfH, 0), b0, b1, tone));
        }
        // A small pyramid on the front of the pillar, in the lifted tone, marks which way the
        // figure faces.
        float cy = halfH * 0.45f, off = radius * 0.5f, pz = radius * 0.7f;
        var hat = new Vector3(0, cy, radius + 0.34f);
        var f0 = new Vector3(-off, cy - off, pz); var f1 = new Vector3(off, cy - off, pz);
        var f2 = new Vector3(off, cy + off, pz); var f3 = new Vector3(-off, cy + off, pz);
        tris.Add((hat, f0, f1, lifted)); tris.Add((hat, f1, f2, lifted));
        tris.Add((hat, f2, f3, lifted)); tris.Add((hat, f3, f0, lifted));
        // Eight sides give 4 triangles each, plus 4 for the marker: 36 triangles × 3 vertices × 9
        // floats = 972 floats.
        var v = new float[tris.Count * 3 * 9];
        int i = 0;
        foreach (var (a, b0, c, base_) in tris)
        {
            // The face normal comes from this triangle's winding, so reversing vertex order flips
            // its lighting.
            var face = Lighting.Illuminate(Vector3.Cross(b0 - a, c - a));
            foreach (var p in new[] { a, b0, c })
            {
                v[i++] = p.X; v[i++] = p.Y; v[i++] = p.Z;
                v[i++] = base_.Item1; v[i++] = base_.Item2; v[i++] = base_.Item3;
                v[i++] = face.Item1; v[i++] = face.Item2; v[i++] = face.Item3;
            }
        }
        return v;
    }

    /// The named tone brightened toward white by 45% of the room left.
    static float Lift(float v) => v + (1f - v) * 0.45f;

    /// A 32-bit FNV-1a over the UTF-16 code units of `id`.
    public static int StableSeed(string id)
    {
        // An empty id returns this offset basis unchanged.
        int hash = unchecked((int)0x811C9DC5);
        foreach (char c in id) hash = (hash ^ c) * 16777619;
        return hash;
    }

    const int Sides = 8;

    /// The bone palette's shape: a header followed by a fixed block of floats per bone.
    public const int MaxBones = 160;
    public const int DynStride = 6;
    public const int StaticStride = 48;
    public const int PaletteHeaderFloats = 16;
    public const int PaletteBoneFloats = 20;
    /// <summary>
    /// 16 + 160 × 20 = 3216 floats.
    /// </summary>
    public const int PaletteFloats = PaletteHeaderFloats + MaxBones * PaletteBoneFloats;
}
