using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace World;

/// <summary>
/// The <c>.episode.jsonl</c> form of an episode, one JSON object a line: <c>{"meta": …}</c>, then
/// <c>{"initial": …}</c> (the starting world), then one line per record
/// <c>{"tick", "seq", "actor", "verb", "value", "roles", "observers"}</c>, and last, when the loop
/// was in the middle of something, <c>{"continuation": …}</c>.
/// </summary>
public static class EpisodeJsonl
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>A record line must carry every field it is read with.</summary>
    private static readonly JsonSerializerOptions Strict = new(Options)
    {
        RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true,
    };

    public static string Encode(Episode episode)
    {
        var text = new StringBuilder();
        void Line(string key, object? value, Type type) =>
            text.Append("{\"").Append(key).Append("\":").Append(JsonSerializer.Serialize(value, type, Options)).Append("}\n");
        Line("meta", episode.Meta, typeof(EpisodeMeta));
        Line("initial", episode.Initial, typeof(WorldDto));
        foreach (var record in episode.Records)
        {
            var e = record.Event;
            text.Append(JsonSerializer.Serialize(new RecordLine(record.Tick, e.Seq, e.Actor, e.Verb, e.Value,
                new Dictionary<string, string>(e.Roles, StringComparer.Ordinal), e.Observers.ToList()), Options)).Append('\n');
        }
        if (episode.Continuation is { } continuation) Line("continuation", continuation, typeof(Continuation));
        return text.ToString();
    }

    /// <summary>The episode a text holds; a line that is not one of its objects, or a text with no
    /// starting world, is a <see cref="FormatException"/> naming the line.</summary>
    public static Episode Decode(string text)
    {
        var meta = new EpisodeMeta();
        WorldDto? initial = null;
        Continuation? continuation = null;
        var records = new List<EpisodeRecord>();
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length == 0) continue;
            try
            {
                var line = JsonNode.Parse(lines[i]) as JsonObject ?? throw new FormatException("not a JSON object");
                if (line["meta"] is { } m) meta = m.Deserialize<EpisodeMeta>(Options) ?? meta;
                else if (line["initial"] is { } w) initial = w.Deserialize<WorldDto>(Options);
                else if (line["continuation"] is { } c) continuation = c.Deserialize<Continuation>(Options);
                else if (line.ContainsKey("tick"))
                {
                    var r = line.Deserialize<RecordLine>(Strict)!;
                    records.Add(new EpisodeRecord(r.Tick, new WorldEvent(r.Seq, r.Actor, r.Verb,
                        r.Roles ?? new Dictionary<string, string>(StringComparer.Ordinal), r.Value, r.Observers ?? [])));
                }
                else throw new FormatException("neither meta, initial world, record nor continuation");
            }
            catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException)
            {
                throw new FormatException($"episode line {i + 1}: {error.Message}", error);
            }
        }
        return new Episode(initial ?? throw new FormatException("episode has no initial world"), records, meta, continuation);
    }

    /// <summary>A record line; an event with no roles or observers may leave them out.</summary>
    private sealed record RecordLine(int Tick, int Seq, string Actor, string Verb, string Value,
        Dictionary<string, string>? Roles = null, List<string>? Observers = null);
}
