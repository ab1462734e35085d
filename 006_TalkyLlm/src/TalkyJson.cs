/*
 * Converts the client's request records to JSON strings and parses server responses back into
 * result records. Each writer passes a callback to Json.Write that fills a Utf8JsonWriter with a
 * fixed set of properties in a fixed order. Missing strings are written as explicit nulls, while
 * missing numbers are left out altogether. Readers load the body into a JsonDocument, pull fields
 * through JsonRead, and use defaults for anything absent. Caller-supplied JSON text, the input
 * payload and the response schema, is parsed and embedded as real JSON values rather than as
 * escaped strings.
 */
using System.Text.Json;
using TalkyLlm.Internal;

namespace TalkyLlm;

public static class TalkyJson
{
    /// <summary>
    /// Every key except the optional numbers is always present. messages, input, reasoning and
    /// context may be null, while params and metadata are always objects.
    /// </summary>
    public static string WriteGenerateRequest(TalkyGenerateRequest request) => Json.Write(writer =>
    {
        writer.WriteStartObject();
        writer.WriteNumber("version", request.Version);
        WriteStringOrNull(writer, "request_id", request.RequestId);
        writer.WriteString("surface", request.Surface);
        WriteStringOrNull(writer, "model", request.Model);
        WriteStringOrNull(writer, "assistant", request.Assistant);
        WriteStringOrNull(writer, "prompt", request.Prompt);
        WriteStringOrNull(writer, "voice", request.Voice);
        WriteStringOrNull(writer, "format", request.Format);
        WriteNullableNumber(writer, "speed", request.Speed);
        WriteStringOrNull(writer, "lang", request.Lang);
        WriteMessagesOrNull(writer, request.Messages);
        // InputJson must be valid JSON. It is parsed and copied into the output, so bad text makes
        // JsonDocument.Parse throw while the request is being written.
        WriteInput(writer, request.InputJson);
        WriteReasoning(writer, request.Reasoning);
        WriteParams(writer, request.Params);
        WriteMetadata(writer, request.Metadata);
        WriteContext(writer, request.Context);
        writer.WriteEndObject();
    });

    public static string WriteInstallRequest(TalkyInstallRequest request) => Json.Write(writer =>
    {
        writer.WriteStartObject();
        writer.WriteNumber("version", request.Version);
        WriteStringOrNull(writer, "request_id", request.RequestId);
        WriteContext(writer, request.Context);
        WriteMetadata(writer, request.Metadata);
        writer.WriteEndObject();
    });

    /// <summary>
    /// Missing fields take defaults rather than null: version 1, empty strings, and created false.
    /// A body that is not valid JSON throws from Parse.
    /// </summary>
    public static TalkyInstallResult ReadInstallResult(string responseBody)
    {
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        var version = JsonRead.IntProperty(root, "version") ?? 1;
        var requestId = JsonRead.StringProperty(root, "request_id") ?? string.Empty;
        var playerId = JsonRead.StringProperty(root, "player_id") ?? string.Empty;
        var playerToken = JsonRead.StringProperty(root, "player_token") ?? string.Empty;
        var created = JsonRead.BoolProperty(root, "created") ?? false;
        return new(version, requestId, playerId, playerToken, created);
    }

    public static TalkyBillingStatus ReadBillingStatus(string responseBody)
    {
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        var reserved = JsonRead.LongProperty(root, "reserved_micros_usd") ?? 0;
        var available = JsonRead.LongProperty(root, "available_micros_usd") ?? 0;
        // Amounts are micro-dollars. When credit is missing, it is the sum of the other two, so
        // reserved 250000 and available 750000 give credit 1000000. Missing reserved or available
        // values count as 0.
        var credit = JsonRead.LongProperty(root, "credit_micros_usd") ?? available + reserved;
        var sponsored = JsonRead.BoolProperty(root, "sponsored") ?? false;
        return new(credit, reserved, available, sponsored);
    }

    public static string WritePortalSessionRequest(TalkyPortalSessionRequest request) => Json.Write(writer =>
    {
        writer.WriteStartObject();
        writer.WriteNumber("version", request.Version);
        WriteContext(writer, request.Context);
        WriteStringOrNull(writer, "title", request.Title);
        WriteStringOrNull(writer, "accent", request.Accent);
        WriteStringOrNull(writer, "default_sku", request.DefaultSku);
        WriteStringOrNull(writer, "return_url", request.ReturnUrl);
        writer.WriteEndObject();
    });

