/*
 * Holds the cartridge's LLM job settings keyed by task id and answers lookups with fallbacks.
 * LlmTaskIds builds and recognizes lowercase "npc." brain ids and "pass." task ids, LlmDefaults
 * supplies built-in task configs, and LlmConfig fills each missing core task from those defaults
 * when constructed. Brain lookups resolve a named brain to its own task or fall back to the npc
 * task, and per-phase tables for dialog, decision and sense can override that choice per brain.
 * All of LlmConfig's task tables compare keys case-insensitively.
 */
using System;
using System.Collections.Generic;

namespace GameRunner;

/// <summary>Stable task ids for LLM jobs.</summary>
public static class LlmTaskIds
{
    public const string Npc = "npc";
    public const string Tts = "tts";
    public const string Performance = "performance";
    public const string Scene = "scene";
    public const string Pass = "pass";
    public const string Tag = "tag";
    public const string BrainPrefix = "npc.";
    public const string PassPrefix = "pass.";

    /// <summary>
    /// The length check rejects the bare prefix, so "npc." alone is not a brain id while
    /// "NPC.Guard" is.
    /// </summary>
    public static bool IsBrain(string id) =>
        id.Length > BrainPrefix.Length && id.StartsWith(BrainPrefix, StringComparison.OrdinalIgnoreCase);

    public static string BrainTask(string name) => BrainPrefix + name.Trim().ToLowerInvariant();
    /// <summary>
    /// Expects an id that already passed IsBrain; it cuts the prefix length without checking, so
    /// "npc.Guard" gives "guard".
    /// </summary>
    public static string BrainName(string taskId) => taskId[BrainPrefix.Length..].ToLowerInvariant();

    public static bool IsPassTask(string id) =>
        id.Length > PassPrefix.Length && id.StartsWith(PassPrefix, StringComparison.OrdinalIgnoreCase);

    public static string PassTask(string name) => PassPrefix + name.Trim().ToLowerInvariant();
}

/// <summary>Provider model defaults shared by cartridge config parsers.</summary>
public static class LlmDefaults
{
    public const string NpcModel = "anthropic/claude-sonnet-5";
    public const string SmartModel = "anthropic/claude-opus-5";
    public const string RawModel = "cognitivecomputations/dolphin-mistral-24b-venice-edition";
    public const string SenseModel = "anthropic/claude-haiku-4.5";
    public const string TtsModel = "tts/kokoro";

    /// <summary>
    /// Each tier lists models in preference order, and both end with the default npc model.
    /// </summary>
    public static readonly IReadOnlyList<LlmTier> Tiers = new[]
    {
        new LlmTier("smart", new[] { SmartModel, NpcModel }),
        new LlmTier("raw", new[] { RawModel, NpcModel }),
    };

    public static readonly IReadOnlyList<string> Voices = World.Voices.KokoroHouse;

    public static LlmTaskConfig Npc() => new(LlmTaskIds.Npc, "chat", new[] { NpcModel }, null, null, null, null);
    /// <summary>
    /// Sense reuses the npc task id with its own model, temperature 0 and a 20-second timeout;
    /// LlmConfig uses it as the sense-phase fallback rather than putting it in the task table.
    /// </summary>
    public static LlmTaskConfig Sense() => new(LlmTaskIds.Npc, "chat", new[] { SenseModel }, 0, null, 20, null);
    public static LlmTaskConfig Tts() => new(LlmTaskIds.Tts, "speech", new[] { TtsModel }, null, null, null, null, Voices);
    public static LlmTaskConfig Performance() => new(LlmTaskIds.Performance, "chat", new[] { SenseModel }, 0.7, 80, 2, null);
    public static LlmTaskConfig Scene() => new(LlmTaskIds.Scene, "chat", new[] { NpcModel }, 0.8, null, 60, null);
    public static LlmTaskConfig Tag() => new(LlmTaskIds.Tag, "chat", new[] { SenseModel }, 0.0, 80, 20, null);
    public static LlmTaskConfig Pass() => new(LlmTaskIds.Pass, "chat", new[] { SmartModel, NpcModel }, 0.7, 16384, 300, null);
}

