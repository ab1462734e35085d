/*
 * Reads System.Text.Json nodes from cartridge JSON as strings, numbers, booleans and string lists.
 * Every property lookup goes through Get, which reports the requested key to the current JsonAudit
 * so that a later sweep treats it as known. The readers are lenient: numbers and booleans may also
 * arrive as strings, and missing or mistyped values come back as null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SceneMaker.Parsing;

public static class Nodes
{
    public static JsonObject Parse(string text)
    {
        // A top-level array, scalar or literal null fails the cast and is rejected. Parser errors
        // are rethrown as FormatException carrying the parser's message.
        try { return JsonNode.Parse(text) as JsonObject ?? throw new FormatException("cartridge must be a JSON object"); }
        catch (JsonException e) { throw new FormatException("bad cartridge JSON: " + e.Message); }
    }

    public static string? Scalar(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<string>(out var s)) return s;
        if (v.TryGetValue<bool>(out var b)) return b ? "true" : "false";
        // Values that are neither string nor bool are tried as double and printed in round-trip
        // form with invariant culture, so 1.5 gives "1.5". Objects and arrays give null.
        if (v.TryGetValue<double>(out var d)) return d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        return v.ToJsonString();
    }

    public static JsonNode? Get(JsonObject map, string key)
    {
        // Ledger hook always records the request, present or absent —
        // otherwise a declared-but-unread optional field would look like an
        // unknown one.
        JsonAudit.Current?.Key(map, key);
        // A key that is present with a JSON null value also returns null, the same as an absent
        // key.
        return map.TryGetPropertyValue(key, out var v) ? v : null;
    }

    public static JsonNode? Child(JsonNode? node, string key) =>
        node is JsonObject o ? Get(o, key) : null;

    public static string? Str(JsonObject map, string key) => Scalar(Get(map, key));

    public static double? Num(JsonObject? map, string key)
    {
        JsonNode? n = map == null ? null : Get(map, key);
        if (n is JsonValue v && v.TryGetValue<double>(out var d)) return d;
        var s = Scalar(n);
        // Falls back to parsing a string, so "2.5" yields 2.5 and "1e3" yields 1000. Unparsable
        // text, a missing key and a null map all yield null.
        return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    public static bool? Bool(JsonObject? map, string key)
    {
        JsonNode? n = map == null ? null : Get(map, key);
        if (n is JsonValue v && v.TryGetValue<bool>(out var b)) return b;
        // bool.TryParse ignores case, so the string "True" also counts as true.
        return bool.TryParse(Scalar(n), out var p) ? p : null;
    }

    public static IReadOnlyList<string> StrList(JsonNode? node)
    {
        var single = Scalar(node);
        // A lone scalar becomes a one-item list, so the number 3 gives ["3"]. Inside an array,
        // nested objects, arrays and nulls are skipped. Any other node gives an empty list.
        if (single != null) return new[] { single };
        var list = new List<string>();
        if (node is JsonArray arr) foreach (var c in arr) { var s = Scalar(c); if (s != null) list.Add(s); }
        return list;
    }
}