    public static TalkyPortalSessionResult ReadPortalSessionResult(string responseBody)
    {
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        var status = JsonRead.StringProperty(root, "status") ?? string.Empty;
        // Unlike status, which defaults to an empty string, portal_url stays null when absent, so
        // callers can tell that no URL came back. expires_at defaults to 0.
        var portalUrl = JsonRead.StringProperty(root, "portal_url");
        var expiresAt = JsonRead.LongProperty(root, "expires_at") ?? 0;
        return new(status, portalUrl, expiresAt);
    }

    public static string WritePlayerSessionRequest(TalkyPlayerSessionRequest request) => Json.Write(writer =>
    {
        writer.WriteStartObject();
        // The player session request holds only the audience. It has no version or context.
        writer.WriteString("audience", request.Audience);
        writer.WriteEndObject();
    });

    public static TalkyPlayerSessionResult ReadPlayerSessionResult(string responseBody)
    {
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        var status = JsonRead.StringProperty(root, "status") ?? string.Empty;
        var assertion = JsonRead.StringProperty(root, "assertion") ?? string.Empty;
        var expiresAt = JsonRead.LongProperty(root, "expires_at") ?? 0;
        return new(status, assertion, expiresAt);
    }

    public static TalkyGenerateResult ReadGenerateResult(string responseBody)
    {
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        TalkyUsage? usage = null;
        TalkyError? error = null;
        // usage is filled only when the property is a JSON object. Inside it, each token count and
        // the cost stay null when absent.
        if (root.TryGetProperty("usage", out var usageElement) && usageElement.ValueKind == JsonValueKind.Object)
        {
            usage = new(
                JsonRead.IntProperty(usageElement, "input_tokens"),
                JsonRead.IntProperty(usageElement, "output_tokens"),
                JsonRead.IntProperty(usageElement, "reasoning_tokens"),
                JsonRead.IntProperty(usageElement, "cached_tokens"),
                JsonRead.IntProperty(usageElement, "total_tokens"),
                JsonRead.DoubleProperty(usageElement, "cost_usd"));
        }

        if (root.TryGetProperty("error", out var errorElement) && errorElement.ValueKind == JsonValueKind.Object)
            error = new(JsonRead.StringProperty(errorElement, "code") ?? "error", JsonRead.StringProperty(errorElement, "message") ?? string.Empty);

        return new(
            JsonRead.StringProperty(root, "id"),
            JsonRead.StringProperty(root, "request_id"),
            JsonRead.StringProperty(root, "status") ?? "completed",
            JsonRead.StringProperty(root, "surface"),
            JsonRead.StringProperty(root, "model"),
            JsonRead.StringProperty(root, "text") ?? string.Empty,
            usage,
            error,
            JsonRead.StringProperty(root, "audio"),
            JsonRead.StringProperty(root, "format"));
    }

    public static IReadOnlyList<TalkyModelInfo> ReadModels(string responseBody)
    {
        var models = new List<TalkyModelInfo>();
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        // A body without a "models" array gives an empty list, not an error.
        if (!root.TryGetProperty("models", out var values) || values.ValueKind != JsonValueKind.Array)
            return models;

        foreach (var element in values.EnumerateArray())
        {
            var id = JsonRead.StringProperty(element, "id");
            // Entries with a missing or blank id are skipped. enabled defaults to true when the
            // field is absent.
            if (string.IsNullOrWhiteSpace(id)) continue;
            var model = new TalkyModelInfo(id)
            {
                Name = JsonRead.StringProperty(element, "name"),
                MaxInputTokens = JsonRead.IntProperty(element, "max_input_tokens"),
                MaxOutputTokens = JsonRead.IntProperty(element, "max_output_tokens"),
                Enabled = JsonRead.BoolProperty(element, "enabled") ?? true,
            };
            // Values are appended to the lists the model already owns rather than replacing them.
            ReadStringArray(element, "surfaces", model.Surfaces);
            ReadStringArray(element, "reasoning_efforts", model.ReasoningEfforts);
            models.Add(model);
        }

        return models;
    }

