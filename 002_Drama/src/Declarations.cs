using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Drama;

/// <summary>
/// The layered store of cartridge fields. Game and Voice lines are set leaf by leaf, with the
/// line and layer that declared them; sections the compiler builds from declarations (cues,
/// prefabs, personas...) are added whole. Materialize then gives the cartridge object.
/// </summary>
internal sealed class Declarations
{
    private sealed class Field
    {
        public List<string> Parts = [];
        public JsonNode? Value;
        public int Line;
        public int Layer;
    }

    private readonly Action<int, string> _problem;
    /// <summary>Leaves in first-declaration order; an override keeps its leaf's place.</summary>
    private readonly List<Field> _fields = [];
    private readonly List<(List<string> Parts, JsonNode Node)> _computed = [];

    public Declarations(Action<int, string> problem)
    {
        _problem = problem;
    }

    /// <summary>
    /// Every leaf is checked before any is written, so a rejected line writes nothing. Without
    /// replace a leaf may not meet an earlier one at the same path or above or below it; with
    /// replace each leaf must exist already, declared in a lower layer.
    /// </summary>
    public void Set(string path, JsonNode? value, int line, int layer, bool replace)
    {
        var leaves = DramaPaths.Flatten(DramaPaths.Parts(path), value).ToList();
        foreach (var (parts, _) in leaves)
        {
            var key = DramaPaths.Key(parts);
            if (replace)
            {
                var prior = _fields.FirstOrDefault(x => DramaPaths.Key(x.Parts) == key);
                if (prior == null) { _problem(line, "Override has no declaration named '" + DramaPaths.Dotted(parts) + "'"); return; }
                if (prior.Layer >= layer) { _problem(line, DramaGrammar.LowerLayer); return; }
                continue;
            }
            var conflict = _fields.FirstOrDefault(x => Meets(DramaPaths.Key(x.Parts), key));
            if (conflict == null) continue;
            _problem(line, DramaPaths.Key(conflict.Parts) == key
                ? $"'{DramaPaths.Dotted(parts)}' is already declared on line {conflict.Line}"
                : $"'{DramaPaths.Dotted(parts)}' conflicts with line {conflict.Line} ('{DramaPaths.Dotted(conflict.Parts)}')");
            return;
        }
        foreach (var (parts, node) in leaves)
        {
            var key = DramaPaths.Key(parts);
            var field = new Field { Parts = parts, Value = node?.DeepClone(), Line = line, Layer = layer };
            var index = _fields.FindIndex(x => DramaPaths.Key(x.Parts) == key);
            if (index < 0) _fields.Add(field); else _fields[index] = field;
        }
    }

    /// <summary>
    /// Adds a compiled section. A declared field at, above or below its path would be overwritten
    /// by it or overwrite it, so that field is reported on its own line and dropped.
    /// </summary>
    public void Computed(string path, JsonNode node)
    {
        var parts = DramaPaths.Parts(path);
        var key = DramaPaths.Key(parts);
        foreach (var field in _fields.Where(x => Meets(DramaPaths.Key(x.Parts), key)).ToList())
        {
            _problem(field.Line, $"'{DramaPaths.Dotted(field.Parts)}' is compiled from declarations and cannot be set as a field");
            _fields.Remove(field);
        }
        _computed.Add((parts, node));
    }

    /// <summary>A new object each call: declared leaves first, then compiled sections.</summary>
    public JsonObject Materialize()
    {
        var result = new JsonObject();
        foreach (var field in _fields) DramaPaths.Assign(result, field.Parts, field.Value);
        foreach (var (parts, node) in _computed) DramaPaths.Assign(result, parts, node);
        return result;
    }

    private static bool Meets(string key, string other) => key == other || DramaPaths.Under(key, other) || DramaPaths.Under(other, key);
}
