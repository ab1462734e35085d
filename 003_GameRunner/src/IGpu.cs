using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace GameRunner;

/// <summary>A texture on the device; the player's renderer owns what it holds.</summary>
public interface IGpuTex { }

/// <summary>A mesh uploaded to the device.</summary>
public interface IGpuMesh { }

/// <summary>A skinned figure uploaded to the device.</summary>
public interface IGpuFigure { }

/// <summary>Decodes an image stream into RGBA pixels, or null when it is not an image.</summary>
public delegate (byte[] Rgba, int W, int H)? TextureDecoder(Stream stream);

/// <summary>The device the 3D stage draws through; the player's Gpu implements it.</summary>
public interface IGpu
{
    IGpuMesh NewMesh(float[] cpu, bool dynamic = false, int bands = 0, MaterialLook? material = null);
    void UpdateMesh(IGpuMesh m, float[] cpu);
    void DropMesh(IGpuMesh m);
    void BeginTarget(IGpuTex target, in Atmosphere atm);
    void EndTarget();
    void Draw(IGpuMesh mesh, in Matrix4x4 mvp, float alpha = 1, IGpuTex? tex = null, bool twoSided = false, int first = 0, int count = -1);
    void DrawImmediate(float[] cpu, int floats, in Matrix4x4 mvp, float alpha = 1, IGpuTex? tex = null);
    void BeginFrame(in Atmosphere atm);
    void DrawVfx(float[] cpu, in Matrix4x4 viewProj, bool additive);
    IGpuFigure NewFigure(FigureData figure, IReadOnlyList<IGpuTex?> textures);
    void UpdateFigurePalette(IGpuFigure f, float[] palette);
    void UpdateFigureDyn(IGpuFigure f, float[] dyn, int verts);
    void DrawFigureDepth(IGpuFigure f, in Matrix4x4 mvp, float alpha, AppearanceEffect effect, FigureLight light);
    void DrawFigure(IGpuFigure f, in Matrix4x4 mvp, float alpha, AppearanceEffect effect, FigureLight light, bool depth = false, int first = 0, int count = -1);
    void DropFigure(IGpuFigure f);
    IGpuTex NewTexture(byte[] rgba, int w, int h, bool repeat, bool dynamic = false, bool linear = false);
    void UpdateTexture(IGpuTex t, byte[] rgba, int w, int h, bool? wrap = null);
    void DropTexture(IGpuTex t);
    void Lens(double near, double far, double fovDeg, double aspect);
}
