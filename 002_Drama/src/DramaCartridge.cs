/*
 * Holds the in-progress form of a compiled drama script and the finished cartridge built from it.
 * Ordered<T> is a string-keyed map that remembers first-insertion order, and CartridgeScript uses
 * it for every keyed collection, so output that walks these maps follows declaration order.
 * CartridgeScript records problems as line and message pairs instead of throwing, and it records
 * the first source line seen for paths and sites. DramaCartridge is the read-only result: it
 * bundles the cart and map JSON with the problem list and can render both as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Drama;

/// <summary>
/// Keys compare ordinally and are case-sensitive. Enumeration, Keys and Values all follow _order,
/// which holds each key once in the order it was first added.
/// </summary>
internal sealed class Ordered<T> : IEnumerable<KeyValuePair<string, T>> {
    private readonly Dictionary<string, T> _map =
        new(StringComparer.Ordinal);
    private readonly List<string> _order = new();

    public int Count => _order.Count;
    public IEnumerable<string> Keys => _order;
    public IEnumerable<T> Values => _order.Select(x => _map[x]);

    public T this[string key] {
        get => _map[key];
        set {
            // Only a new key is appended, so overwriting keeps the key's original position:
            // setting "b", "a", then "b" again enumerates b, a.
            if (!_map.ContainsKey(key))
                _order.Add(key);
            _map[key] = value;
        }
    }

    public bool ContainsKey(string key) =>
        _map.ContainsKey(key);

    public bool TryGetValue(string key, out T value) =>
        _map.TryGetValue(key, out value);

    /// <summary>
    /// Unlike the indexer, a missing key yields default instead of throwing, which is null for
    /// reference types and 0 for int.
    /// </summary>
    public T? Find(string key) =>
        _map.TryGetValue(key, out var value) ? value : default;

    public void Remove(string key) {
        // The order list is touched only when the key existed. Removing a key and adding it again
        // moves it to the end.
        if (_map.Remove(key))
            _order.Remove(key);
    }

    public IEnumerator<KeyValuePair<string, T>> GetEnumerator() =>
        _order.Select(x => new KeyValuePair<string, T>(x, _map[x])).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() =>
        GetEnumerator();
}

/// <summary>
/// A mutable accumulator for one script. Problems are appended to a list rather than thrown, so one
/// pass can gather every problem.
/// </summary>
internal sealed class CartridgeScript {
    public const int Schema = 4;
    public const int MapVersion = 1;

    public readonly Declarations Declared;
    public readonly Ordered<Entity> Cast = new();
    public readonly Ordered<Act> Builtins = new();
    public readonly HashSet<string> Roots = new(StringComparer.Ordinal);
    public readonly List<Cue> Cues = new();
    public readonly Ordered<OutcomeNode> Outcomes = new();
    public readonly Ordered<ArcNode> Arcs = new();
    public readonly Ordered<PassNode> Passes = new();
    public readonly Ordered<List<DramaLine>> Blocks = new();
    public readonly Ordered<int> BlockAt = new();
    /// <summary>
    /// A plain list rather than an Ordered map, so repeated fields are kept as separate entries,
    /// each with its own line, layer and replace flag.
    /// </summary>
    public readonly List<(string Field, JsonNode? Value, int Line,
        int Layer, bool Replace)>
        Game = new();
    public string Title = "";
    public readonly List<(int Line, string Message)> Problems = new();
    public readonly Ordered<int> Paths = new();
    public readonly Ordered<int> Sites = new();

    public CartridgeScript() {
        // Declarations is handed Problem as a delegate, so any problem it reports that way lands
        // in this script's Problems list.
        Declared = new Declarations(Problem);
    }

    public void Problem(int line, string message) =>
        Problems.Add((line, message));

    /// <summary>
    /// Gets or creates the entity. A line of 0 means unknown, so the first positive line fills At
    /// later: Member("x") then Member("x", 12) gives At 12, and a later Member("x", 30) keeps 12.
    /// </summary>
    public Entity Member(string id, int line = 0) {
        if (!Cast.TryGetValue(id, out var entity)) {
            entity = new Entity { Id = id, At = line };
            Cast[id] = entity;
        }
        if (entity.At == 0 && line > 0)
            entity.At = line;
        return entity;
    }

    public void Path(string path, int line,
        bool replace = false) {
        // Lines of 0 or below are never recorded. Otherwise the first line wins unless replace is
        // set: Path("p", 5) then Path("p", 9) keeps 5, while Path("p", 9, true) stores 9.
        if (line <= 0)
            return;
        if (replace || !Paths.ContainsKey(path))
            Paths[path] = line;
    }

    public void Site(string site, int line) {
        // Like Path but with no replace option: only the first positive line for a site is kept.
        if (line > 0 && !Sites.ContainsKey(site))
            Sites[site] = line;
    }

    public sealed class EffectArg {
        public JsonNode? Value;
        public bool Formula;
    }

    public sealed class EffectNode {
        public string Key = null!;
        public int Line;
        public JsonObject Subject = new();
        public string Verb = "";
        public List<EffectArg>
            Args = new();
    }

    public sealed class Act {
        public bool Prefab;
        public string Id = "";
        public int At;
        public JsonObject Map = new();
        public List<EffectNode>
            Effects = new();
        public Ordered<int>
            Lines = new();
    }

    public sealed class WhenNode {
        public int At;
        public string Id = "";
        public string Cond = "";
        public List<EffectNode>
            Effects = new();
    }

    public sealed class GoalStepNode {
        public int Line;
        public string Kind = "";
        public string A = "";
        public string B = "";
        public string Expr = "";
        public string Direction = "";
        public string Fallback = "";
    }

    public sealed class GoalNode {
        public int At;
        public string Id = "";
        public JsonObject Map = new();
        public List<GoalStepNode>
            Steps = new();
        public Ordered<int>
            Lines = new();
    }

    public sealed class ArcNode {
        public int At;
        public string Id = "";
        public JsonObject Map = new();
        public Ordered<int>
            Lines = new();
    }

    public sealed class OutcomeNode {
        public int At;
        public string Id = "";
        public JsonObject Map = new();
        public Ordered<int>
            Lines = new();
    }

    public sealed class PassNode {
        public int At;
        public string Id = "";
        public JsonObject Map = new();
        public Ordered<int>
            Lines = new();
    }

    public sealed class FieldNode {
        public string Key = "";
        public int Line;
        public JsonNode? Value;
        public bool Formula;
    }

    public sealed class DrawNode {
        public int At;
        public string Id = "";
        public string Kind = "";
        public List<FieldNode>
            Fields = new();
    }

    public sealed class SurfaceNode {
        public int At;
        public string Kind = "";
        public string Owner = "";
        public List<FieldNode>
            Fields = new();
        public List<DrawNode>
            Draws = new();
    }

    public sealed class Entity {
        public int At;
        public string Id = "";
        public Ordered<string>
            Fields = new();
        public Ordered<int>
            Lines = new();
        public Ordered<Act>
            Actions = new();
        public Ordered<Act>
            PrefabActions = new();
        public Ordered<GoalNode>
            Goals = new();
        public List<WhenNode>
            Whens = new();
        public List<PathNode>
            PrefabPaths = new();
        public List<PathNode>
            PersonaPaths = new();
        public Ordered<SurfaceNode>
            Surfaces = new();
    }

    public sealed class PathNode {
        public List<string> Parts = new();
        public int Line;
        public JsonNode? Value;

        /// <summary>
        /// Rebuilt from Parts on every read, so later changes to Parts show up here.
        /// </summary>
        public string Path =>
            DramaPaths.Dotted(Parts);
    }

    public sealed class Cue {
        public bool Bare;
        public int At;
        public string Id = "";
        public List<DramaLine> Lines = new();
        public
            Dictionary<string, List<DramaLine>>
            Tracks =
                new(StringComparer.Ordinal);
        public int Fold = -1;
    }
}

/// <summary>
/// The finished, read-only result. It carries the problem list alongside the outputs, so callers
/// check Succeeded rather than catching an exception.
/// </summary>
public sealed class DramaCartridge {
    public DramaCartridge(string id, string title,
        string start, JsonObject cart, JsonObject map,
        IReadOnlyList<DramaProblem> problems) {
        Id = id;
        Title = title;
        Start = start;
        Cart = cart;
        Map = map;
        Problems = problems;
    }

    public string Id { get; }
    public string Title { get; }
    public string Start { get; }
    public JsonObject Cart { get; }
    public JsonObject Map { get; }
    public IReadOnlyList<DramaProblem> Problems {
        get;
    }
    /// <summary>
    /// True only when the problem list is empty.
    /// </summary>
    public bool Succeeded =>
        Problems.Count == 0;

    public string Canonical() =>
        DramaJson.Canonical(Cart);

    /// <summary>
    /// Indents by two spaces and uses relaxed escaping, so characters such as non-ASCII letters,
    /// &lt;, &gt; and &amp; are written as-is. A trailing newline ends the text.
    /// </summary>
    public string CanonicalMap() =>
        Map.ToJsonString(new JsonSerializerOptions {
            WriteIndented = true,
            IndentSize = 2,
            Encoder = JavaScriptEncoder
                .UnsafeRelaxedJsonEscaping
        }) + "\n";
}
