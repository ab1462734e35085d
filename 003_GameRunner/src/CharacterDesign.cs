/*
 * Validates a character design held as JSON against a roster row and derives several texts from
 * it: a portable core JSON, a layer JSON, sectioned briefs and a YAML manifest. Read runs every
 * field through the Text, Map, TextArray and Number helpers, which throw FormatException on the
 * first missing, mistyped or blank value, then keeps the accepted object in _root. The output
 * methods read _root or a deep clone of it, so the stored tree is not changed after acceptance.
 * Revise validates a patch, merges it into a clone and sends the result back through Read.
 * Manifest writes YAML by hand and, given an earlier manifest, merges it block by block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GameRunner;

// The reviewed character-specific product of the web crew. The runner is deliberately
// generic: it receives design JSON, never one of the named roster's concrete bodies.
public sealed class CharacterDesign
{
    /// <summary>
    /// Shared indented options for CoreContent and LayerContent; the other outputs build equivalent
    /// options on each call.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    /// <summary>
    /// Top-level manifest keys that MergeManifest always takes from the freshly generated text; for
    /// any other key, a block from an existing manifest wins.
    /// </summary>
    private static readonly string[] DesignOwned =
    {
        "id", "sheet", "concept", "height", "accessories", "asymmetry", "review",
    };
    /// <summary>
    /// Words that AccessoryName drops before building a key; lookup is ordinal, but words are
    /// lowercased first, so "The" is dropped too.
    /// </summary>
    private static readonly HashSet<string> Articles = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "one", "two", "three", "four", "of", "on", "in", "at",
        "to", "with", "and", "for", "its", "her", "his",
    };
    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters as they are, while quotes
    /// and backslashes are still escaped, so Yaml emits a valid double-quoted scalar.
    /// </summary>
    private static readonly JsonSerializerOptions YamlText = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    /// <summary>
    /// The validated design; Revise and the output methods clone it before changing anything.
    /// </summary>
    private readonly JsonObject _root;
    private CharacterDesign(JsonObject root) => _root = root;

    /// <summary>
    /// Each access repeats the Text check, which cannot fail once Read has accepted the document.
    /// </summary>
    public string Id => Text(_root, "id");
    public string Name => Text(_root, "name");

    public static CharacterDesign Read(string json, CharacterRosterEntry entry)
    {
        var root = Parse(json);
        // Ordinal comparison, so any difference in case or whitespace rejects the design.
        if (Text(root, "id") != entry.Id) throw new FormatException($"Character design id must be exactly {entry.Id}.");
        if (Text(root, "name") != entry.Name) throw new FormatException("Character design name must match its roster row verbatim.");
        var source = Map(root, "source");
        Exact(source, "category", entry.Category);
        Exact(source, "rule", entry.Rule);
        Exact(source, "mechanic", entry.Mechanic);
        Exact(source, "proactive", entry.Proactive);

        var mechanism = Map(root, "mechanism");
        // The return values are discarded; these calls exist only to throw when a field is absent
        // or blank.
        Text(mechanism, "shape");
        TextArray(mechanism, "signals", nonempty: true);
        // state may be an empty array, but signals must hold at least one entry.
        TextArray(mechanism, "state", nonempty: false);
        Text(mechanism, "algorithm");
        Text(mechanism, "release");

        Texts(Map(root, "derivation"), "origin", "secret_function", "tell", "breaking_point");
        var portable = Map(root, "portable");
        Texts(portable, "backstory", "personality", "behavior", "speech");
        var appearance = Map(portable, "appearance");
        Texts(appearance, "sex", "gender", "heritage", "build", "face", "hair", "clothing");
        var accessories = Map(appearance, "accessories");
        var rebuilt = TextArray(accessories, "reconstruction", nonempty: false);
        var deferred = TextArray(accessories, "deferred", nonempty: false);
        // Case-insensitive, so "Hat" in one list and "hat" in the other is rejected; only the
        // first overlap is named.
        var overlap = rebuilt.Intersect(deferred, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        if (overlap != null) throw new FormatException($"Character design accessory appears in both reconstruction and deferred: {overlap}");
        // Asymmetry throws by itself when the array or an entry's fields are malformed; here side
        // must be exactly lowercase left or right.
        foreach (var (feature, side) in Asymmetry(appearance))
        {
            if (side is not ("left" or "right")) throw new FormatException($"Character design asymmetry side must be left or right: {feature}");
        }
        var age = Number(appearance, "age");
        var height = Number(appearance, "height_m");
        // Example: 34 passes; 34.5 fails because Floor gives 34; -1 fails.
        if (age < 0 || age != Math.Floor(age)) throw new FormatException("Character design age must be a nonnegative integer.");
        if (height <= 0) throw new FormatException("Character design height_m must be positive.");

        Texts(Map(portable, "visual"), "thesis", "archetype", "exaggeration", "silhouette",
            "palette", "mechanic_tell", "second_read", "symbols", "avoid", "cast_contrast", "modeling");
        var probes = Map(root, "probes");
        TextArray(probes, "toward_guilty", true);
        TextArray(probes, "toward_not_guilty", true);
        TextArray(probes, "no_move", true);
        // The parsed root itself is kept, not a copy.
        return new CharacterDesign(root);
    }

    // Compatibility for short fixtures and callers that already have one complete
    // representation. Production call sites start from the exact roster row above.
    public static CharacterDesign Read(string json)
    {
        // Builds the roster entry from the document's own name and source fields, so those checks
        // in the other overload pass by construction; the id is still compared with whatever Id
        // that entry carries. The JSON is parsed twice.
        var root = Parse(json);
        var source = Map(root, "source");
        return Read(json, new CharacterRosterEntry(
            Text(root, "name"), Text(source, "category"), Text(source, "rule"),
            Text(source, "mechanic"), Text(source, "proactive")));
    }

    /// <summary>
    /// The patch must carry a complete mechanism, derivation, the four portable texts,
    /// visual.cast_contrast and probes. All of these are checked before any merging, so a rejected
    /// patch leaves nothing half-applied.
    /// </summary>
    internal static CharacterDesign Revise(CharacterDesign design, CharacterRosterEntry entry, string json)
    {
        var patch = Parse(json);
        var mechanism = Map(patch, "mechanism");
        Text(mechanism, "shape"); TextArray(mechanism, "signals", true); TextArray(mechanism, "state", false); Text(mechanism, "algorithm"); Text(mechanism, "release");
        var derivation = Map(patch, "derivation");
        Texts(derivation, "origin", "secret_function", "tell", "breaking_point");
        var portablePatch = Map(patch, "portable");
        Texts(portablePatch, "backstory", "personality", "behavior", "speech");
        var visualPatch = Map(portablePatch, "visual");
        Text(visualPatch, "cast_contrast");
        var probesPatch = Map(patch, "probes");
        TextArray(probesPatch, "toward_guilty", true);
        TextArray(probesPatch, "toward_not_guilty", true);
        TextArray(probesPatch, "no_move", true);

        var merged = (JsonObject)design._root.DeepClone();
        // Read before source is replaced, so the comparison below sees the previous mechanic.
        var oldMechanic = Text(Map(merged, "source"), "mechanic");
        // Source always comes from the roster entry, never from the patch.
        merged["source"] = new JsonObject
        {
            ["category"] = entry.Category,
            ["rule"] = entry.Rule,
            ["mechanic"] = entry.Mechanic,
            ["proactive"] = entry.Proactive,
        };
        // A mechanism/probe pair may be accepted only as one complete behavioral unit.
        // Changing the mechanic while keeping the old channel would manufacture exactly
        // the false "standard spec" this contract is meant to prevent.
        if (oldMechanic != entry.Mechanic)
        {
            // Example: when the mechanic is unchanged, the patch's mechanism and probes are
            // validated but dropped, and the old ones stay.
            merged["mechanism"] = mechanism.DeepClone();
            merged["probes"] = probesPatch.DeepClone();
        }
        // Derivation is replaced unconditionally, unlike mechanism and probes.
        merged["derivation"] = derivation.DeepClone();
        var mergedPortable = Map(merged, "portable");
        // The null-forgiving operators rely on the Texts check above having confirmed these
        // fields.
        foreach (var field in new[] { "backstory", "personality", "behavior", "speech" })
            mergedPortable[field] = portablePatch[field]!.DeepClone();
        Map(mergedPortable, "visual")["cast_contrast"] = visualPatch["cast_contrast"]!.DeepClone();
        // Re-reading runs the full validation, so the merge must also match the entry's id and
        // name; appearance and the other visual fields carry over from the old design.
        return Read(merged.ToJsonString(), entry);
    }

    public string Json() => _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n";

    // Ordinary cast members receive every portable field but stay inside the shared
    // generic Core. Nothing character-specific enters the runner or generic schemas.
    public string CoreContent()
    {
        // Copies the four portable texts, the appearance and three of the four derivation fields;
        // secret_function, source, mechanism, probes and visual are left out.
        var portable = Map(_root, "portable");
        var appearance = (JsonObject)Map(portable, "appearance").DeepClone();
        // Only the clone loses asymmetry; _root keeps it for Manifest.
        appearance.Remove("asymmetry"); // exact review detail; retained in the manifest
        JsonObject core = new() { ["id"] = Id, ["name"] = Name };
        foreach (var field in new[] { "backstory", "personality", "behavior", "speech" })
            core[field] = portable[field]?.DeepClone();
        core["appearance"] = appearance;
        foreach (var field in new[] { "origin", "tell", "breaking_point" })
            core[field] = Map(_root, "derivation")[field]?.DeepClone();
        return core.ToJsonString(Indented) + "\n";
    }

    public string LayerContent()
    {
        // The complement of CoreContent: everything except portable.appearance and
        // portable.visual, so secret_function, mechanism and probes are all included.
        var layer = (JsonObject)_root.DeepClone();
        var portable = Map(layer, "portable");
        portable.Remove("appearance");
        portable.Remove("visual");
        return layer.ToJsonString(Indented) + "\n";
    }

    public string CoreBrief()
    {
        // Re-parses CoreContent so this brief shows exactly the core fields, split into two groups
        // by Keep.
        var core = JsonNode.Parse(CoreContent())!.AsObject();
        return Sections(
            ("IDENTITY", $"id: {Id}\nname: {Name}"),
            ("PORTABLE CHARACTER", Keep(core, "backstory", "personality", "behavior", "speech", "appearance")),
            ("PORTABLE DERIVATION", Keep(core, "origin", "tell", "breaking_point")));
    }

    /// <summary>
    /// The second section is a fixed instruction that is identical for every character.
    /// </summary>
    public string LayerBrief() => Sections(
        ("AUTHORITATIVE CHARACTER DESIGN", LayerContent()),
        ("LAYER BOUNDARY", "Implement the exact source mechanic and proactive behavior. Do not introduce a second verdict route. The case supplies every seed and the generated secret."));

    // Project metadata needed by the existing model-to-3D path. The portable core
    // deliberately contains none of these concrete-3D constraints.
    public string Manifest(string profile, string? existing = null)
    {
        // Text values go through Yaml and become quoted scalars. Id, profile and the literals are
        // written raw, in a fixed key order.
        var portable = Map(_root, "portable");
        var appearance = Map(portable, "appearance");
        var visual = Map(portable, "visual");
        var accessories = Map(appearance, "accessories");
        // Example: an age of 34 formatted with "0" reads "34-year-old"; the tell sentence becomes
        // "" when Tell finds nothing.
        var parts = new[]
        {
            $"{Name}, a {Number(appearance, "age").ToString("0", CultureInfo.InvariantCulture)}-year-old {Text(appearance, "heritage")} {Text(appearance, "gender")}.",
            Text(appearance, "build"), Text(appearance, "face"), Text(appearance, "hair"), Text(appearance, "clothing"),
            Tell(Text(visual, "symbols")) is { Length: > 0 } tell ? $"The tell, {tell}, is drawn large and unmistakable." : "",
            Text(visual, "second_read"), $"Silhouette: {Text(visual, "silhouette")}",
            $"Palette: {Text(visual, "palette")}", $"Exaggerate: {Text(visual, "exaggeration")}",
        };
        // Trimming and dropping empty parts keeps an absent tell from leaving a double space.
        var character = string.Join(" ", parts.Select(x => x.Trim()).Where(x => x.Length > 0));
        StringBuilder yaml = new();
        yaml.Append("id: ").Append(Id).Append('\n')
            .Append("sheet: concept.png\n")
            .Append("concept:\n")
            .Append("  character: ").Append(Yaml(character)).Append('\n')
            .Append("  profile: ").Append(profile).Append('\n')
            .Append("  quality: high\n")
            .Append("face: seam\n")
            .Append("side: right\n")
            .Append("height: ").Append(Number(appearance, "height_m").ToString("0.##", CultureInfo.InvariantCulture)).Append('\n')
            .Append("vendor: tripo\n")
            .Append("desc: ").Append(Yaml(Text(visual, "silhouette"))).Append('\n')
            .Append("wearing:\n  torso: \"\"\n  legs: \"\"\n  feet: \"\"\n")
            .Append("hair: \"\"\n");
        // One set serves both lists, so keys stay unique across reconstruction and deferred
        // entries.
        HashSet<string> taken = new(StringComparer.Ordinal);
        // Reconstruction entries come first with mode body, then deferred ones with mode defer,
        // each in array order.
        var features = TextArray(accessories, "reconstruction", false).Select(x => ("body", x))
            .Concat(TextArray(accessories, "deferred", false).Select(x => ("defer", x))).ToArray();
        // An empty inline map keeps the key present as a mapping.
        yaml.Append(features.Length == 0 ? "accessories: {}\n" : "accessories:\n");
        foreach (var (mode, description) in features)
        {
            var key = AccessoryName(description, taken);
            // Reconstruct from the accepted design description, never by appending the
            // character's surname to the feature name.
            yaml.Append("  ").Append(key).Append(":\n")
                .Append("    mode: ").Append(mode).Append('\n')
                .Append("    description: ").Append(Yaml(description)).Append('\n');
        }
        var asymmetry = Asymmetry(appearance);
        yaml.Append(asymmetry.Count == 0 ? "asymmetry: []\n" : "asymmetry:\n");
        foreach (var (feature, side) in asymmetry)
            yaml.Append("  - side: ").Append(side).Append('\n')
                .Append("    feature: ").Append(Yaml(feature)).Append('\n');
        yaml.Append("review:\n")
            .Append("  name: ").Append(Yaml(Name)).Append('\n')
            .Append("  rule: ").Append(Yaml(Text(Map(_root, "source"), "rule"))).Append('\n')
            .Append("  tell: ").Append(Yaml(Tell(Text(visual, "symbols")))).Append('\n')
            .Append("  lesson: ").Append(Yaml(Lesson(Text(portable, "backstory")))).Append('\n');
        yaml.Append("landmarks: {}\nparams: {}\n");
        // With an earlier manifest, blocks outside DesignOwned keep their earlier content.
        return existing == null ? yaml.ToString() : MergeManifest(existing, yaml.ToString());
    }

    /// <summary>
    /// Returns pairs in array order; a missing or non-array field, a non-object entry, or a blank
    /// feature or side throws.
    /// </summary>
    private static IReadOnlyList<(string Feature, string Side)> Asymmetry(JsonObject appearance)
    {
        if (appearance["asymmetry"] is not JsonArray array)
            throw new FormatException("Character design needs array asymmetry (empty when nothing is one-sided).");
        return array.Select(item => item as JsonObject ?? throw new FormatException("Character design asymmetry entries must be objects."))
            .Select(item => (Text(item, "feature"), Text(item, "side"))).ToArray();
    }

    private static string Tell(string symbols)
    {
        // The lazy group stops at the first colon, or at a period followed by whitespace or the
        // end. Example: "The mechanic tell is a cracked ring. It hums" gives "a cracked ring".
        var m = Regex.Match(symbols, @"The mechanic tell is (.+?)(?::|\.\s|\.$)");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    private static string Lesson(string backstory)
    {
        // Splits after ., ! or ? (optionally followed by a curly or straight quote) and consumes
        // the whitespace. It picks the first sentence opening with "Ever since" or "Since then",
        // otherwise the last sentence.
        var sentences = Regex.Split(backstory.Trim(), @"(?<=[.!?][”""]?)\s+");
        return sentences.FirstOrDefault(x => x.StartsWith("Ever since", StringComparison.Ordinal)
            || x.StartsWith("Since then", StringComparison.Ordinal)) ?? sentences[^1];
    }

    private static string MergeManifest(string existing, string generated)
    {
        // Output follows the generated key order. A non-design key takes the whole old block when
        // one exists, with no deeper merge. Old keys that are absent from the generated text are
        // appended afterwards in their original order.
        var old = YamlBlocks(existing);
        var fresh = YamlBlocks(generated);
        StringBuilder merged = new();
        foreach (var (key, block) in fresh)
        {
            // When no old block matches, FirstOrDefault yields a default tuple whose Block is
            // null, so the generated block is used.
            var preserved = DesignOwned.Contains(key) ? null
                : old.FirstOrDefault(x => x.Key == key).Block;
            merged.Append(preserved ?? block);
        }
        foreach (var entry in old)
            if (fresh.All(x => x.Key != entry.Key)) merged.Append(entry.Block);
        return merged.ToString();
    }

    private static List<(string Key, string Block)> YamlBlocks(string yaml)
    {
        var blocks = new List<(string, string)>();
        StringBuilder current = new();
        var key = "";
        foreach (var line in yaml.Replace("\r\n", "\n").Split('\n'))
        {
            // A block starts at an unindented line beginning with a letter or underscore that has
            // a colon after its first character; indented and list lines join the current block.
            var start = line.Length > 0 && (char.IsLetter(line[0]) || line[0] == '_') && line.IndexOf(':') > 0;
            if (start && current.Length > 0)
            {
                blocks.Add((key, current.ToString()));
                current.Clear();
            }
            if (start) key = line[..line.IndexOf(':')];
            // Leading blank lines are skipped; blank lines inside a block are kept.
            if (line.Length > 0 || current.Length > 0) current.Append(line).Append('\n');
        }
        // The trailing empty piece from the final newline is collapsed, so the last block ends
        // with exactly one newline.
        if (current.Length > 0) blocks.Add((key, current.ToString().TrimEnd('\n') + "\n"));
        return blocks;
    }

    private static string AccessoryName(string description, HashSet<string> taken)
    {
        // Example: "a silver ring on the left hand" keeps silver, ring and left and gives
        // "silver_ring_left"; a repeat becomes "silver_ring_left_2". "hand-carved" becomes
        // "handcarved".
        var words = description.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => new string(word.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant())
            .Where(word => word.Length > 0 && !Articles.Contains(word))
            .Take(3);
        var slug = string.Join("_", words);
        // Descriptions with no usable words fall back to "adornment", which is then numbered like
        // any other key.
        if (slug.Length == 0) slug = "adornment";
        var candidate = slug; var suffix = 2;
        while (!taken.Add(candidate)) candidate = $"{slug}_{suffix++}";
        return candidate;
    }

    /// <summary>
    /// A JSON string literal also reads as a YAML double-quoted scalar.
    /// </summary>
    private static string Yaml(string value) => JsonSerializer.Serialize(value, YamlText);

    public static string CastBrief(string json)
    {
        // Works on raw JSON rather than an accepted design and checks only the fields it reads.
        var root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("Accepted cast design must be a JSON object.");
        return Sections(("CHARACTER", Text(root, "name")), ("ORIGIN ALREADY TAKEN", Text(Map(root, "derivation"), "origin")),
            ("PHYSICAL APPEARANCE", VisibleAppearance(Map(root, "portable"))),
            ("DEFERRED ACCESSORIES", DeferredAccessories(Map(root, "portable"))),
            ("VISUAL DIRECTION", Map(Map(root, "portable"), "visual").ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
    }

    private static void Exact(JsonObject root, string field, string expected)
    {
        // Ordinal equality with the roster cell; the message names the source field.
        if (Text(root, field) != expected) throw new FormatException($"Character design source.{field} must match its roster cell verbatim.");
    }

    private static JsonObject Parse(string json)
    {
        // Wrapping JsonException gives callers a single exception type; a literal null or an array
        // root is rejected as well.
        try { return JsonNode.Parse(json) as JsonObject ?? throw new FormatException("Character design must be a JSON object."); }
        catch (JsonException exception) { throw new FormatException("Character design is not valid JSON.", exception); }
    }

    /// <summary>
    /// Stops at the first failing field, in the order given.
    /// </summary>
    private static void Texts(JsonObject root, params string[] fields) { foreach (var field in fields) Text(root, field); }

    private static IReadOnlyList<string> TextArray(JsonObject root, string field, bool nonempty)
    {
        // && binds tighter than ||, so nonempty only gates the count test. Every element must be a
        // non-blank JSON string.
        if (root[field] is not JsonArray array || nonempty && array.Count == 0 || array.Any(x => x is not JsonValue value || !value.TryGetValue<string>(out var item) || string.IsNullOrWhiteSpace(item)))
            throw new FormatException($"Character design {field} must be {(nonempty ? "a nonempty " : "an ")}array of text.");
        return array.Select(x => x!.GetValue<string>()).ToArray();
    }

    private static double Number(JsonObject root, string field)
    {
        // A missing field, null or non-numeric value throws.
        if (root[field] is not JsonValue value || !value.TryGetValue<double>(out var number))
            throw new FormatException($"Character design {field} must be numeric.");
        return number;
    }

    private static JsonObject Map(JsonObject root, string field)
        => root[field] as JsonObject ?? throw new FormatException($"Character design needs object {field}.");

    private static string Text(JsonObject root, string field)
    {
        // Whitespace-only text is rejected; accepted text is returned untrimmed.
        if (root[field] is not JsonValue value || !value.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text))
            throw new FormatException($"Character design needs text {field}.");
        return text;
    }

    private static string Keep(JsonObject source, params string[] fields)
    {
        JsonObject result = new();
        // Absent fields appear as null members.
        foreach (var field in fields) result[field] = source[field]?.DeepClone();
        return result.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static string VisibleAppearance(JsonObject portable)
    {
        var appearance = Map(portable, "appearance");
        JsonObject result = new();
        foreach (var field in new[] { "age", "sex", "gender", "heritage", "height_m", "build", "face", "hair", "clothing" })
            result[field] = appearance[field]?.DeepClone();
        // Reconstruction accessories are shown under this name, while deferred ones get their own
        // section.
        result["body_adornments"] = Map(appearance, "accessories")["reconstruction"]?.DeepClone();
        return result.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static string DeferredAccessories(JsonObject portable)
        => Map(Map(portable, "appearance"), "accessories")["deferred"]!.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    private static string Sections(params (string Title, string Body)[] sections)
    {
        // Example: ("A", " x ") then ("B", "y") gives "===== A =====\nx\n\n===== B =====\ny".
        StringBuilder result = new();
        foreach (var section in sections)
        {
            if (result.Length > 0) result.Append("\n\n");
            result.Append("===== ").Append(section.Title).Append(" =====\n").Append(section.Body.Trim());
        }
        return result.ToString();
    }
}
