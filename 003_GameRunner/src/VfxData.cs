using Cel;
using SceneMaker;

namespace GameRunner;

/// <summary>How an effect's colour meets what is behind it.</summary>
public enum VfxBlend { Alpha, Add }

/// <summary>Everything the effects draw in one tick, in world space.</summary>
public sealed class VfxFrame
{
    public List<VfxSprite> Sprites { get; } = new();
    public List<VfxStroke> Strokes { get; } = new();
}

/// <summary>A camera-facing square of side <see cref="Size"/>.</summary>
public sealed record VfxSprite(Vec3 Position, double Size, ColorDef Color, VfxBlend Blend);

/// <summary>A ribbon from <see cref="From"/> to <see cref="To"/>, turned to face the eye.</summary>
public sealed record VfxStroke(Vec3 From, Vec3 To, double Width, ColorDef Color, VfxBlend Blend);

/// <summary>A frame's triangles, seven floats a vertex (XYZ, RGBA), split by blend.</summary>
public sealed record VfxBatch(float[] Alpha, float[] Add);

/// <summary>An effect as read: its body and the names of its parameters.</summary>
internal sealed record VfxDef(Expr Root, IReadOnlyList<string> Parameters);
