/*
 * Describes per-stage model settings and turns them into chat requests that must answer in a given
 * JSON schema. CharacterAuthoringStage holds a stage's settings. CharacterAuthoringDefaults
 * supplies one preset for each of four authoring steps. CharacterAuthoringRequest copies a stage
 * into a request.
 */
using System;
using Drama;
using TalkyLlm;

namespace GameRunner;

/// <summary>
/// Model is required and trimmed. A blank reasoning value becomes null and any other is trimmed and
/// lowercased. A null temperature or token limit is passed on as unset.
/// </summary>
public sealed class CharacterAuthoringStage {
    public CharacterAuthoringStage(string model, double? temperature = null, int? maxTokens = null, string? reasoning = null) {
        if (string.IsNullOrWhiteSpace(model)) throw new ArgumentException("A model is required.", nameof(model));
        Model = model.Trim(); Temperature = temperature; MaxTokens = maxTokens; Reasoning = string.IsNullOrWhiteSpace(reasoning)
            ? null : reasoning.Trim().ToLowerInvariant();
    }
    public string Model { get; }
    public double? Temperature { get; }
    public int? MaxTokens { get; }
    public string? Reasoning { get; }
}

/// <summary>
/// Review is the only preset at temperature 0. Design and Layer use the same model with high
/// reasoning. No preset sets a token limit.
/// </summary>
public static class CharacterAuthoringDefaults {
    /// <summary>High-reasoning creative design: GPT-5.6 Sol at temperature 0.8.</summary>
    public static CharacterAuthoringStage Design() => new("openai/gpt-5.6-sol", temperature: 0.8, reasoning: "high");
    public static CharacterAuthoringStage Review()   => new("google/gemini-3.1-pro-preview", temperature: 0);
    public static CharacterAuthoringStage Core()     => new("anthropic/claude-opus-5", temperature: 0.7);
    public static CharacterAuthoringStage Layer()    => new("openai/gpt-5.6-sol", temperature: 0.4, reasoning: "high");
}

internal static class CharacterAuthoringRequest {
    public static TalkyGenerateRequest Create(CharacterAuthoringStage stage, string task, string schema, string name) {
        // The request id is the task name, a hyphen and a 32-digit hex GUID, so each call gets a
        // distinct id.
        var request = new TalkyGenerateRequest { RequestId = task + "-" + Guid.NewGuid().ToString("N"), Surface = "chat", Model = stage.Model };
        request.Params.Temperature = stage.Temperature; request.Params.MaxTokens = stage.MaxTokens;
        request.Params.ResponseFormat = TalkyResponseFormat.JsonSchema(name, schema, true);
        // A reasoning block is attached only when the stage names an effort.
        if (stage.Reasoning is not null) request.Reasoning = new TalkyReasoning { Effort = stage.Reasoning };
        request.Metadata["task"] = task;
        return request;
    }
}
