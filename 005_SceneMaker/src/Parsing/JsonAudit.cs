/*
 * Tracks which JSON object fields the loader actually read and reports the rest as unknown. Begin
 * sets a thread-static current audit, which lets Nodes.Get record each requested key per object
 * without passing the audit around. Handled marks objects whose own fields are all accepted, and
 * Opaque marks whole subtrees to skip. After reading, Sweep walks the tree and adds an issue for
 * each unread field, with paths such as "a.b[0].c". Objects are tracked by reference identity.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SceneMaker.Parsing;

public sealed class JsonIssue
{
    public JsonIssue(string path, string message)
    {
        Path = path;
        Message = message;
    }

    public string Path { get; }
    public string Message { get; }
    public override string ToString() => Message + " at " + Path;
}

public sealed class JsonAudit : IDisposable
{
    /// <summary>
    /// ThreadStatic keeps audits on different threads apart; Begin overwrites any audit already
    /// active on this thread and does not restore it.
    /// </summary>
    [ThreadStatic] private static JsonAudit? _current;
    public static JsonAudit? Current => _current;

    public List<JsonIssue> Issues { get; } = new();
    private readonly Dictionary<JsonNode, HashSet<string>> _keys = new(JsonNodeIdentity.Instance);
    private readonly HashSet<JsonNode> _handled = new(JsonNodeIdentity.Instance);
    private readonly HashSet<JsonNode> _opaque = new(JsonNodeIdentity.Instance);

    public static JsonAudit Begin() => _current = new JsonAudit();
    /// <summary>
    /// Clears only while this audit is still current, so disposing a replaced audit leaves the
    /// newer one in place.
    /// </summary>
    public void Dispose() { if (_current == this) _current = null; }

    public void Key(JsonNode map, string key)
    {
        if (!_keys.TryGetValue(map, out var seen)) _keys[map] = seen = new(StringComparer.Ordinal);
        seen.Add(key);
    }
    public void Handled(JsonNode map) => _handled.Add(map);
    public void Opaque(JsonNode map) => _opaque.Add(map);
    /// <summary>
    /// The issue's path is the context string itself, not a JSON path.
    /// </summary>
    public void Unknown(string context, string key) => Issues.Add(new JsonIssue(context, "unknown " + context + " field '" + key + "'"));

    public void Sweep(JsonNode? root, string path = "")
    {
        if (root is null || _opaque.Contains(root)) return;
        if (root is JsonArray a)
        {
            int i = 0; foreach (var c in a) Sweep(c, path + "[" + i++ + "]");
            return;
        }
        if (root is not JsonObject o) return;
        // An object that was never read from and is not marked handled has no key set, so every
        // one of its fields is reported.
        bool handled = _handled.Contains(o); _keys.TryGetValue(o, out var want);
        foreach (var kv in o)
        {
            string p = path.Length == 0 ? kv.Key : path + "." + kv.Key;
            // Unknown fields are reported but not descended into. Accepted fields are swept
            // recursively, including fields inside handled objects.
            if (!handled && (want is null || !want.Contains(kv.Key))) Issues.Add(new JsonIssue(p, "unknown field '" + kv.Key + "'"));
            else Sweep(kv.Value, p);
        }
    }
}

public sealed class JsonNodeIdentity : IEqualityComparer<JsonNode>
{
    public static readonly JsonNodeIdentity Instance = new();
    public bool Equals(JsonNode? a, JsonNode? b) => ReferenceEquals(a, b);
    /// <summary>
    /// Pairs an identity hash with ReferenceEquals, so two objects with equal content are still
    /// audited separately.
    /// </summary>
    public int GetHashCode(JsonNode node) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(node);
}