public sealed class LlmTaskConfig
{
    public LlmTaskConfig(
        string id,
        string surface,
        IReadOnlyList<string> models,
        double? temperature,
        int? maxTokens,
        int? timeoutSeconds,
        int? chainBudget,
        IReadOnlyList<string>? voices = null,
        double? speed = null,
        string? lang = null,
        string? instructions = null)
    {
        // The id is lowercased before the surface default is chosen, so id "TTS" with a blank
        // surface still gets "speech".
        Id = id.Trim().ToLowerInvariant();
        Surface = string.IsNullOrWhiteSpace(surface) ? DefaultSurface(Id) : surface.Trim().ToLowerInvariant();
        Models = models;
        Temperature = temperature;
        MaxTokens = maxTokens;
        TimeoutSeconds = timeoutSeconds;
        // Missing or non-positive chain budgets become 4 and non-positive speeds become null, so 0
        // and -1 behave like unset.
        ChainBudget = chainBudget is > 0 ? chainBudget.Value : 4;
        Voices = voices ?? Array.Empty<string>();
        Speed = speed is > 0 ? speed : null;
        Lang = string.IsNullOrWhiteSpace(lang) ? null : lang.Trim().ToLowerInvariant();
        Instructions = instructions?.Trim() ?? "";
    }

    public string Id { get; }
    public string Surface { get; }
    public IReadOnlyList<string> Models { get; }
    public double? Temperature { get; }
    public int? MaxTokens { get; }
    public int? TimeoutSeconds { get; }
    public int ChainBudget { get; }
    public IReadOnlyList<string> Voices { get; }
    public double? Speed { get; }
    public string? Lang { get; }
    public string Instructions { get; }
    public string? Model => Models.Count > 0 ? Models[0] : null;

    /// <summary>
    /// Copies every setting except id and models; the new id still goes through the constructor's
    /// trimming and lowercasing.
    /// </summary>
    public LlmTaskConfig With(string id, IReadOnlyList<string> models) =>
        new(id, Surface, models, Temperature, MaxTokens, TimeoutSeconds, ChainBudget, Voices, Speed, Lang, Instructions);

    private static string DefaultSurface(string id) => id == LlmTaskIds.Tts ? "speech" : "chat";
}

public sealed class LlmConfig
{
    private readonly IReadOnlyDictionary<string, LlmTaskConfig> _tasks;
    private readonly IReadOnlyDictionary<string, LlmTaskConfig> _dialog;
    private readonly IReadOnlyDictionary<string, LlmTaskConfig> _decision;
    private readonly IReadOnlyDictionary<string, LlmTaskConfig> _sense;

    public LlmConfig(
        IReadOnlyDictionary<string, LlmTaskConfig> tasks,
        IReadOnlyDictionary<string, LlmTaskConfig>? dialog = null,
        IReadOnlyDictionary<string, LlmTaskConfig>? decision = null,
        IReadOnlyDictionary<string, LlmTaskConfig>? sense = null)
    {
        // Copies the caller's tasks into a case-insensitive table, then adds a default for each
        // core task the cartridge left out, so Npc, Performance, Scene, Tag and the pass fallback
        // always resolve. Two supplied ids that differ only in case make this copy throw.
        var byId = new Dictionary<string, LlmTaskConfig>(tasks, StringComparer.OrdinalIgnoreCase);
        if (!byId.ContainsKey(LlmTaskIds.Npc)) { byId[LlmTaskIds.Npc] = LlmDefaults.Npc(); }
        if (!byId.ContainsKey(LlmTaskIds.Tts)) { byId[LlmTaskIds.Tts] = LlmDefaults.Tts(); }
        if (!byId.ContainsKey(LlmTaskIds.Performance)) { byId[LlmTaskIds.Performance] = LlmDefaults.Performance(); }
        if (!byId.ContainsKey(LlmTaskIds.Scene)) { byId[LlmTaskIds.Scene] = LlmDefaults.Scene(); }
        if (!byId.ContainsKey(LlmTaskIds.Pass)) { byId[LlmTaskIds.Pass] = LlmDefaults.Pass(); }
        if (!byId.ContainsKey(LlmTaskIds.Tag)) { byId[LlmTaskIds.Tag] = LlmDefaults.Tag(); }
        _tasks = byId;
        // Dialog and decision fall back to the resolved npc task, which may be cartridge-supplied,
        // while sense falls back to the built-in sense default.
        _dialog = Phases(dialog, byId[LlmTaskIds.Npc]);
        _decision = Phases(decision, byId[LlmTaskIds.Npc]);
        _sense = Phases(sense, LlmDefaults.Sense());
    }

