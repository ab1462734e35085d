using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameRunner;

/// <summary>
/// The one character a compiled card cartridge defines: its entity id, its prefab and its persona
/// (null when it has no prompt).
/// </summary>
public sealed class CharacterCardProjection
{
    private readonly JsonObject _prefab;
    private readonly JsonObject? _persona;

    private CharacterCardProjection(string id, JsonObject prefab, JsonObject? persona)
    {
        Id = id;
        _prefab = prefab;
        _persona = persona;
    }

    public string Id { get; }

    /// <summary>The card's character; a cartridge that does not define exactly one prefab is a
    /// <see cref="FormatException"/>.</summary>
    public static CharacterCardProjection Read(JsonObject cart)
    {
        if (cart["prefabs"] is not JsonObject prefabs || prefabs.Count != 1)
            throw new FormatException($"a card defines exactly one entity, found {(cart["prefabs"] as JsonObject)?.Count ?? 0}");
        var (id, node) = prefabs.First();
        if (node is not JsonObject prefab) throw new FormatException($"entity '{id}' must be a map");
        return new CharacterCardProjection(id, prefab, (cart["personas"] as JsonObject)?[id] as JsonObject);
    }

    /// <summary>A value by dotted path from "prefab" or "persona", e.g. "prefab.state.verdict";
    /// null when any step is missing.</summary>
    public JsonNode? Field(string path)
    {
        var parts = path.Split('.');
        JsonNode? node = parts[0] switch { "prefab" => _prefab, "persona" => _persona, _ => null };
        foreach (var part in parts.Skip(1)) node = (node as JsonObject)?[part];
        return node;
    }
}
