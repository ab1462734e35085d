/*
 * Expands short property paths and positional array values from Drama scripts into full scene JSON
 * paths and objects. Leaves takes one path and value, or, when the path is empty, every entry of
 * an object value, and passes each pair through Expand. Expand applies aliases, adds a geometry
 * prefix for geometry kinds, and turns arrays into named fields using a slot table built once from
 * SceneJson. Structural is a separate test on path segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using SceneMaker.Parsing;

namespace Drama;

internal static class DramaShorthand
{
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["pos"] = "transform.position", ["rot"] = "transform.rotation", ["scale"] = "transform.scale",
    };
    private static Dictionary<string, IReadOnlyList<string>> Build()
    {
        var slots = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal) { ["camera"] = SceneJson.CameraSlots };
        foreach (var pair in SceneJson.GeometrySlots) slots["geometry." + pair.Key] = pair.Value;
        return slots;
    }
    /// <summary>
    /// An empty path marks a node block whose object value supplies its own keys; a non-object
    /// value then yields nothing.
    /// </summary>
    public static bool Node(string path) => path.Length == 0;
    public static IEnumerable<(string Path, JsonNode? Value)> Leaves(string path, JsonNode? value)
    {
        if (!Node(path)) { yield return Expand(path, value); yield break; }
        if (value is not JsonObject node) yield break;
        foreach (var leaf in node.ToList()) yield return Expand(leaf.Key, leaf.Value);
    }
    private static (string Path, JsonNode? Value) Expand(string path, JsonNode? value)
    {
        var parts = DramaPaths.Parts(path);
        if (Aliases.TryGetValue(parts[0], out var replacement))
        {
            parts = [.. DramaPaths.Parts(replacement).Concat(parts.Skip(1))];
        }
        // A first segment naming a geometry kind gets a "geometry" prefix in front of it, except
        // mesh, extrude and lathe, which keep their own top-level path.
        if (SceneJson.GeometryKinds.Contains(parts[0]) && parts[0] is not ("mesh" or "extrude" or "lathe")) parts.Insert(0, "geometry");
        var expanded = DramaPaths.Dotted(parts);
        if (value is not JsonArray vector) return (expanded, value);
        // Arrays on slotted paths become objects whose keys are the slot names matched by
        // position.
        if (Slots.TryGetValue(expanded, out var fields)) return (expanded, Vector(vector, fields));
        // A three-element collider array becomes a box collider with that array as its size.
        if (expanded == "collider" && vector.Count == 3) return (expanded, new JsonObject { ["kind"] = "box", ["size"] = vector.DeepClone() });
        return (expanded, value);
    }
    private static JsonNode Vector(JsonArray list, IReadOnlyList<string> names)
    {
        var result = new JsonObject();
        // Extra elements or extra names are dropped. Elements are deep-cloned because a JsonNode
        // can belong to only one parent.
        for (var i = 0; i < list.Count && i < names.Count; i++) result[names[i]] = list[i]?.DeepClone();
        return result;
    }
    public static bool Structural(IReadOnlyList<string> segments)
    {
        var lower = segments.Select(x => x.ToLowerInvariant()).ToList();
        // Checks in any case: true when any segment is children, actions or goals, or the first is
        // hud, canvas, draw or passes. An empty list gives false.
        return lower.Contains("children") || lower.Contains("actions") || lower.Contains("goals") || new[] { "hud", "canvas", "draw", "passes" }.Contains(lower.FirstOrDefault() ?? "");
    }
    private static readonly Dictionary<string, IReadOnlyList<string>> Slots = Build();
}
