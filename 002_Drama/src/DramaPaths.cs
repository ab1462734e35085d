using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Drama;

/// <summary>
/// Dotted field paths such as "transform.position", held as their list of segments.
/// </summary>
internal static class DramaPaths
{
    /// <summary>
    /// Keys join segments with a character no authored path holds, so the segment "a.b" of a
    /// quoted map key never matches the two segments a and b.
    /// </summary>
    private const char Separator = '\u001f';

    /// <summary>Empty segments are kept, so "a..b" has three parts and can be rejected.</summary>
    public static List<string> Parts(string path) => [.. path.Split('.')];

    public static string Dotted(IEnumerable<string> parts) => string.Join(".", parts);

    public static string Key(IReadOnlyList<string> parts) => string.Join(Separator, parts);

    /// <summary>True when key lies strictly below ancestor; a key is not under itself.</summary>
    public static bool Under(string key, string ancestor) => key.StartsWith(ancestor + Separator, StringComparison.Ordinal);

    /// <summary>
    /// Writes a copy of value at the path, creating maps on the way; a non-map met on the way is
    /// replaced by a map.
    /// </summary>
    public static void Assign(JsonObject target, IReadOnlyList<string> parts, JsonNode? value)
    {
        var node = target;
        for (var i = 0; i < parts.Count - 1; i++)
        {
            if (node[parts[i]] is not JsonObject child)
            {
                child = new JsonObject();
                node[parts[i]] = child;
            }
            node = child;
        }
        node[parts[^1]] = value?.DeepClone();
    }

    /// <summary>
    /// The leaves of a nested value, each with its full path. Maps are walked key by key; lists,
    /// scalars, empty maps and {"$expr": ...} formulas are leaves. For example, a at
    /// { b: 1, c: { d: [2] } } gives a.b = 1 and a.c.d = [2].
    /// </summary>
    public static IEnumerable<(List<string> Parts, JsonNode? Value)> Flatten(List<string> parts, JsonNode? value)
    {
        if (value is not JsonObject map || map.Count == 0 || map.ContainsKey("$expr"))
        {
            yield return ([.. parts], value);
            yield break;
        }
        foreach (var pair in map)
            foreach (var leaf in Flatten([.. parts, pair.Key], pair.Value)) yield return leaf;
    }
}
