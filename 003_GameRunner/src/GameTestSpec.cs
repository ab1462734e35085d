using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameRunner;

/// <summary>
/// A game test fixture, read from JSON with camel-case names: the run to play (cue, turns, seed,
/// scripted steps, beat length) and what it must show (events, state at checkpoints and at the end).
/// </summary>
public sealed class GameTestSpec
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true };

    public string Cue { get; set; } = "";
    public int Turns { get; set; }
    public long Seed { get; set; } = 1;
    public IReadOnlyList<SimStep> Steps { get; set; } = Array.Empty<SimStep>();
    /// <summary>As <see cref="SimOptions.BeatTicks"/>: by default a beat never runs out on its own.</summary>
    public int BeatTicks { get; set; } = int.MaxValue;
    public IReadOnlyList<GameTestCheckpoint> Checkpoints { get; set; } = Array.Empty<GameTestCheckpoint>();
    public IReadOnlyList<GameTestEvent> Events { get; set; } = Array.Empty<GameTestEvent>();
    public IReadOnlyList<GameTestState> State { get; set; } = Array.Empty<GameTestState>();

    /// <summary>Malformed JSON is a <see cref="FormatException"/>, as a spec that reads as null is.</summary>
    public static GameTestSpec Parse(string json)
    {
        try { return JsonSerializer.Deserialize<GameTestSpec>(json, Json) ?? throw new FormatException("game test spec is null"); }
        catch (JsonException e) { throw new FormatException("game test spec: " + e.Message, e); }
    }
}

/// <summary>State expected once <see cref="After"/> scripted steps have played and the story settled.</summary>
public sealed class GameTestCheckpoint
{
    public int After { get; set; }
    public IReadOnlyList<GameTestState> State { get; set; } = Array.Empty<GameTestState>();
}

/// <summary>An entity's state field (dotted for nested maps) and the value expected there.</summary>
public sealed class GameTestState
{
    public string Entity { get; set; } = "";
    public string Field { get; set; } = "";
    public JsonNode? Value { get; set; }
}

/// <summary>An event the episode must hold; empty names and null conditions match anything.</summary>
public sealed class GameTestEvent
{
    public string Actor { get; set; } = "";
    public string Verb { get; set; } = "";
    public JsonObject? Roles { get; set; }
    public JsonNode? Value { get; set; }
    /// <summary>Fields expected in the map the event's value decodes to.</summary>
    public JsonObject? Values { get; set; }
}
