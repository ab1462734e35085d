using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameRunner;

/// <summary>
/// Points a lint finding's path back at the source line. The map is a JSON
/// document shaped as
/// { "format": 1,
///   "paths": { "&lt;cart path&gt;": { "file": "x.json5", "line": 12 }, ... },
///   "sites": { "&lt;finding path&gt;": { "file": "x.json5", "line": 7 }, ... } }
/// Paths the map does not cover are left as is.
/// </summary>
internal static class CartridgeSourceMap
{
    public static IReadOnlyList<LintFinding> Apply(string doc, string cart, IReadOnlyList<LintFinding> findings)
    {
        // An empty, unparsable or non-object map, or a malformed entry value, returns the findings
        // unchanged rather than failing the lint run.
        if (string.IsNullOrWhiteSpace(doc)) return findings;
        JsonObject? root;
        try { root = JsonNode.Parse(doc) as JsonObject; }
        catch { return findings; }
        if (root is null) return findings;

        Dictionary<string, At> paths, sites;
        try
        {
            paths = Read(root["paths"]);
            sites = Read(root["sites"]);
        }
        catch { return findings; }

        // Map files are relative to the cartridge's folder; a rooted file, or a cartridge path
        // with no folder, is used as given.
        var dir = Path.GetDirectoryName(cart) ?? "";
        var mapped = new List<LintFinding>(findings.Count);
        foreach (var finding in findings)
        {
            // The reported site wins over the authored source of the same
            // value.
            var at = Find(sites, finding.Path) ?? Find(paths, finding.Path);
            if (at is null)
            {
                mapped.Add(finding);
                continue;
            }
            // Combined paths use forward slashes on every platform, so "carts/x.json5" reads the
            // same everywhere.
            var file = Path.IsPathRooted(at.File) || dir.Length == 0 ? at.File : Path.Combine(dir, at.File).Replace(Path.DirectorySeparatorChar, '/');
            mapped.Add(new LintFinding(file, finding.Path, finding.Message, at.Line));
        }
        return mapped;
    }

    private static Dictionary<string, At> Read(JsonNode? node)
    {
        var map = new Dictionary<string, At>(StringComparer.Ordinal);
        if (node is not JsonObject o) return map;
        foreach (var entry in o)
            if (entry.Value is JsonObject a)
            {
                var file = a["file"]?.GetValue<string>() ?? "";
                var line = a["line"]?.GetValue<int>() ?? 0;
                // Entries without a file or with a line below 1 are dropped; keys are normalized
                // here so lookups match either path style.
                if (file.Length > 0 && line > 0) map[Normalize(entry.Key)] = new At(file, line);
            }
        return map;
    }

    private static At? Find(IReadOnlyDictionary<string, At> map, string path)
    {
        path = Normalize(path);
        if (map.TryGetValue(path, out var exact)) return exact;
        // A path deeper than anything mapped belongs to its nearest mapped
        // ancestor.
        At? best = null;
        var len = 0;
        foreach (var entry in map)
            if (path.StartsWith(entry.Key + ".", StringComparison.Ordinal) && entry.Key.Length > len)
            {
                best = entry.Value;
                len = entry.Key.Length;
            }
        return best;
    }

    /// <summary>Cart paths use "a.b[0].c"; node paths use "a.b.0.c".</summary>
    private static string Normalize(string path)
        => path.Replace("[", ".").Replace("]", "");

    /// <summary>
    /// Line is 1-based; Read never stores a value below 1.
    /// </summary>
    private sealed record At(string File, int Line);
}
