/*
 * Coerces CelValues for the evaluator and for template output: ToBoolean decides conditions,
 * ToNumber feeds arithmetic and ordering, and ToDisplayString renders an interpolated value.
 * Strings are judged by their trimmed lowercase text, so " No " is false while "abc" is true, and
 * NaN is false. A list or map counts as its element count for both truthiness and number, so [4,
 * 5] becomes 2. Maps display as JSON through ToJson and Quote, while a list displays as its items
 * joined by commas without brackets.
 */
using System.Globalization;

namespace Cel;

/// Truthiness and number coercion. Deliberately close to TS rather than .NET's
/// `bool` / `Convert` so locale-dependent parsing can't turn "10,2" into 102.
public static class Cast
{
    // Case-insensitive.
    public static bool ToBoolean(CelValue value) => value.Kind switch
    {
        CelKind.Null => false,
        CelKind.Bool => value.Bool,
        CelKind.Number => value.Number != 0 && !double.IsNaN(value.Number),
        CelKind.String => value.String.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "1" => true,
            "false" or "no" or "0" or "" => false,
            _ => true,
        },
        CelKind.List => value.List.Count > 0,
        CelKind.Map => value.Map.Count > 0,
        _ => false,
    };

    /// <summary>
    /// A string that fails invariant parsing, or names no finite number, becomes 0, never an
    /// exception: "10,2" is rejected because the Float style allows no thousands separator.
    /// </summary>
    public static double ToNumber(CelValue value) => value.Kind switch
    {
        CelKind.Number => value.Number,
        CelKind.Bool => value.Bool ? 1 : 0,
        CelKind.String => double.TryParse(value.String.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) ? n : 0,
        CelKind.List => value.List.Count,
        CelKind.Map => value.Map.Count,
        _ => 0,
    };

    /// How a value appears when a template interpolates it.
    public static string ToDisplayString(CelValue value) => value.Kind switch
    {
        CelKind.String => value.String,
        CelKind.Number => value.Number.ToString("R", CultureInfo.InvariantCulture),
        CelKind.Bool => value.Bool ? "true" : "false",
        CelKind.Null => string.Empty,
        CelKind.List => string.Join(",", value.List.Select(ToDisplayString)),
        CelKind.Map => ToJson(value),
        _ => string.Empty,
    };

    /// <summary>
    /// Unlike ToDisplayString, this quotes strings at every depth, so a map with a = "x" and b =
    /// [1, 2] renders as {"a":"x","b":[1,2]}; null becomes the word null rather than empty text.
    /// </summary>
    private static string ToJson(CelValue value) => value.Kind switch
    {
        CelKind.Null => "null",
        CelKind.Number => value.Number.ToString("R", CultureInfo.InvariantCulture),
        CelKind.Bool => value.Bool ? "true" : "false",
        CelKind.String => Quote(value.String),
        CelKind.List => "[" + string.Join(",", value.List.Select(ToJson)) + "]",
        CelKind.Map => "{" + string.Join(",", value.Map.Select(pair => Quote(pair.Key) + ":" + ToJson(pair.Value))) + "}",
        _ => "null",
    };

    /// <summary>
    /// Escapes only backslash, double quote, newline, carriage return and tab, copying every other
    /// character as is, so the text a"b comes out as "a\"b".
    /// </summary>
    private static string Quote(string value)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '\\': builder.Append("\\\\"); break;
                case '"': builder.Append("\\\""); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default: builder.Append(c); break;
            }
        }
        builder.Append('"');
        return builder.ToString();
    }
}
