using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Drama;

/// <summary>
/// A JSON value that may be missing. Has is true even when the value is JSON null, so "null"
/// written on a line is a value and an empty column is not.
/// </summary>
internal readonly struct Val
{
    private Val(JsonNode? node)
    {
        Has = true;
        Node = node;
    }

    public bool Has { get; }
    public JsonNode? Node { get; }
    public static Val None => default;
    public static Val Of(JsonNode? node) => new(node);
}

/// <summary>
/// Readers of the argument column. A formula stays unevaluated as {"$expr": source} until the
/// compiler gives it a site and wraps it as {"$cel", "$site"}.
/// </summary>
internal static class DramaForms
{
    public static string Str(IReadOnlyList<DramaArg> args, int index = 0) => index < args.Count ? Str(args[index]) : "";

    public static string Str(DramaArg arg) => arg.Text;

    /// <summary>
    /// The whole column as one value: a leading "=" makes it a formula, one argument is read by
    /// its kind, several are joined into one string as written, and an empty column gives the
    /// line's text (a """ block), if any.
    /// </summary>
    public static Val Value(DramaLine line, Action<int, string> problem)
    {
        var args = line.Args;
        if (args.Count == 0) return line.Text.Length > 0 ? Val.Of(JsonValue.Create(line.Text)) : Val.None;
        if (Marker(args, 0)) return FormulaValue(args, line.Number, problem);
        return Val.Of(args.Count == 1 ? ArgValue(args[0]) : JsonValue.Create(Expression(args)));
    }

    /// <summary>
    /// A formula column. A bracketed list is split into one formula per item, nested lists
    /// included, so each slot of a point such as "= [x * 2, y]" gets its own site; any other
    /// formula stays whole.
    /// </summary>
    public static Val FormulaValue(IReadOnlyList<DramaArg> args, int line, Action<int, string> problem)
    {
        var source = FormulaExpr(args, line, problem);
        return source.Length == 0 ? Val.None : Val.Of(Formula(source));
    }

    /// <summary>
    /// The CEL source of the column after an optional leading "=", or "" when nothing follows.
    /// </summary>
    public static string FormulaExpr(IReadOnlyList<DramaArg> args, int line, Action<int, string> problem)
    {
        var rest = Marker(args, 0) ? args.Skip(1).ToList() : args;
        if (rest.Count > 0 && rest[0].Kind == DramaArgKind.Token && rest[0].Text.StartsWith("->", StringComparison.Ordinal)) problem(line, "formula values use '=' instead of '->'");
        return Expression(rest).Trim();
    }

    /// <summary>
    /// The arguments as written, one space apart: quoted strings keep their quotes and bracketed
    /// values come back as compact JSON.
    /// </summary>
    public static string Expression(IReadOnlyList<DramaArg> args) => string.Join(" ", args.Select(Written));

    public static JsonObject RawExpr(string source) => new() { ["$expr"] = source };

    /// <summary>
    /// Text of a formula or scalar: the source of {"$expr": ...}, a string as is, "" for a
    /// missing value, and anything else as compact JSON (5 gives "5", true gives "true").
    /// </summary>
    public static string Source(JsonNode? value) => value switch
    {
        null => "",
        JsonObject map when map["$expr"] is JsonValue raw && raw.TryGetValue<string>(out var source) => source,
        JsonValue scalar when scalar.TryGetValue<string>(out var text) => text,
        _ => value.ToJsonString(DramaJson.Compact),
    };

    /// <summary>
    /// One argument as a value: a token is coerced, a quoted string stays a string, a bracketed
    /// value is copied and an expression becomes a formula.
    /// </summary>
    public static JsonNode? ArgValue(DramaArg arg) => arg.Kind switch
    {
        DramaArgKind.Token => Coerce(arg.Text),
        DramaArgKind.Quoted => JsonValue.Create(arg.Text),
        DramaArgKind.Value => arg.Value?.DeepClone(),
        _ => RawExpr(arg.Text),
    };

