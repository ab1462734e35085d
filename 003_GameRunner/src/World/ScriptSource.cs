using System.Globalization;
using SceneMaker;

namespace World;

/// <summary>
/// The source text of a scripted cartridge value. A formula travels as <c>{"$cel": source}</c>, a
/// template as <c>{"$template": source}</c>, and a plain scalar as itself.
/// </summary>
public static class ScriptSource
{
    /// <summary>The value's source: a formula's or template's text, a string as written, a number
    /// or boolean as its literal; anything else gives the fallback.</summary>
    public static string Text(SceneValue value, string fallback = "")
    {
        if (TryCel(value, out var cel)) return cel!;
        if (TryTemplate(value, out var template)) return template!;
        return Scalar(value) ?? fallback;
    }

    /// <summary>The value as template text: a formula becomes one <c>{{…}}</c> interpolation, a
    /// template stays as written, and a scalar is literal text.</summary>
    public static string Template(SceneValue value)
    {
        if (TryCel(value, out var cel)) return "{{" + cel + "}}";
        if (TryTemplate(value, out var template)) return template!;
        return Scalar(value) ?? "";
    }

    /// <summary>Whether the value is a formula, and its source.</summary>
    public static bool TryCel(SceneValue value, out string? cel) => TryWrapped(value, "$cel", out cel);

    private static bool TryTemplate(SceneValue value, out string? template) => TryWrapped(value, "$template", out template);

    private static bool TryWrapped(SceneValue value, string key, out string? source)
    {
        source = value.Kind == SceneValueKind.Map && value.AsMap.TryGetValue(key, out var inner)
            && inner.Kind == SceneValueKind.String ? inner.AsString : null;
        return source != null;
    }

    private static string? Scalar(SceneValue value) => value.Kind switch
    {
        SceneValueKind.String => value.AsString,
        SceneValueKind.Number => value.AsNumber.ToString("R", CultureInfo.InvariantCulture),
        SceneValueKind.Bool => value.AsBool ? "true" : "false",
        _ => null,
    };
}
