using SceneMaker;
using SceneMaker.Geometry;

namespace World;

/// <summary>
/// The cartridge's spawnable stock: entity templates by prefab id, named materials, and the model
/// lookup that loads an asset by name.
/// </summary>
public sealed class PrefabTable(
    IReadOnlyDictionary<string, EntityDef> defs,
    IReadOnlyDictionary<string, MaterialDef> materials,
    Func<string, GltfModel?>? models)
{
    /// <summary>No prefabs, no materials and no models: the table of a bare world.</summary>
    public static PrefabTable Empty { get; } = new(
        new Dictionary<string, EntityDef>(StringComparer.Ordinal),
        new Dictionary<string, MaterialDef>(StringComparer.Ordinal), null);

    public IReadOnlyDictionary<string, EntityDef> Defs { get; } = defs;
    public IReadOnlyDictionary<string, MaterialDef> Materials { get; } = materials;
    public Func<string, GltfModel?>? Models { get; } = models;
}