    /// <summary>
    /// A bare word as its literal, by the same rules as a scalar inside a value: "true", "false",
    /// "null" and numbers are typed ("007" is not a number); anything else is a string.
    /// </summary>
    public static JsonNode? Coerce(string text)
    {
        var parsed = DramaValues.Parse(text, 0);
        return parsed.ErrorAt < 0 && parsed.End == text.Length && parsed.Value is not (JsonArray or JsonObject) ? parsed.Value : JsonValue.Create(text);
    }

    /// <summary>True when the argument at index is a bare "=".</summary>
    public static bool Marker(IReadOnlyList<DramaArg> args, int index) => index < args.Count && args[index].Kind == DramaArgKind.Token && args[index].Text == "=";

    /// <summary>Finds the first bracketed value in the column.</summary>
    public static bool HasBracket(IReadOnlyList<DramaArg> args, out JsonNode? value)
    {
        var bracket = args.FirstOrDefault(x => x.Kind == DramaArgKind.Value);
        value = bracket?.Value;
        return bracket != null;
    }

    /// <summary>A duration: a number with or without a trailing "s", e.g. "20s", "1.5" or "2S".</summary>
    public static bool Seconds(string text, out double seconds) => Number(text.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? text[..^1] : text, out seconds);

    /// <summary>The first argument that reads as a duration, or 0 when there is none.</summary>
    public static double SecondsOf(IEnumerable<DramaArg> args)
    {
        foreach (var arg in args) if (arg.Word is { } word && Seconds(word, out var seconds)) return seconds;
        return 0;
    }

    public static bool IsSeconds(DramaArg arg) => arg.Word is { } word && Seconds(word, out _);

    /// <summary>An invariant-culture number; NaN is refused, infinities are left to the caller.</summary>
    public static bool Number(string text, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value);

    /// <summary>Shortest invariant text that reads back as the same number, e.g. 0.5 gives "0.5".</summary>
    public static string Num(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// An entity or target reference. A "{{ ... }}" template is resolved at run time and stays as
    /// written; any other reference is an entity id.
    /// </summary>
    public static string Ref(string text) => text.Contains("{{", StringComparison.Ordinal) ? text : DramaIds.Slug(text, "x");

    /// <summary>Rounds to three decimals; -0 becomes 0 so the JSON never reads "-0".</summary>
    public static double Round3(double value)
    {
        var rounded = Math.Round(value, 3);
        return rounded == 0 ? 0 : rounded;
    }

    private static string Written(DramaArg arg) => arg.Kind switch
    {
        DramaArgKind.Quoted => "\"" + arg.Text + "\"",
        DramaArgKind.Value => arg.Value?.ToJsonString(DramaJson.Compact) ?? "null",
        _ => arg.Text,
    };

    private static JsonNode Formula(string source) => Items(source) is { } items ? new JsonArray([.. items.Select(Formula)]) : RawExpr(source);

    /// <summary>
    /// The top-level items of a source that is one bracketed list, e.g. "[a, f(b, c), [d]]" gives
    /// "a", "f(b, c)" and "[d]"; null when the source is anything else, such as "[a] + [b]".
    /// Commas inside brackets, parentheses and quotes do not split.
    /// </summary>
    private static List<string>? Items(string source)
    {
        if (!source.StartsWith('[')) return null;
        var items = new List<string>();
        var depth = 0;
        var quote = '\0';
        var start = 1;
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            if (quote != '\0')
            {
                if (c == '\\') i++;
                else if (c == quote) quote = '\0';
                continue;
            }
            if (c is '"' or '\'') quote = c;
            else if (c is '[' or '(' or '{') depth++;
            else if (c == ',' && depth == 1)
            {
                items.Add(source[start..i].Trim());
                start = i + 1;
            }
            else if (c is ']' or ')' or '}' && --depth == 0)
            {
                if (i != source.Length - 1) return null;
                // A trailing comma, or an empty list, leaves one empty item that is not an item.
                var last = source[start..i].Trim();
                if (last.Length > 0 || items.Count > 0) items.Add(last);
                return items.Where(x => x.Length > 0).ToList();
            }
        }
        return null;
    }
}
