/*
 * Small JSON and hashing helpers. Json.Write runs a caller's Utf8JsonWriter code over an in-memory
 * stream and returns the result as a string. JsonRead reads one typed property of an object
 * element and gives null, not an exception, when the element is not an object, the property is
 * absent, or the value has the wrong kind. Hashing gives SHA-256 as lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalkyLlm.Internal;

public static class Json
{
    /// <summary>Runs the writer over a buffer and returns the UTF-8 text it wrote.</summary>
    public static string Write(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        // The inner using disposes, and so flushes, the writer before the stream is copied;
        // reading the stream inside that block could miss bytes the writer still holds.
        using (var writer = new Utf8JsonWriter(stream))
            write(writer);
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}

/// <summary>Reads one property; a missing property or one of another JSON kind gives null.</summary>
public static class JsonRead
{
    public static string? StringProperty(JsonElement element, string name)
        => Property(element, name, JsonValueKind.String) is { } value ? value.GetString() : null;

    public static int? IntProperty(JsonElement element, string name)
        => Property(element, name, JsonValueKind.Number) is { } value && value.TryGetInt32(out var number) ? number : null;

    public static long? LongProperty(JsonElement element, string name)
        => Property(element, name, JsonValueKind.Number) is { } value && value.TryGetInt64(out var number) ? number : null;

    public static double? DoubleProperty(JsonElement element, string name)
        => Property(element, name, JsonValueKind.Number) is { } value ? value.GetDouble() : null;

    /// <summary>
    /// This does not go through Property because a JSON boolean has two value kinds, True and
    /// False, not one.
    /// </summary>
    public static bool? BoolProperty(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
           value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;

    /// <summary>
    /// The object check comes first because TryGetProperty throws on arrays, strings and other
    /// non-objects.
    /// </summary>
    private static JsonElement? Property(JsonElement element, string name, JsonValueKind kind)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == kind
            ? value : null;
}

public static class Hashing
{
    /// <summary>Lowercase hex SHA-256 of the UTF-8 text (64 characters).</summary>
    public static string Sha256Hex(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