    private static void WriteMessagesOrNull(Utf8JsonWriter writer, IList<TalkyMessage> messages)
    {
        writer.WritePropertyName("messages");
        // An empty message list is written as null, not as an empty array.
        if (messages.Count == 0)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (var message in messages)
        {
            writer.WriteStartObject();
            writer.WriteString("role", RoleText(message.Role));
            writer.WriteString("content", message.Content);
            // The cache flag is written only when it is true; otherwise the key is left out.
            if (message.Cache) writer.WriteBoolean("cache", true);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static void WriteInput(Utf8JsonWriter writer, string? inputJson)
    {
        writer.WritePropertyName("input");
        // A null or whitespace InputJson becomes a JSON null.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            writer.WriteNullValue();
            return;
        }

        using var document = JsonDocument.Parse(inputJson);
        document.RootElement.WriteTo(writer);
    }

    private static void WriteReasoning(Utf8JsonWriter writer, TalkyReasoning? reasoning)
    {
        writer.WritePropertyName("reasoning");
        if (reasoning is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        WriteStringOrNull(writer, "effort", reasoning.Effort);
        WriteNullableNumber(writer, "max_tokens", reasoning.MaxTokens);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Unset numeric options are left out rather than written as null. stop is always written as an
    /// array, which may be empty.
    /// </summary>
    private static void WriteParams(Utf8JsonWriter writer, TalkyRequestParams options)
    {
        writer.WritePropertyName("params");
        writer.WriteStartObject();
        WriteNullableNumber(writer, "max_tokens", options.MaxTokens);
        WriteNullableNumber(writer, "max_output_tokens", options.MaxOutputTokens);
        WriteNullableNumber(writer, "temperature", options.Temperature);
        WriteNullableNumber(writer, "top_p", options.TopP);
        WriteNullableNumber(writer, "seed", options.Seed);
        WriteStringArray(writer, "stop", options.Stop);
        WriteResponseFormat(writer, options.ResponseFormat);
        writer.WriteEndObject();
    }

    private static void WriteResponseFormat(Utf8JsonWriter writer, TalkyResponseFormat? responseFormat)
    {
        writer.WritePropertyName("response_format");
        if (responseFormat is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString("type", responseFormat.Type);
        // Only the "json_schema" type gets the nested block. It defaults to the name
        // "response_schema" and to an empty schema object when SchemaJson is null, and a non-null
        // SchemaJson must parse as JSON.
        if (responseFormat.Type == "json_schema")
        {
            writer.WritePropertyName("json_schema");
            writer.WriteStartObject();
            writer.WriteString("name", responseFormat.SchemaName ?? "response_schema");
            writer.WritePropertyName("schema");
            using (var schema = JsonDocument.Parse(responseFormat.SchemaJson ?? "{}")) schema.RootElement.WriteTo(writer);
            writer.WriteBoolean("strict", responseFormat.Strict);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    private static void WriteMetadata(Utf8JsonWriter writer, IDictionary<string, string> metadata)
    {
        writer.WritePropertyName("metadata");
        writer.WriteStartObject();
        // Each entry becomes a string property. An empty dictionary gives {}.
        foreach (var pair in metadata) writer.WriteString(pair.Key, pair.Value);
        writer.WriteEndObject();
    }

    private static void WriteContext(Utf8JsonWriter writer, TalkyContext context)
    {
        writer.WritePropertyName("context");
        // A null context writes "context": null. Otherwise shell_id is always written as a string,
        // and the other ids may be null.
        if (context is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString("shell_id", context.ShellId);
        WriteStringOrNull(writer, "cartridge_id", context.CartridgeId);
        WriteStringOrNull(writer, "cartridge_version", context.CartridgeVersion);
        WriteStringOrNull(writer, "publication_id", context.PublicationId);
        writer.WriteEndObject();
    }

    private static void WriteStringArray(Utf8JsonWriter writer, string name, IEnumerable<string> values)
    {
        writer.WritePropertyName(name);
        writer.WriteStartArray();
        foreach (var value in values) writer.WriteStringValue(value);
        writer.WriteEndArray();
    }

    private static void ReadStringArray(JsonElement element, string name, IList<string> list)
    {
        // Items that are not strings are skipped.
        if (!element.TryGetProperty(name, out var values) || values.ValueKind != JsonValueKind.Array) return;
        foreach (var item in values.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var value = item.GetString();
                if (value is not null) list.Add(value);
            }
        }
    }

    private static void WriteStringOrNull(Utf8JsonWriter writer, string name, string? value)
    {
        // The key is kept with a JSON null value, unlike WriteNullableNumber, which leaves the key
        // out.
        if (value is null)
        {
            writer.WriteNull(name);
            return;
        }

        writer.WriteString(name, value);
    }

    private static void WriteNullableNumber(Utf8JsonWriter writer, string name, int? value)
    {
        if (value.HasValue) writer.WriteNumber(name, value.Value);
    }

    private static void WriteNullableNumber(Utf8JsonWriter writer, string name, double? value)
    {
        if (value.HasValue) writer.WriteNumber(name, value.Value);
    }

    private static string RoleText(TalkyMessageRole role) => role switch
    {
        TalkyMessageRole.Assistant => "assistant",
        TalkyMessageRole.Developer => "developer",
        TalkyMessageRole.System => "system",
        _ => "user",
    };
}
