/*
 * Reads a game cartridge, a single JSON document, into a GameManifest. Each section is checked as
 * it is read, and a bad section throws FormatException with a message naming the path at fault.
 * Load checks the schema number first, then hands each top-level section to its own private
 * parser, and most parsers treat an absent section as empty or default. Compiling runs last, on
 * the finished manifest, and its problems are stored on the manifest instead of being thrown.
 * ReadHeader, AssetNames and ReadShell each read only part of the document. When JsonAudit.Current
 * is set, the parsers mark each map they walk as handled on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using SceneMaker;
using SceneMaker.Geometry;
using SceneMaker.Parsing;
using World;
using Nd = SceneMaker.Parsing.Nodes;

namespace GameRunner;

/// <summary>A game as one JSON document, read into a typed <see cref="GameManifest"/>.</summary>
public static class CartridgeJson
{
    /// <summary>The boot scene's key and default name.</summary>
    public const string DefaultBoot = "boot";

    /// <summary>The one schema this build reads; any other is refused.</summary>
    private const int Schema = 4;

    /// <summary>Loads from JSON text. A cartridge with no relative references loads with no
    /// <paramref name="assets"/> source at all.</summary>
    public static GameManifest Load(string doc, string fallbackId, Func<string, System.IO.Stream>? assets = null)
        => Load(Nodes.Parse(doc), fallbackId, assets);

    /// <summary>
    /// Parses the sections in a fixed order and builds the manifest from them. Compilation comes
    /// last, because Compile.Cartridge takes the whole manifest as its input.
    /// </summary>
    public static GameManifest Load(JsonObject root, string fallbackId, Func<string, System.IO.Stream>? assets = null)
    {
        // Num returns null when "schema" is missing, and null fails this pattern, so a missing
        // schema is refused and the message prints "missing". A value of 4.0 passes, but 4.5 or 3
        // does not.
        if (Num(root, "schema") is not Schema)
            throw new FormatException($"this cartridge is from before the release (schema {Num(root, "schema")?.ToString(CultureInfo.InvariantCulture) ?? "missing"}; this build reads schema {Schema}) — recompile its .drama source");
        var meta = ParseMetadata(root, fallbackId);
        // The imported-asset view is built once. The prefab table takes its model source, and the
        // manifest keeps the view itself.
        var imported = ImportedAssets.For(assets);
        var prefabs = ParsePrefabs(root, imported);
        var personas = ParsePersonas(Get(root, "personas"));
        var environment = SceneJson.LoadEnvironment(root);
        // DefaultBoot is both the key that is read and the fallback value, so a cartridge without
        // a "boot" field boots the scene named "boot".
        var boot = Str(root, DefaultBoot) ?? DefaultBoot;
        var start = Str(root, "start") ?? "";
        var llm = ParseLlm(Get(root, "llm"));
        var render = ParseRender(Get(root, "render"));
        var grid = ParseGrid(Get(root, "grid"));
        // The "ui" node is fetched once. ParseUi and ParseControls both read from it, the latter
        // through its "controls" child.
        var ui = Get(root, "ui");
        var uiConfig = ParseUi(ui);
        var dialogue = ParseDialogue(Get(root, "dialogue"));
        var duets = ParseDuets(Get(root, "duets"));
        var actions = ParseActions(Get(root, "actions"));
        var cues = ParseCues(Get(root, "cues"));
        var effects = VfxLibrary.Load(Get(root, "effects"));
        var controls = ParseControls(Child(ui, "controls"));
        var pulse = ParsePulse(Get(root, "pulse"));
        var outcomes = ParseOutcomes(Get(root, "outcomes"));
        var arc = ParseArc(Get(root, "arc"));
        // The raw asset source goes to ParsePasses so that each pass's context files are opened
        // against the bundle. With a null source that check is skipped.
        var passes = ParsePasses(Get(root, "passes"), assets);
        var prologue = ParsePrologue(Get(root, "prologue"));
        var tags = ParseTags(Get(root, "tags"));
        var overture = Str(root, "overture") ?? "";
        var skip = Str(root, "skip") ?? "";
        var attract = Str(root, "attract") ?? "";
        var menu = Str(root, "menu") ?? "";
        // Imported is not a constructor argument, so it is set in the initializer.
        var m = new GameManifest(meta, prefabs, personas, environment, boot, start, llm, render, grid, uiConfig, dialogue, duets,
            actions, cues, effects, controls, pulse, outcomes, arc, passes, prologue, tags,
            overture, skip, attract, menu)
        {
            Imported = imported,
        };
        // Programs can only be compiled from a complete manifest, so they are assigned after
        // construction. Compile problems go into m.Problems, and the manifest is still returned.
        m.Programs = Compile.Cartridge(m, out var problems);
        m.Problems = problems;
        return m;
    }

    /// <summary>The cartridge's metadata and prefab names, without loading the rest.</summary>
    public static CartridgeHeader ReadHeader(string doc, string fallbackId) => ReadHeader(Nodes.Parse(doc), fallbackId);

    /// <summary>
    /// Unlike Load, this does not check the schema. It needs only a non-empty "prefabs" map and
    /// returns the prefab keys in document order.
    /// </summary>
    public static CartridgeHeader ReadHeader(JsonObject root, string fallbackId)
    {
        if (Get(root, "prefabs") is not JsonObject prefabs || prefabs.Count == 0) throw new FormatException("not a cartridge: no prefabs field");
        var names = new List<string>();
        foreach (var prefab in prefabs) names.Add(prefab.Key);
        return new CartridgeHeader(ParseMetadata(root, fallbackId), names);
    }

    /// <summary>Every external asset named by this cartridge: prefab models and portraits, and the
    /// context files of its passes.</summary>
    public static IReadOnlyList<string> AssetNames(string doc) => AssetNames(Nodes.Parse(doc));

    /// <summary>
    /// Parses prefabs and passes with no asset source, so no file is opened. Names come only from
    /// the definitions.
    /// </summary>
    public static IReadOnlyList<string> AssetNames(JsonObject root)
    {
        // An ordinal SortedSet drops a name shared by several prefabs or passes and gives a
        // stable, sorted result.
        var names = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var def in ParsePrefabs(root, ImportedAssets.For(null)).Defs.Values) AddModelAssets(def, names);
        // Context files a pass model will ask for: the shell fetches them with the rest of the
        // cartridge.
        foreach (var pass in ParsePasses(Get(root, "passes"), null)) foreach (var file in pass.Context) names.Add(file);
        return new List<string>(names);
    }

    /// <summary>
    /// Walks one prefab definition and every nested child, adding its model asset and the carrier
    /// name of each portrait member.
    /// </summary>
    private static void AddModelAssets(EntityDef def, SortedSet<string> names)
    {
        var model = SceneCompiler.ModelAsset(def.Geometry);
        // ModelAsset gives an empty string for geometry with no model file, and that case adds
        // nothing.
        if (model.Length > 0) names.Add(model);
        foreach (var member in PortraitAssets.Names(PortraitAssets.From(def))) names.Add(PortraitAssets.Carrier(member));
        foreach (var child in def.Children) AddModelAssets(child, names);
    }

    /// <summary>
    /// Builds the prefab table. It also loads the cartridge-level materials from the root, because
    /// the table holds both.
    /// </summary>
    private static PrefabTable ParsePrefabs(JsonObject root, ImportedAssets imported)
    {
        // A missing "prefabs" field, one that is not a map, or an empty map is refused here,
        // before anything is parsed.
        if (Get(root, "prefabs") is not JsonObject prefabs || prefabs.Count == 0)
            throw new FormatException("cartridge has no prefabs field");
        JsonAudit.Current?.Handled(prefabs);
        var defs = new Dictionary<string, EntityDef>(StringComparer.Ordinal);
        var materials = new Dictionary<string, MaterialDef>(StringComparer.Ordinal);
        // Materials from SceneJson.LoadMaterials are copied in order, so a repeated key keeps its
        // last value.
        foreach (var (key, value) in SceneJson.LoadMaterials(root)) materials[key] = value;
        // Each prefab key is passed as the entity's name, along with the world's component field
        // table.
        foreach (var (key, value) in prefabs) defs[key] = SceneJson.ParseEntity(value, key, WorldLoader.ComponentFields);
        if (defs.Count == 0) throw new FormatException("cartridge has no prefabs field");
        return new PrefabTable(defs, materials, imported.Model);
    }

    /// <summary>
    /// Personas are keyed by name. A missing or non-map "personas" field yields an empty table
    /// rather than an error.
    /// </summary>
    private static IReadOnlyDictionary<string, Persona> ParsePersonas(JsonNode? node)
    {
        var result = new Dictionary<string, Persona>(StringComparer.Ordinal);
        if (node is not JsonObject map) return result;
        JsonAudit.Current?.Handled(map);
        foreach (var (name, value) in map)
        {
            if (value is not JsonObject body) throw new FormatException($"persona '{name}' must be a map");
            // Source lets the prompt be plain text or a "$cel" or "$template" object.
            var lines = Source(body, "prompt") ?? "";
            var brain = Str(body, "brain") ?? "";
            // The actions, goals and whens lists are each optional. An absent key gives an empty
            // array, not null.
            var actions = Get(body, "actions") is { } a ? ActionJson.List(SceneJson.Value(a)) : Array.Empty<ActionSpec>();
            var goals = Get(body, "goals") is { } g ? GoalJson.List(SceneJson.Value(g)) : Array.Empty<GoalSpec>();
            var whens = Get(body, "whens") is { } w ? ActionJson.Whens(SceneJson.Value(w)) : Array.Empty<WhenSpec>();
            var senses = ParseSenses(Get(body, "senses"), name);
            result[name] = new Persona(name, lines, brain, actions, goals, whens, senses);
        }
        return result;
    }

    /// <summary>
    /// Tags map a name to an ask. Absent means no tags, but a present value that is not a map is
    /// refused.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ParseTags(JsonNode? node)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (node is null) return result;
        if (node is not JsonObject map) throw new FormatException("tags must be a map of name to ask");
        JsonAudit.Current?.Handled(map);
        foreach (var (name, value) in map)
        {
            var tag = name.Trim();
            // A name with surrounding whitespace is refused rather than trimmed: " calm" trims to
            // "calm", which differs from the key, so it throws.
            if (tag.Length == 0 || tag != name) throw new FormatException($"invalid tag name '{name}'");
            // A non-scalar value gives null from Scalar and then an empty ask, which throws just
            // below.
            var ask = (Scalar(value) ?? "").Trim();
            if (ask.Length == 0) throw new FormatException($"tag '{tag}' needs an ask");
            result[tag] = ask;
        }
        return result;
    }

    /// <summary>
    /// Senses of a persona, keyed by sense name. The owner name is used only in error messages.
    /// </summary>
    private static IReadOnlyDictionary<string, SenseAsk> ParseSenses(JsonNode? node, string owner)
    {
        var result = new Dictionary<string, SenseAsk>(StringComparer.Ordinal);
        if (node is null) return result;
        if (node is not JsonObject map) throw new FormatException($"persona '{owner}' senses must be a map");
        JsonAudit.Current?.Handled(map);
        foreach (var (name, value) in map)
        {
            var sense = name.Trim();
            if (sense.Length == 0 || sense != name) throw new FormatException($"persona '{owner}' has an invalid sense name");
            if (value is not JsonObject body) throw new FormatException($"persona '{owner}' sense '{sense}' must be a map");
            var function = Str(body, "function") ?? "";
            var ask = (Str(body, "ask") ?? "").Trim();
            // The function must be known to Senses.TryType, which also gives the kind that decides
            // the options rules below.
            if (!Senses.TryType(function, out var type)) throw new FormatException($"persona '{owner}' sense '{sense}' has an unknown function");
            if (ask.Length == 0) throw new FormatException($"persona '{owner}' sense '{sense}' needs an ask");
            var options = Get(body, "options") is { } text ? SenseOptions(text, owner, sense) : Array.Empty<string>();
            // A choice sense needs at least two options.
            if (type.Kind == SenseKind.Choice && options.Count < 2) throw new FormatException($"persona '{owner}' sense '{sense}' needs at least two options");
            // Any other kind is refused if an "options" key is present at all, even an empty list.
            if (type.Kind != SenseKind.Choice && Get(body, "options") is not null) throw new FormatException($"persona '{owner}' sense '{sense}' cannot have options");
            result[sense] = new SenseAsk(type, ask, options);
        }
        return result;
    }

    /// <summary>
    /// Each option must be a JSON string with some non-blank text, and is stored trimmed. A number
    /// or an object makes TryGetValue fail and throws.
    /// </summary>
    private static IReadOnlyList<string> SenseOptions(JsonNode node, string owner, string name)
    {
        if (node is not JsonArray values) throw new FormatException($"persona '{owner}' sense '{name}' options must be a list of text");
        var result = new List<string>();
        foreach (var item in values)
        {
            if (item is not JsonValue value || !value.TryGetValue(out string? text) || text.Trim().Length == 0)
                throw new FormatException($"persona '{owner}' sense '{name}' options must be non-empty text");
            result.Add(text.Trim());
        }
        return result;
    }

    /// <summary>The arc: an optional ordered list of scene cards, each with an id, a purpose, the
    /// cast, a condition, a turn count, the next card, and an anchor. An absent arc is an empty one;
    /// a present arc must be a list of maps and each card needs an id and a purpose.</summary>
    private static IReadOnlyList<ArcCard> ParseArc(JsonNode? node)
    {
        if (node is null) return Array.Empty<ArcCard>();
        if (node is not JsonArray items) throw new FormatException("arc must be a list of scene cards");
        var result = new List<ArcCard>();
        // The index i appears in every error message, for example "arc[2] needs id and purpose".
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i] is not JsonObject map) throw new FormatException($"arc[{i}] must be a map");
            var id = Str(map, "id") ?? "";
            var purpose = Str(map, "purpose") ?? "";
            if (id.Length == 0 || purpose.Length == 0) throw new FormatException($"arc[{i}] needs id and purpose");
            result.Add(new ArcCard
            {
                Id = id,
                Purpose = purpose,
                Cast = TextList(Get(map, "cast"), $"arc[{i}].cast"),
                Until = Source(map, "until") ?? "",
                Turns = (int)Math.Max(1, Math.Round(Num(map, "turns") ?? 1)),
                Next = Str(map, "next") ?? "",
                Anchor = Str(map, "anchor") ?? "",
            });
        }
        return result;
    }

    /// <summary>
    /// Passes: the declared adaptive behavior beneath the world (data, not code). Three declared
    /// kinds, each carrying any context files to ship with it — rolls draw a named instance pool,
    /// assignments bind members to profiles, and authored passes carry their own instructions.
    /// </summary>
    private static IReadOnlyList<PassDef> ParsePasses(JsonNode? node, Func<string, System.IO.Stream>? assets)
    {
        // Pass ids must be unique within the list. Each pass must declare exactly one kind: roll,
        // assign or author.
        if (node is null) return Array.Empty<PassDef>();
        if (node is not JsonArray list) throw new FormatException("passes must be a list");
        var result = new List<PassDef>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] is not JsonObject m) throw new FormatException($"passes[{i}] must be a map");
            var id = Str(m, "id") ?? "";
            if (id.Length == 0) throw new FormatException($"passes[{i}] needs an id");
            // HashSet.Add returns false on a repeat, so a second pass with the same id throws.
            if (!ids.Add(id)) throw new FormatException($"passes[{i}] repeats id '{id}'");
            RollDef? roll = null;
            if (Get(m, "roll") is { } rollValue)
            {
                if (rollValue is not JsonObject rm) throw new FormatException($"passes[{i}].roll must be a map");
                var pool = Str(rm, "pool") ?? "";
                // Take is rounded before the check, so 0.4 becomes 0 and is refused, while 1.6
                // becomes 2.
                var take = (int)Math.Round(Num(rm, "take") ?? 0);
                if (pool.Length == 0 || take < 1) throw new FormatException($"passes[{i}].roll needs pool and take");
                roll = new RollDef(pool, take, TextList(Get(rm, "extras"), $"passes[{i}].roll.extras"));
            }
            AssignDef? assign = null;
            if (Get(m, "assign") is { } assignValue)
            {
                if (assignValue is not JsonObject am) throw new FormatException($"passes[{i}].assign must be a map");
                var members = Str(am, "members") ?? "";
                var profiles = Str(am, "profiles") ?? "";
                if (members.Length == 0 || profiles.Length == 0) throw new FormatException($"passes[{i}].assign needs members and profiles");
                assign = new AssignDef(members, profiles, Str(am, "required") ?? "");
            }
            var author = (Str(m, "author") ?? "").Trim();
            // The three kinds are counted as 0 or 1 each. None, or two together such as roll plus
            // author, throws.
            if ((roll is not null ? 1 : 0) + (assign is not null ? 1 : 0) + (author.Length > 0 ? 1 : 0) != 1)
                throw new FormatException($"passes[{i}] needs exactly one of roll, assign, and author");
            var context = TextList(Get(m, "context"), $"passes[{i}].context");
            // Each context file is opened and disposed right away, only to prove the bundle has
            // it. A null stream throws.
            if (assets is not null) foreach (var file in context)
                    using (assets(file) ?? throw new FormatException($"passes[{i}] context file '{file}' is not in the bundle")) { }
            // A roll's data path is checked here, at load: a path with a wrong shape is a load error.
            var data = Str(m, "data") ?? "";
            if (roll is not null)
            {
                // Only the first dot is checked, and it must not be the first or last character.
                // "hero.data.hp" passes, while "hero", ".hp" and "hero." throw.
                var dot = data.IndexOf('.');
                if (dot < 1 || dot == data.Length - 1) throw new FormatException($"passes[{i}] needs a data path of <entity>.data.<field>");
            }
            // Label, construct and data default to empty text. Cue stamps and slots are parsed
            // with a path prefix so that their errors name this pass.
            result.Add(new PassDef(id, Str(m, "label") ?? "", roll, assign, author, context, Str(m, "construct") ?? "", data, ParseStamps(Get(m, "cues"), $"passes[{i}].cues"), ParseSlots(Get(m, "slots"), $"passes[{i}].slots")));
        }
        return result;
    }

    /// <summary>
    /// Cue stamps map a cue name to a block holding "each", "once" or both. Any other key in the
    /// block is refused.
    /// </summary>
    private static IReadOnlyList<CueStamp> ParseStamps(JsonNode? node, string path)
    {
        if (node is null) return Array.Empty<CueStamp>();
        if (node is not JsonObject map) throw new FormatException($"{path} must be a map of cue to blocks");
        JsonAudit.Current?.Handled(map);
        var stamps = new List<CueStamp>();
        foreach (var (cue, body) in map)
        {
            // An empty block map is refused, so each cue must name at least one of the two.
            if (body is not JsonObject blocks || blocks.Count == 0)
                throw new FormatException($"{path}.{cue} must name each or once");
            JsonAudit.Current?.Handled(blocks);
            foreach (var (key, _) in blocks) if (key is not ("each" or "once"))
                    throw new FormatException($"{path}.{cue} has no field '{key}'");
            // A block that gives only one of the fields stores the other as empty text.
            stamps.Add(new CueStamp(cue, Str(blocks, "each") ?? "", Str(blocks, "once") ?? ""));
        }
        return stamps;
    }

    /// <summary>
    /// Slots accept two shapes. A plain list of names is stored under the single role "Slot", and a
    /// map stores one name list per role.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> ParseSlots(JsonNode? node, string path)
    {
        var slots = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        if (node is null) return slots;
        if (node is JsonArray)
        {
            slots["Slot"] = TextList(node, path);
            return slots;
        }
        if (node is not JsonObject map) throw new FormatException($"{path} must be a list of names or a map of role to names");
        JsonAudit.Current?.Handled(map);
        foreach (var (role, value) in map) slots[role] = TextList(value, $"{path}.{role}");
        return slots;
    }

    /// <summary>The prologue text as a list of excerpts; absent is none.</summary>
    private static IReadOnlyList<string>? ParsePrologue(JsonNode? node)
        => node is null ? null : TextList(node, "prologue");

    /// <summary>Outcomes: an optional ordered list, each with an id, a condition, and the cue it
    /// names. An absent list is empty.</summary>
    private static IReadOnlyList<OutcomeDef> ParseOutcomes(JsonNode? node)
    {
        // Outcomes keep their document order. Each needs an id, a condition and a cue, and the
        // label falls back to the id.
        if (node is null) return Array.Empty<OutcomeDef>();
        if (node is not JsonArray list) throw new FormatException("outcomes must be a list");
        var result = new List<OutcomeDef>();
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] is not JsonObject m) throw new FormatException($"outcomes[{i}] must be a map");
            var id = Str(m, "id") ?? "";
            // The condition goes through Source, so it may be plain text or a "$cel" or
            // "$template" object.
            var when = Source(m, "when") ?? "";
            var cueId = Str(m, "cue") ?? "";
            if (id.Length == 0 || when.Length == 0 || cueId.Length == 0)
                throw new FormatException($"outcomes[{i}] needs id, when, and cue");
            result.Add(new OutcomeDef(id, Str(m, "label") ?? id, when, cueId));
        }
        return result;
    }

    /// <summary>
    /// The shared list reader. Absent gives an empty list, a non-list throws, and any item that
    /// Scalar cannot read as text throws with the given path.
    /// </summary>
    private static IReadOnlyList<string> TextList(JsonNode? node, string path)
    {
        if (node is null) return Array.Empty<string>();
        if (node is not JsonArray values) throw new FormatException($"{path} must be a list of text");
        var result = new List<string>();
        foreach (var value in values)
        {
            var text = Scalar(value) ?? throw new FormatException($"{path} must contain only text");
            result.Add(text);
        }
        return result;
    }

    /// <summary>Just the shell section of a cartridge (or an empty config) — for the entry document,
    /// without loading anything else.</summary>
    public static ShellConfig ReadShell(string doc)
    {
        // The whole document is parsed, but only "shell" is read. A missing or non-map section
        // gives ShellConfig.Default.
        if (Get(Nodes.Parse(doc), "shell") is not JsonObject map) return ShellConfig.Default;
        // The id falls back to the default config's id, and the title to empty text. Boot and
        // gateway stay null when absent, and an unparseable viewport falls back to
        // ViewportSize.Default.
        return new ShellConfig(Str(map, "id") ?? ShellConfig.Default.Id, Str(map, "title") ?? "",
            Str(map, DefaultBoot),
            ViewportSize.TryParse(Str(map, "viewport"), out var viewport) ? viewport : ViewportSize.Default,
            Str(map, "gateway"));
    }

    private static CartridgeMetadata ParseMetadata(JsonObject root, string fallbackId)
    {
        // The id comes from the document or, failing that, from fallbackId, and is passed through
        // Ids.Slug. The title falls back to that id.
        var id = Ids.Slug(Str(root, "id") ?? fallbackId, "cartridge");
        return new CartridgeMetadata(id, Str(root, "title") ?? id, Str(root, "author") ?? "",
            Str(root, "version") ?? "", Str(root, "description") ?? "");
    }

    private static IReadOnlyDictionary<string, CueScript> ParseCues(JsonNode? node)
    {
        var cues = new Dictionary<string, CueScript>(StringComparer.Ordinal);
        // Cues are keyed by their own Id, so a later cue with a repeated id replaces the earlier
        // one.
        foreach (var cue in CueJson.Parse(node)) cues[cue.Id] = cue;
        return cues;
    }

    /// <summary>
    /// Builds four case-insensitive tables: tasks, plus the dialog, decision and sense phase
    /// configs of NPC brain tasks. The order matters, because npc is resolved before the tiers and
    /// the tiers before explicit brain maps, so each layer can inherit from the one before.
    /// </summary>
    private static LlmConfig ParseLlm(JsonNode? node)
    {
        var map = node as JsonObject;
        var tasks = new Dictionary<string, LlmTaskConfig>(StringComparer.OrdinalIgnoreCase);
        var dialog = new Dictionary<string, LlmTaskConfig>(StringComparer.OrdinalIgnoreCase);
        var decision = new Dictionary<string, LlmTaskConfig>(StringComparer.OrdinalIgnoreCase);
        var sense = new Dictionary<string, LlmTaskConfig>(StringComparer.OrdinalIgnoreCase);
        var taskMaps = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        // The first pass sorts entries. An "off" scalar becomes a config with no models and no
        // settings, and a map is kept for later parsing. Any other value, or an empty id, is
        // skipped.
        if (map is not null && Get(map, "tasks") is JsonObject tasksMap)
        {
            JsonAudit.Current?.Handled(tasksMap);
            foreach (var (id, value) in tasksMap)
            {
                if (id is null or { Length: 0 }) continue;
                if (value is JsonValue && Scalar(value)?.ToLowerInvariant() == "off")
                {
                    tasks[id] = new LlmTaskConfig(id, "", Array.Empty<string>(), null, null, null, null, null, null, null, null);
                    continue;
                }
                if (value is JsonObject taskMap) taskMaps[id] = taskMap;
            }
        }
        // Resolution order for npc: an "off" entry wins, then an explicit map, then
        // LlmDefaults.Npc().
        var npc = tasks.TryGetValue("npc", out var existing) ? existing : taskMaps.TryGetValue("npc", out var npcMap) ? ParseLlmTask("npc", npcMap) : LlmDefaults.Npc();
        tasks["npc"] = npc;
        // npcTask stays null when npc has no map, and ParseNpcPhase then just returns the
        // inherited config.
        taskMaps.TryGetValue("npc", out var npcTask);
        var npcDialog = ParseNpcPhase("npc", npcTask, "dialog", npc);
        var npcDecision = ParseNpcPhase("npc", npcTask, "decision", npc);
        // The sense phase inherits from LlmDefaults.Sense(), not from the npc task, so npc models
        // do not flow into sense.
        var npcSense = ParseNpcPhase("npc", npcTask, "sense", LlmDefaults.Sense());
        dialog["npc"] = npcDialog;
        decision["npc"] = npcDecision;
        sense["npc"] = npcSense;
        // Each default tier gets a brain task id unless that id is already present, for example
        // from an "off" entry. Its task and dialog configs take the tier's dialog models, while
        // decision and sense keep npc's models.
        foreach (var tier in LlmDefaults.Tiers)
        {
            var id = LlmTaskIds.BrainTask(tier.Name);
            if (tasks.ContainsKey(id)) continue;
            tasks[id] = npc.With(id, tier.Dialog);
            dialog[id] = npcDialog.With(id, tier.Dialog);
            decision[id] = npcDecision.With(id, npcDecision.Models);
            sense[id] = npcSense.With(id, npcSense.Models);
        }
        // Pass follows the same rule as npc: "off", then a map, then LlmDefaults.Pass().
        var pass = tasks.TryGetValue("pass", out var existingPass) ? existingPass : taskMaps.TryGetValue("pass", out var passMap) ? ParseLlmTask("pass", passMap) : LlmDefaults.Pass();
        tasks["pass"] = pass;
        // Remaining task maps are parsed here. npc and pass were handled above and are skipped.
        foreach (var (id, task) in taskMaps)
        {
            if (id.Equals("npc", StringComparison.OrdinalIgnoreCase) || id.Equals("pass", StringComparison.OrdinalIgnoreCase)) continue;
            // Pass tasks inherit from the resolved pass config. Other non-brain tasks get the
            // defaults chosen inside ParseLlmTask, if any.
            if (LlmTaskIds.IsPassTask(id)) tasks[id] = ParseLlmTask(id, task, pass);
            else if (!LlmTaskIds.IsBrain(id)) tasks[id] = ParseLlmTask(id, task);
            else
            {
                // For a brain id, the map is layered over the tier defaults filled in above, or
                // over npc's configs if the id is not a default tier.
                var npcTier = tasks.TryGetValue(id, out var tier) ? tier : npc;
                var npcDialogTier = dialog.TryGetValue(id, out var tierDialog) ? tierDialog : npcDialog;
                var npcDecisionTier = decision.TryGetValue(id, out var tierDecision) ? tierDecision : npcDecision;
                tasks[id] = ParseLlmTask(id, task, npcTier);
                var taskDialog = ParseLlmTask(id, task, npcDialogTier);
                var taskDecision = ParseLlmTask(id, task, npcDecisionTier);
                var taskSense = sense.TryGetValue(id, out var tierSense) ? tierSense : npcSense;
                // Each phase is parsed from the task's own "dialog", "decision" or "sense"
                // sub-map, on top of the task-level result for this id.
                dialog[id] = ParseNpcPhase(id, task, "dialog", taskDialog);
                decision[id] = ParseNpcPhase(id, task, "decision", taskDecision);
                sense[id] = ParseNpcPhase(id, task, "sense", taskSense);
            }
        }
        return new LlmConfig(tasks, dialog, decision, sense);
    }

    /// <summary>
    /// Returns inherit when there is no task map or it lacks this phase key. A present value that
    /// is not a map throws.
    /// </summary>
    private static LlmTaskConfig ParseNpcPhase(string id, JsonObject? task, string phase, LlmTaskConfig inherit)
    {
        if (task is null || Get(task, phase) is not {} node) return inherit;
        return node is JsonObject map ? ParseLlmTask(id, map, inherit) : throw new FormatException($"llm.tasks.{id}.{phase} must be a mapping");
    }

    /// <summary>
    /// When no parent is given, the ids "scene", "performance" and "pass" (in any case) inherit
    /// their LlmDefaults. Any other id has no parent.
    /// </summary>
    private static LlmTaskConfig ParseLlmTask(string id, JsonObject map, LlmTaskConfig? inherit = null)
    {
        inherit ??= id.Equals("scene", StringComparison.OrdinalIgnoreCase) ? LlmDefaults.Scene() : id.Equals("performance", StringComparison.OrdinalIgnoreCase) ? LlmDefaults.Performance() : id.Equals("pass", StringComparison.OrdinalIgnoreCase) ? LlmDefaults.Pass() : null;
        var models = StrList(Get(map, "models"));
        var voices = StrList(Get(map, "voices"));
        // The inherited models are used only when this map lists none. A non-empty list replaces
        // them entirely.
        if (models.Count == 0 && inherit?.Models is { Count: > 0 }) models = inherit.Models;
        // npc with no models anywhere gets a fixed default model id.
        if (models.Count == 0 && id.Equals("npc", StringComparison.OrdinalIgnoreCase)) models = new[] { "anthropic/claude-sonnet-5" };
        // A "tts" task falls back to a fixed model. When it gives no voices, the voice pool comes
        // from Voices.DefaultPool for its first model.
        if (id.Equals("tts", StringComparison.OrdinalIgnoreCase))
        {
            if (models.Count == 0) models = new[] { "tts/kokoro" };
            if (voices.Count == 0) voices = Voices.DefaultPool(models[0]);
        }
        // Each scalar field takes the local value first and the inherited value second. Integer
        // fields are truncated, so a maxTokens of 100.7 becomes 100. Instructions are joined, not
        // replaced.
        return new LlmTaskConfig(
            id,
            Str(map, "surface") ?? inherit?.Surface ?? "",
            models,
            Num(map, "temperature") ?? inherit?.Temperature,
            (int?)Num(map, "maxTokens") ?? inherit?.MaxTokens,
            (int?)Num(map, "timeoutSeconds") ?? inherit?.TimeoutSeconds,
            (int?)Num(map, "chainBudget") ?? inherit?.ChainBudget,
            voices,
            Num(map, "speed") ?? inherit?.Speed,
            Str(map, "lang") ?? inherit?.Lang,
            Join(inherit?.Instructions, Str(map, "instructions")));
    }

    /// <summary>
    /// Both parts are trimmed, and an empty side is dropped. Inherited " Be brief " and local "Stay
    /// calm" give "Be brief\nStay calm".
    /// </summary>
    private static string Join(string? inherited, string? local)
    {
        inherited = inherited?.Trim();
        local = local?.Trim();
        if (string.IsNullOrEmpty(inherited)) return local ?? "";
        if (string.IsNullOrEmpty(local)) return inherited;
        return inherited + "\n" + local;
    }

    /// <summary>
    /// Num and Bool take a null map, so every field still gets its default when "render" is absent.
    /// </summary>
    private static RenderConfig ParseRender(JsonNode? node)
    {
        var map = node as JsonObject;
        var pipeline = map is not null ? Str(map, "pipeline") ?? "standard" : "standard";
        const int MinimumPixelScale = 1;
        // The cast truncates before the clamp, so 3.9 becomes 3 and 0 or a negative value becomes
        // 1.
        var pixelScale = Math.Max(MinimumPixelScale, (int)(Num(map, "pixelScale") ?? 1));
        var sceneHeight = (int)(Num(map, "sceneHeight") ?? 0);
        var uiHeight = (int)(Num(map, "uiHeight") ?? 0);
        var shading = map is null ? null : Str(map, "shading");
        // Bands stays null when absent, so an unset value can be told apart from 0.
        var bands = Num(map, "bands") is {} bandsText ? (int?)bandsText : null;
        var blink = Bool(map, "blink") ?? true;
        var style = map is not null ? Str(map, "style") ?? "" : "";
        return new RenderConfig(pipeline, pixelScale, sceneHeight, uiHeight, shading, bands, blink, style);
    }

    /// <summary>
    /// A missing pulse gives null. A bare number is the interval in seconds, and a map can set each
    /// field.
    /// </summary>
    private static PulseConfig? ParsePulse(JsonNode? node)
    {
        if (node is null) return null;
        if (node is JsonValue)                       // pulse: 8 — bare seconds, burst defaults
        {
            // The scalar is parsed with the invariant culture, so "8" or "8.5" reads as seconds
            // and text like "fast" throws.
            if (!double.TryParse(Scalar(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var every))
                throw new FormatException($"pulse must be seconds or a policy map, got '{Scalar(node)}'");
            // These burst defaults match the fallbacks used by the map form below.
            return new PulseConfig(every, 3, 4, 8, 1.5);
        }
        if (node is not JsonObject map) throw new FormatException("pulse must be seconds or a policy map");
        // Bursts is truncated to an int. An empty map gives 8, 3, 4, 8 and 1.5.
        return new PulseConfig(Num(map, "every") ?? 8, (int)(Num(map, "bursts") ?? 3),
            Num(map, "playerRange") ?? 4, Num(map, "intentGrace") ?? 8, Num(map, "turnPause") ?? 1.5);
    }

    private static GridConfig ParseGrid(JsonNode? node)
    {
        var map = node as JsonObject;
        // With no "grid" map the cell is 1 and the turn is 45.
        return new GridConfig(Num(map, "cell") ?? 1, Num(map, "turn") ?? 45);
    }

    private static IReadOnlyDictionary<string, DuetDef> ParseDuets(JsonNode? node)
    {
        var result = new Dictionary<string, DuetDef>(StringComparer.Ordinal);
        AddDuets(node, result);
        return result;
    }

    /// <summary>
    /// A missing or non-map "duets" field adds nothing. Each raw key goes through Duets.Key, and
    /// two keys that give the same result leave the later duet.
    /// </summary>
    private static void AddDuets(JsonNode? node, Dictionary<string, DuetDef> duets)
    {
        if (node is not JsonObject map) return;
        JsonAudit.Current?.Handled(map);
        foreach (var (rawId, value) in map)
        {
            var duet = ParseDuet(Duets.Key(rawId), value);
            duets[duet.Id] = duet;
        }
    }

    private static DuetDef ParseDuet(string id, JsonNode? node)
    {
        if (node is not JsonObject map) throw new FormatException($"duet '{id}' must be a map");
        // Span defaults to 0.9 and duration to 2. Text is optional, but both role gestures are
        // required.
        return new DuetDef(id, Num(map, "span") ?? 0.9, Num(map, "duration") ?? 2,
            RoleGesture(map, "lead", id), RoleGesture(map, "follow", id), Str(map, "text") ?? "",
            RoleYaw(map, "lead"), RoleYaw(map, "follow"));
    }

    /// <summary>
    /// A role is either a bare gesture string or a map with "gesture". Blank or missing text
    /// throws, and the result is trimmed.
    /// </summary>
    private static string RoleGesture(JsonObject map, string key, string id)
    {
        var node = Get(map, key);
        var text = Scalar(node) ?? (node is JsonObject roleMap ? Str(roleMap, "gesture") : null);
        if (string.IsNullOrWhiteSpace(text)) throw new FormatException($"duet '{id}' needs a {key} gesture");
        return text.Trim();
    }

    /// <summary>
    /// Yaw can only come from the map form of a role. A bare string role, or no yaw, gives 0.
    /// </summary>
    private static double RoleYaw(JsonObject map, string key)
        => Get(map, key) is JsonObject roleMap ? Num(roleMap, "yaw") ?? 0 : 0;

    private static UiConfig ParseUi(JsonNode? node)
    {
        var map = node as JsonObject;
        var bubble = Child(node, "bubble") as JsonObject;
        // The three switches default to true, even when there is no "ui" map at all.
        var slash = Bool(map, "slashCommands") ?? true;
        var hints = Bool(map, "hints") ?? true;
        var input = Bool(map, "input") ?? true;
        // Each colour falls back to its palette value when the bubble map is absent. Within the
        // map, DrawOps.Hex is given the same fallback.
        var bubbleBg = bubble is null ? Palette.BubbleBg : DrawOps.Hex(Str(bubble, "background") ?? "", Palette.BubbleBg);
        var bubbleText = bubble is null ? Palette.Ink : DrawOps.Hex(Str(bubble, "text") ?? "", Palette.Ink);
        // The border falls back to the resolved text colour, so setting only "text" recolours the
        // border too.
        var bubbleBorder = bubble is null ? bubbleText : DrawOps.Hex(Str(bubble, "border") ?? "", bubbleText);
        var wordmark = map is null ? "" : (Str(map, "wordmark") ?? "").Trim();
        return new UiConfig(slash, hints, input, bubbleBg, bubbleText, bubbleBorder, wordmark);
    }

    /// <summary>
    /// Most timings live under "lifetime". Only "fade" is read from the dialogue map itself, and
    /// every field falls back to DialogueTiming.Default.
    /// </summary>
    private static DialogueTiming ParseDialogue(JsonNode? node)
    {
        var map = node as JsonObject;
        var life = Child(node, "lifetime") as JsonObject;
        var d = DialogueTiming.Default;
        return new DialogueTiming(
            Num(life, "min") ?? d.Min,
            Num(life, "max") ?? d.Max,
            Num(life, "chars") ?? d.Chars,
            Num(life, "audio") ?? d.Audio,
            Num(life, "linger") ?? d.Linger,
            Num(map, "fade") ?? d.Fade,
            Num(life, "playerLinger") ?? d.PlayerLinger);
    }

    /// <summary>Controls are declared actions: a button verb/target/object+if/label, or a text field.
    /// A list gets ids by position; a map is keyed by id.</summary>
    private static IReadOnlyList<UiControl> ParseControls(JsonNode? node)
    {
        // In list form only map items count toward ids, because i++ runs inside the Add. The list
        // [map, "x", map] gives control_0 and control_1.
        var controls = new List<UiControl>();
        if (node is JsonArray list)
        {
            var i = 0;
            foreach (var value in list) if (value is JsonObject map) controls.Add(ParseControl("control_" + i++, map));
            return controls;
        }
        // A map keys controls by id, and non-map values are skipped. Anything other than a list or
        // a map gives no controls.
        if (node is not JsonObject declared) return controls;
        JsonAudit.Current?.Handled(declared);
        foreach (var (id, value) in declared)
            if (value is JsonObject map) controls.Add(ParseControl(id, map));
        return controls;
    }

    /// <summary>
    /// Builds one control. The command is the verb, or the control id when there is no verb.
    /// </summary>
    private static UiControl ParseControl(string id, JsonObject map)
    {
        var verb = Str(map, "verb");
        var kind = ParseControlKind(Str(map, "type"));
        var bind = Source(map, "bind") ?? "";
        var field = Str(map, "field") ?? "";
        // A default button with no verb but with a bind or field is turned into a text field.
        if (kind == UiControlKind.Button && verb is null && (bind.Length > 0 || field.Length > 0)) kind = UiControlKind.Text;
        var command = verb ?? id;
        return new UiControl(id, Str(map, "label") ?? "", command, Str(map, "target") ?? "", Str(map, "object"),
            Source(map, "if"), kind, bind, field,
            Str(map, "placeholder") ?? "",
            Str(map, "submit") ?? "",
            (int)Math.Round(Num(map, "rows") ?? 5));
    }

    /// <summary>
    /// The type is trimmed and lower-cased before matching, so " TextArea " is accepted. Absent or
    /// empty means a button, and an unknown type throws.
    /// </summary>
    private static UiControlKind ParseControlKind(string? value)
    {
        var kind = value?.Trim().ToLowerInvariant();
        return kind switch
        {
            null or "" or "button" => UiControlKind.Button,
            "text" => UiControlKind.Text,
            "textarea" => UiControlKind.TextArea,
            _ => throw new FormatException($"unknown ui control type '{kind}'"),
        };
    }

    /// <summary>
    /// Only the "builtins" sub-map of "actions" is read. The result is keyed case-insensitively by
    /// the parsed verb, which need not equal the JSON key.
    /// </summary>
    private static IReadOnlyDictionary<string, ActionSpec> ParseActions(JsonNode? node)
    {
        var map = node as JsonObject;
        var builtins = map is null ? null : Get(map, "builtins") as JsonObject;
        var result = new Dictionary<string, ActionSpec>(StringComparer.OrdinalIgnoreCase);
        if (builtins is null) return result;
        JsonAudit.Current?.Handled(builtins);
        foreach (var (key, value) in builtins)
        {
            // A builtin whose value is not a map is still parsed, with an empty value map.
            var values = value is JsonObject behavior ? SceneJson.ValueMap(behavior) : new Dictionary<string, SceneValue>(StringComparer.Ordinal);
            var one = ActionJson.One(key, values);
            result[one.Verb] = one;
        }
        return result;
    }

    private static string? Scalar(JsonNode? node) => Nd.Scalar(node);

    internal static JsonNode? Get(JsonObject map, string key) => Nd.Get(map, key);

    private static JsonNode? Child(JsonNode? node, string key) => Nd.Child(node, key);

    internal static string? Str(JsonObject map, string key) => Nd.Str(map, key);

    /// <summary>
    /// An object value is read as an expression: "$cel" first, then "$template". Its "$site" key is
    /// marked on the audit. Any other value is read as a scalar.
    /// </summary>
    private static string? Source(JsonObject map, string key)
    {
        if (Get(map, key) is JsonObject value)
        {
            JsonAudit.Current?.Key(value, "$site");
            return Str(value, "$cel") ?? Str(value, "$template");
        }
        return Scalar(Get(map, key));
    }

    private static double? Num(JsonObject? map, string key) => Nd.Num(map, key);

    private static bool? Bool(JsonObject? map, string key) => Nd.Bool(map, key);

    private static IReadOnlyList<string> StrList(JsonNode? node) => Nd.StrList(node);
}
