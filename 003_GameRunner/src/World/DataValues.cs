using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using SceneMaker;
using SceneMaker.Parsing;

namespace World;

/// <summary>
/// Plain data carried by events and task results: null, booleans, finite numbers, strings, lists
/// and maps, written as compact JSON.
/// </summary>
public static class DataValues
{
    private static readonly JsonWriterOptions Writing = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Compact JSON; map entries keep their order.</summary>
    public static string Encode(SceneValue value)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, Writing)) Write(writer, value);
        return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>The value a JSON text encodes; text that is not JSON is a
    /// <see cref="FormatException"/>.</summary>
    public static SceneValue Decode(string text)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(text); }
        catch (JsonException error) { throw new FormatException("data value is not JSON: " + error.Message, error); }
        return node == null ? SceneValue.Null() : SceneJson.Value(node);
    }

    /// <summary>Refuses what is not plain data: a number that is not finite, or a formula or
    /// template wrapper, which would run as a script where the data is read.</summary>
    public static void Validate(SceneValue value)
    {
        switch (value.Kind)
        {
            case SceneValueKind.Number when !double.IsFinite(value.AsNumber):
                throw new FormatException("data value holds a number that is not finite");
            case SceneValueKind.List:
                foreach (var item in value.AsList) Validate(item);
                break;
            case SceneValueKind.Map:
                if (value.AsMap.ContainsKey("$cel") || value.AsMap.ContainsKey("$template"))
                    throw new FormatException("data value holds a script");
                foreach (var item in value.AsMap.Values) Validate(item);
                break;
        }
    }

    /// <summary>The value as a person reads it: a string as itself, null as nothing, a number or
    /// boolean as its literal, a list or map as its JSON.</summary>
    public static string Text(SceneValue value) => value.Kind switch
    {
        SceneValueKind.String => value.AsString,
        SceneValueKind.Null => "",
        SceneValueKind.Number => value.AsNumber.ToString("R", CultureInfo.InvariantCulture),
        SceneValueKind.Bool => value.AsBool ? "true" : "false",
        _ => Encode(value),
    };

    /// <summary>The entity a value names: a string id, or the id of an <c>{id, name}</c> reference;
    /// empty for anything else.</summary>
    public static string EntityId(SceneValue value) => value.Kind switch
    {
        SceneValueKind.String => value.AsString,
        SceneValueKind.Map when value.AsMap.TryGetValue("id", out var id) && id.Kind == SceneValueKind.String => id.AsString,
        _ => "",
    };

    private static void Write(Utf8JsonWriter writer, SceneValue value)
    {
        switch (value.Kind)
        {
            case SceneValueKind.Null: writer.WriteNullValue(); break;
            case SceneValueKind.String: writer.WriteStringValue(value.AsString); break;
            case SceneValueKind.Number: writer.WriteNumberValue(value.AsNumber); break;
            case SceneValueKind.Bool: writer.WriteBooleanValue(value.AsBool); break;
            case SceneValueKind.List:
                writer.WriteStartArray();
                foreach (var item in value.AsList) Write(writer, item);
                writer.WriteEndArray();
                break;
            case SceneValueKind.Map:
                writer.WriteStartObject();
                foreach (var (key, item) in value.AsMap)
                {
                    writer.WritePropertyName(key);
                    Write(writer, item);
                }
                writer.WriteEndObject();
                break;
        }
    }
}
