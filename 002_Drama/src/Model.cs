/*
 * Defines the public data passed through Drama compilation: script sources, file-and-line
 * problems, and the resulting artifact. DramaGrammar holds the keyword tables that the lexer and
 * other code look words up in, with the sets matched in any case. DramaIds derives a module id
 * from source contents and makes slugs and display names. DramaJson writes documents with a fixed
 * key order, so equal content prints identically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace Drama;

public sealed class DramaSource(string name, string text, string? source = null)
{
    public string Name { get; } = name;
    public string Text { get; } = text;
    /// <summary>
    /// Source falls back to Name when not given.
    /// </summary>
    public string Source { get; } = source ?? name;
}
public sealed class DramaProblem(string file, int line, string message)
{
    public string File { get; } = file;
    public int Line { get; } = line;
    public string Message { get; } = message;
    /// <summary>
    /// A line of zero or less is left out, giving "file: message" instead of "file:12: message".
    /// </summary>
    public override string ToString() => Line > 0 ? File + ":" + Line + ": " + Message : File + ": " + Message;
}
public sealed class DramaArtifact(string id, JsonObject document, IReadOnlyList<DramaProblem> problems)
{
    public string Id { get; } = id;
    public JsonObject Document { get; } = document;
    public IReadOnlyList<DramaProblem> Problems { get; } = problems;
    /// <summary>
    /// An artifact succeeds only when it has no problems at all.
    /// </summary>
    public bool Succeeded => Problems.Count == 0;
    public string Canonical() => DramaJson.Canonical(Document);
}
public static class DramaGrammar
{
    internal const string LowerLayer = "Override target must be declared in a lower layer";
    public static readonly string[] ReservedSubjects = ["Override", "Cue", "Track", "Block", "Action", "Outcome", "HUD", "Canvas", "Draw", "Camera", "Title", "Stage", "Sound", "Voice", "Game", "World", "Actor", "Target", "Object", "Observer", "Builtin", "Goal", "Arc", "Pass"];
    /// <summary>
    /// Matches in any case, so "camera" is reserved too. The lexer rejects these as dialogue
    /// speakers and routes them away from the when branch.
    /// </summary>
    public static readonly HashSet<string> Reserved = new(ReservedSubjects, StringComparer.OrdinalIgnoreCase);
    public static bool Is(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Pairs each constructive verb with whether its argument is free text; the text ones feed
    /// TextVerbs.
    /// </summary>
    private static readonly (string Verb, bool Text)[] Constructive = [("name", true), ("desc", true), ("prompt", true), ("voice", false), ("color", false)];
    public static readonly string[] ConstructiveVerbs = [.. Constructive.Select(x => x.Verb)];
    public static readonly string[] SenseVerbs = ["sense", "sense.text", "sense.who", "sense.degree", "sense.pick", "sense.line", "sense.line_text", "sense.line_who", "sense.line_degree", "sense.line_pick"];
    /// <summary>
    /// Verbs whose rest of line the lexer keeps as one unquoted string: name, desc, prompt, say and
    /// narrate.
    /// </summary>
    public static readonly HashSet<string> TextVerbs = new([.. Constructive.Where(x => x.Text).Select(x => x.Verb), "say", "narrate"], StringComparer.OrdinalIgnoreCase);
    public static readonly string[] StageVerbs = ["add", "remove", "await", "end", "cut", "autocam", "shoot", "wait", "narrate", "sync", "capture", "release", "arrive", "title", "fade", "handoff", "move", "zoom", "follow", "frame", "audio", "music", "light", "environment", "place", "attach", "detach", "effect", "play", "mount", "unmount", "enter"];
    public static readonly HashSet<string> StageVerbSet = new(StageVerbs, StringComparer.OrdinalIgnoreCase);
    public static readonly string[] Roles = ["actor", "target", "object", "observer"];
    public static readonly string[] Scopes = ["actor", "target", "object", "observer", "cause"];
    public static readonly string[] DrawKinds = ["rect", "line", "poly", "circle", "text"];
    public static readonly Dictionary<string, string[]> DrawFields = new(StringComparer.Ordinal)
    {
        ["rect"] = ["at", "size", "color"],
        ["line"] = ["from", "to", "width", "color"],
        ["poly"] = ["points", "color"],
        ["circle"] = ["at", "r", "color"],
        ["text"] = ["at", "text", "scale", "color", "align", "bold"],
    };
}
public static class DramaIds
{
    /// <summary>
    /// Hashes the sources in ordinal name order, so input order doesn't change the id. Each source
    /// is written as its UTF-8 name, a 0 byte, its LF-normalized text and a 255 byte, which never
    /// occurs in UTF-8. The id is "runtime_" plus the first 8 digest bytes as 16 lowercase hex
    /// digits.
    /// </summary>
    public static string Module(IEnumerable<DramaSource> sources)
    {
        using var hash = SHA256.Create();
        var bytes = new List<byte>();
        foreach (var source in sources.OrderBy(x => x.Name, StringComparer.Ordinal))
        {
            bytes.AddRange(Encoding.UTF8.GetBytes(source.Name));
            bytes.Add(0);
            bytes.AddRange(Encoding.UTF8.GetBytes(source.Text.Replace("\r\n", "\n")));
            bytes.Add(255);
        }
        var digest = hash.ComputeHash(bytes.ToArray());
        return "runtime_" + string.Concat(digest.Take(8).Select(b => b.ToString("x2")));
    }
    /// <summary>
    /// Lowercases, turns each non-letter-or-digit into '_', then trims underscores from both ends.
    /// "  Hello, World! " gives "hello__world", keeping inner runs. Input with no letters or digits
    /// gives fallback.
    /// </summary>
    public static string Slug(string value, string fallback = "x")
    {
        var builder = new StringBuilder();
        foreach (var c in value.Trim().ToLowerInvariant()) builder.Append(char.IsLetterOrDigit(c) ? c : '_');
        var start = 0;
        var end = builder.Length;
        while (start < end && builder[start] == '_') start++;
        while (end > start && builder[end - 1] == '_') end--;
        return end == start ? fallback : builder.ToString(start, end - start);
    }
    /// <summary>
    /// Splits on '_', drops empty parts and capitalizes each part's first letter: "hello__world"
    /// gives "Hello World".
    /// </summary>
    public static string Display(string id)
    {
        return string.Join(' ', id.Split('_', StringSplitOptions.None).Where(x => x.Length > 0).Select(x => char.ToUpperInvariant(x[0]) + x[1..]));
    }
}
public static class DramaJson
{
    private static readonly string[] Order = ["schema", "id", "title", "author", "version", "description", "start", "boot", "overture", "skip", "attract", "menu", "render", "llm", "grid", "ui", "dialogue", "pulse", "duets", "actions", "outcomes", "arc", "prologue", "passes", "tags", "baseline", "motions", "effects", "environment", "materials", "personas", "prefabs", "cues"];
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, IndentSize = 2, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Single-line output with the same relaxed escaping.
    /// </summary>
    public static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Writes the keys listed in Order first, in that order, then every other key in ordinal order,
    /// so the same content always prints the same text. Null-valued properties are omitted. Values
    /// are deep-cloned because a JsonNode cannot have two parents. Output uses 2-space indentation
    /// and ends with a newline.
    /// </summary>
    public static string Canonical(JsonObject document)
    {
        var result = new JsonObject();
        foreach (var key in Order)
            if (document[key] is { } value) result[key] = value.DeepClone();
        foreach (var pair in document.OrderBy(x => x.Key, StringComparer.Ordinal))
            if (!Order.Contains(pair.Key)) if (pair.Value is { } value) result[pair.Key] = value.DeepClone();
        return result.ToJsonString(Options) + "\n";
    }
}