    private static IReadOnlyDictionary<string, LlmTaskConfig> Phases(
        IReadOnlyDictionary<string, LlmTaskConfig>? phases, LlmTaskConfig fallback)
    {
        var byId = phases is null
            ? new Dictionary<string, LlmTaskConfig>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, LlmTaskConfig>(phases, StringComparer.OrdinalIgnoreCase);
        if (!byId.ContainsKey(LlmTaskIds.Npc)) { byId[LlmTaskIds.Npc] = fallback; }
        return byId;
    }

    public IReadOnlyDictionary<string, LlmTaskConfig> Tasks => _tasks;
    public LlmTaskConfig Npc => Task(LlmTaskIds.Npc);
    public LlmTaskConfig? Tts => Find(LlmTaskIds.Tts);
    public LlmTaskConfig Performance => Task(LlmTaskIds.Performance);
    public LlmTaskConfig Scene => Task(LlmTaskIds.Scene);
    public LlmTaskConfig Tag => Task(LlmTaskIds.Tag);

    /// <summary>
    /// Find trims and lowercases the id before lookup; Task falls back to the npc config, which the
    /// constructor guarantees exists.
    /// </summary>
    public LlmTaskConfig Task(string id) => Find(id) ?? Npc;
    public LlmTaskConfig? Find(string id) => _tasks.TryGetValue(id.Trim().ToLowerInvariant(), out var task) ? task : null;
    /// <summary>
    /// A per-pass task such as "pass.intro" wins; otherwise the shared pass task, which always
    /// exists.
    /// </summary>
    public LlmTaskConfig Pass(string passId) => Find(LlmTaskIds.PassTask(passId)) ?? Task(LlmTaskIds.Pass);

    public LlmTaskConfig Brain(string? name) => !string.IsNullOrWhiteSpace(name) && Find(LlmTaskIds.BrainTask(name!)) is { } found ? found : Npc;

    public LlmTaskConfig Brain(string? name, NpcPhase phase)
    {
        // A known brain uses its "npc.name" key; unknown and blank names use the npc key. If the
        // phase table lacks that key, sense returns its npc entry and the other phases defer to
        // Brain(name). With only an "npc.guard" task and no phase tables, Brain("Guard", Dialog)
        // misses in _dialog and returns the "npc.guard" task.
        var key = !string.IsNullOrWhiteSpace(name) && HasBrain(name) ? LlmTaskIds.BrainTask(name!) : LlmTaskIds.Npc;
        var phases = phase switch { NpcPhase.Dialog => _dialog, NpcPhase.Decision => _decision, _ => _sense };
        if (phases.TryGetValue(key, out var scoped)) { return scoped; }
        return phase == NpcPhase.Sense ? _sense[LlmTaskIds.Npc] : Brain(name);
    }

    /// <summary>
    /// Blank names report true because they stand for the default npc brain.
    /// </summary>
    public bool HasBrain(string? name) => string.IsNullOrWhiteSpace(name) || Find(LlmTaskIds.BrainTask(name!)) is not null;

    public IReadOnlyList<string> BrainNames
    {
        get
        {
            // Starts with an empty name for the default brain, then adds each brain task's
            // lowercased name in the table's enumeration order.
            var names = new List<string> { "" };
            foreach (var id in _tasks.Keys)
            {
                if (LlmTaskIds.IsBrain(id)) { names.Add(LlmTaskIds.BrainName(id)); }
            }
            return names;
        }
    }
}
