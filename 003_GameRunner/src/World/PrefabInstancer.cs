using SceneMaker;

namespace World;

/// <summary>Turns placed prefab records into the geometry a stage view draws.</summary>
public static class PrefabInstancer
{
    /// <summary>Prefabs every world knows without a cartridge entry: "empty", a bare entity to
    /// place, watch or attach to.</summary>
    private static readonly HashSet<string> Builtins = new(StringComparer.Ordinal) { "empty" };

    public static bool IsBuiltin(string prefab) => Builtins.Contains(prefab);

    /// <summary>
    /// A placed record's prefab tree compiled where the world put it: the root under the instance
    /// id at its entity's transform, in its parent's frame now, its children as the prefab declares
    /// them. A root with no geometry of its own shows its body's model; a builtin or unknown prefab
    /// compiles to a bare root.
    /// </summary>
    public static CompiledSubtree Compile(World world, SpawnRecord record)
    {
        var def = world.Prefabs.Defs.GetValueOrDefault(record.Prefab);
        var id = record.Id is { Length: > 0 } given ? given : def?.Id ?? record.Prefab;
        var entity = world.Get(id);
        var transform = entity == null ? def?.Transform ?? TransformDef.Identity
            : new TransformDef(entity.Position, entity.Rotation, entity.Scale, entity.AngularVelocity);
        var geometry = def?.Geometry ?? (entity is { Body.Length: > 0 } body
            ? new GeometryDef(GeometryKind.Model, new Dictionary<string, SceneValue>(StringComparer.Ordinal) { ["asset"] = SceneValue.String(body.Body) })
            : null);
        var root = new EntityDef(id, transform, geometry, def?.Material, def?.Light, def?.Camera, def?.Collider,
            def?.Children ?? [], def?.Components ?? new Dictionary<string, SceneValue>(StringComparer.Ordinal), def?.Tags ?? [],
            def?.Billboard ?? BillboardMode.None);
        var placement = entity?.ParentId is { } parentId && world.Get(parentId) is { } parent
            ? Mat4.FromTransform(new TransformDef(world.WorldPosition(parent), world.WorldRotationAt(parent, world.Time), parent.Scale))
            : Mat4.Identity;
        return SceneCompiler.CompileSubtree(root, placement, world.Prefabs.Materials, world.Prefabs.Models!);
    }
}
