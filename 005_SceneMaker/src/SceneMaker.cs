/*
 * Immutable scene-description types: fog with a color and near/far distances, a sky, entities that
 * form a tree through Children, and transforms. Each constructor only stores its arguments in
 * get-only properties, with no validation, so lists and dictionaries passed in are kept as the
 * same references rather than copies.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace SceneMaker;

public sealed class FogDef
{
    public FogDef(ColorDef color, double near, double far)
    {
        Color = color;
        Near = near;
        Far = far;
    }

    public ColorDef Color { get; }

    public double Near { get; }

    public double Far { get; }
}

public sealed class SkyDef
{
    /// <summary>
    /// Every color parameter must be supplied whatever the kind, while texture and faces may be
    /// null; nothing checks that they match Kind.
    /// </summary>
    public SkyDef(SkyKind kind, ColorDef color, ColorDef top, ColorDef bottom,
                  string? texture, IReadOnlyDictionary<string, string>? faces)
    {
        Kind = kind;
        Color = color;
        Top = top;
        Bottom = bottom;
        Texture = texture;
        Faces = faces;
    }

    public SkyKind Kind { get; }

    public ColorDef Color { get; }

    public ColorDef Top { get; }

    public ColorDef Bottom { get; }

    public string? Texture { get; }

    public IReadOnlyDictionary<string, string>? Faces { get; }
}

public sealed class EntityDef
{
    /// <summary>
    /// Geometry, material, light, camera and collider are each optional, so an entity can be a bare
    /// grouping node; billboard falls back to BillboardMode.None when omitted.
    /// </summary>
    public EntityDef(
        string id,
        TransformDef transform,
        GeometryDef? geometry,
        MaterialSlot? material,
        LightDef? light,
        CameraDef? camera,
        ColliderDef? collider,
        IReadOnlyList<EntityDef> children,
        IReadOnlyDictionary<string, SceneValue> components,
        IReadOnlyList<string> tags,
        BillboardMode billboard = BillboardMode.None)
    {
        Id = id;
        Transform = transform;
        Geometry = geometry;
        Material = material;
        Light = light;
        Camera = camera;
        Collider = collider;
        Children = children;
        Components = components;
        Tags = tags;
        Billboard = billboard;
    }

    public string Id { get; }

    public TransformDef Transform { get; }

    public GeometryDef? Geometry { get; }

    public MaterialSlot? Material { get; }

    public LightDef? Light { get; }

    public CameraDef? Camera { get; }

    public ColliderDef? Collider { get; }

    public IReadOnlyList<EntityDef> Children { get; }

    public IReadOnlyDictionary<string, SceneValue> Components { get; }

    public IReadOnlyList<string> Tags { get; }

    public BillboardMode Billboard { get; }
}

public sealed class TransformDef
{
    /// <summary>
    /// Chains to the four-argument constructor with Vec3.Zero, so transforms built this way have no
    /// angular velocity.
    /// </summary>
    public TransformDef(Vec3 position, Vec3 rotation, Vec3 scale)
        : this(position, rotation, scale, Vec3.Zero)
    {
    }

    public TransformDef(Vec3 position, Vec3 rotation, Vec3 scale, Vec3 angularVelocity)
    {
        Position = position;
        Rotation = rotation;
        Scale = scale;
        AngularVelocity = angularVelocity;
    }

    public Vec3 Position { get; }

    public Vec3 Rotation { get; }

    public Vec3 Scale { get; }

    public Vec3 AngularVelocity { get; }

    /// <summary>
    /// A new instance is built on every access, with zero position and rotation, unit scale and no
    /// angular velocity.
    /// </summary>
    public static TransformDef Identity =>
        new TransformDef(Vec3.Zero, Vec3.Zero, Vec3.One, Vec3.Zero);
}
