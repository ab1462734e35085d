/*
 * Runs named cue tasks for scenes. A registry maps task names to async handlers. The "data"
 * handler reads a field of a game entity, and when the field is missing it can wait on pass
 * progress for it. StructuredTaskLlm sends a developer instruction and a brief to an LLM, falls
 * back across the configured models, and reads the JSON reply into a map of allowed fields. Its
 * static helpers pull typed values from such maps and check their length and braces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SceneMaker;
using SceneMaker.Parsing;
using TalkyLlm;
using World;

namespace GameRunner;

public sealed class CueTaskRegistry : ICueTaskRunner {
  /// <summary>
  /// Keys compare case-insensitively, so "Scene" and "scene" reach the same handler.
  /// </summary>
  private readonly Dictionary<string, Func<CueTaskRequest, CancellationToken, Task<SceneValue>>> _tasks =
    new(StringComparer.OrdinalIgnoreCase);

  public CueTaskRegistry Add(
    string name,
    Func<CueTaskRequest, CancellationToken, Task<SceneValue>> task
  ) {
    // Names are trimmed before they are stored. Adding a name again replaces the earlier handler
    // instead of throwing.
    _tasks[name.Trim()] = task;
    return this;
  }

  /// <summary>
  /// The lookup uses request.Task without trimming it. An unknown name gives a faulted task rather
  /// than a synchronous throw, so callers see the error when they await.
  /// </summary>
  public Task<SceneValue> RunAsync(CueTaskRequest request, CancellationToken cancellationToken) =>
    _tasks.TryGetValue(request.Task, out var task)
      ? task(request, cancellationToken)
      : Task.FromException<SceneValue>(
        new InvalidOperationException($"unknown cue task '{request.Task}'")
      );

  public static CueTaskRegistry For(
    GameManifest game,
    TalkyGameServices talky,
    RuntimeContent content,
    PassProgress? progress = null
  ) {
    // Both handlers are built once here and shared by every request the registry runs.
    var scene = new SceneCueTask(game, talky.Llm, content);
    var data = new DataCueTask(game, progress);
    return new CueTaskRegistry()
      .Add("scene", async (request, cancel) => {
        // Billing is marked active before the scene run and refreshed in finally, so the refresh
        // also happens when the run fails or is cancelled.
        talky.Billing.OnActivated();
        try {
          return await scene.RunAsync(request, cancel).ConfigureAwait(false);
        } finally {
          talky.Billing.Refresh();
        }
      }).Add("data", data.RunAsync);
  }
}

public sealed class DataCueTask {
  public const string Name = "data";
  private readonly GameManifest _game;
  private readonly PassProgress? _progress;

  public DataCueTask(GameManifest game, PassProgress? progress = null) {
    _game = game;
    _progress = progress;
  }

  public async Task<SceneValue> RunAsync(CueTaskRequest request, CancellationToken cancellationToken) {
    var input = StructuredTaskLlm.Map(request.Input, "data input");
    var entity = StructuredTaskLlm.Text(input, "entity", "").Trim();
    var path = StructuredTaskLlm.Text(input, "path", "").Trim();
    // The path check is an ordinal prefix test against "data", so "data.hp" passes and "Data.hp"
    // does not.
    if (entity.Length == 0 || !path.StartsWith(Name, StringComparison.Ordinal))
      throw new FormatException("data await needs: { entity: <id>, path: data.<field> }");
    var value = _game.Field(entity, path);
    // Without a progress source, a missing field fails at once. With one, the task awaits progress
    // for that entity and path under the caller's token.
    if (value == null && _progress != null)
      value = await _progress.WaitAsync(entity, path, cancellationToken).ConfigureAwait(false);
    if (value == null) throw new InvalidOperationException($"no data at {entity} {path}");
    // Validation runs on both the immediate value and the awaited one.
    DataValues.Validate(value);
    return value;
  }
}

internal static class CueTaskSeed {
  /// <summary>
  /// Masking with int.MaxValue clears the sign bit, so the seed is never negative. For example, a
  /// cast value of -1 becomes 2147483647.
  /// </summary>
  public static int For(string value) => (int)Ids.Hash(value) & int.MaxValue;
}

internal sealed class StructuredTaskLlm {
  private readonly string _kind;
  private readonly string _schemaName;
  private readonly string _schema;
  private readonly string _instruction;
  /// <summary>
  /// Only these field names survive Parse, and any other key in the reply is dropped.
  /// </summary>
  private readonly HashSet<string> _fields;

  public StructuredTaskLlm(
    string kind, string schemaName, string schema, string instruction, params string[] fields
  ) {
    _kind = kind;
    _schemaName = schemaName;
    _schema = schema;
    _instruction = instruction;
    _fields = new HashSet<string>(fields, StringComparer.Ordinal);
  }

  public Task<IReadOnlyDictionary<string, SceneValue>> AskAsync(
    ITalkyLlm? llm, LlmTaskConfig task, CueTaskRequest request, string brief,
    CancellationToken cancellationToken
  ) => AskAsync(llm, task, request.Id, brief, Parse, cancellationToken);

  public async Task<T> AskAsync<T>(
    ITalkyLlm? llm, LlmTaskConfig task, CueTaskRequest request, string brief,
    Func<string, T> read, CancellationToken cancellationToken
  ) => await AskAsync(llm, task, request.Id, brief, read, cancellationToken).ConfigureAwait(false);

  /// <summary>
  /// Models are tried in list order. An ordinary failure is remembered and the next model is tried.
  /// Cancellation, a timeout, or an error flagged RequiresAction ends the loop at once. If every
  /// model fails, the last error is thrown.
  /// </summary>
  public async Task<T> AskAsync<T>(
    ITalkyLlm? llm, LlmTaskConfig task, string requestId, string brief, Func<string, T> read,
    CancellationToken cancellationToken
  ) {
    if (llm == null) throw new InvalidOperationException($"{_kind} generation needs an LLM backend");
    if (task.Models.Count == 0) throw new InvalidOperationException($"{_kind} generation is disabled");
    // One linked source with a single deadline covers all model attempts together, not each
    // attempt separately. A null or non-positive timeout means there is no deadline.
    CancellationTokenSource? cancel =
      task.TimeoutSeconds is > 0 ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) : null;
    // A using declaration accepts a null source, so this disposes the linked source only when one
    // was created.
    using var _ = cancel;
    if (cancel != null) cancel.CancelAfter(TimeSpan.FromSeconds(task.TimeoutSeconds!.Value));
    var token = cancel?.Token ?? cancellationToken;
    Exception? lastError = null;
    for (var index = 0; index < task.Models.Count; ++index) {
      try {
        // Each attempt gets its own id by suffixing the model index, as in "x:0" and then "x:1".
        var request = new TalkyGenerateRequest {
          RequestId = $"{requestId}:{index}",
          Surface = task.Surface,
          Model = task.Models[index]
        };
        request.Params.Temperature = task.Temperature;
        request.Params.MaxTokens = task.MaxTokens;
        // The seed comes from the base request id and not the attempt id, so every model in the
        // fallback chain gets the same seed.
        request.Params.Seed = CueTaskSeed.For(requestId);
        if (_schema.Length > 0)
          request.Params.ResponseFormat = TalkyResponseFormat.JsonSchema(_schemaName, _schema);
        request.Messages.Add(TalkyMessage.Developer(_instruction));
        request.Messages.Add(TalkyMessage.User(brief));
        request.Metadata["task"] = task.Id;
        var result = await llm.GenerateAsync(request, token).ConfigureAwait(false);
        if (!result.Succeeded)
          throw new TalkyLlmException(result.Error ?? new TalkyError("failed", $"{_kind} generation failed"));
        return read(result.Text);
      } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
        throw new TimeoutException($"{_kind} generation timed out");
      } catch (OperationCanceledException) {
        throw;
      } catch (TalkyLlmException error) when (error.RequiresAction) {
        throw;
      } catch (Exception error) {
        lastError = error;
      }
    }
    throw lastError ?? new InvalidOperationException($"{_kind} generation failed");
  }

  private IReadOnlyDictionary<string, SceneValue> Parse(string json) {
    JsonNode? value;
    // Span first cuts away the prose around the JSON. A parse failure becomes a FormatException,
    // so callers handle one error type for bad replies.
    try { value = JsonNode.Parse(Span(json)); }
    catch (JsonException error) { throw new FormatException($"{_kind} response was not JSON", error); }
    return Map(SceneJson.Value(value), $"{_kind} response")
      .Where(field => _fields.Contains(field.Key)).ToDictionary(
        field => field.Key, field => field.Value, StringComparer.Ordinal
      );
  }

  private static string Span(string reply) {
    var start = reply.IndexOf('{');
    var end = reply.LastIndexOf('}');
    // Takes everything from the first '{' to the last '}', so "Sure: {"a":1} done" gives {"a":1}.
    // If there is no such pair, the reply is parsed as it is.
    return start < 0 || end <= start ? reply : reply[start..(end + 1)];
  }

  public string Required(IReadOnlyDictionary<string, SceneValue> map, string key, int max) {
    var value = Text(map, key, "").Trim();
    // A missing key, a non-string value and a blank string all fail here, because Text falls back
    // to an empty string.
    if (value is not { Length: > 0 }) throw new FormatException($"{_kind} response needs {key}");
    return Plain(Limit(value, max, $"{_kind} {key}"));
  }

  /// <summary>
  /// Prefers "brief", then "prompt", then the fallback. A value that is not a string counts as
  /// missing.
  /// </summary>
  public string Brief(IReadOnlyDictionary<string, SceneValue> input, string fallback) =>
    Text(input, "brief", Text(input, "prompt", fallback));

  public static IReadOnlyDictionary<string, SceneValue> Map(SceneValue value, string name) =>
    value.Kind == SceneValueKind.Map ? value.AsMap : throw new FormatException($"{name} must be a map");

  public static string Text(IReadOnlyDictionary<string, SceneValue> map, string key, string fallback) =>
    map.TryGetValue(key, out var value) && value.Kind == SceneValueKind.String ? value.AsString : fallback;

  /// <summary>
  /// Missing or non-number values give NaN, which never equals itself, so callers test the result
  /// with double.IsNaN.
  /// </summary>
  public static double Number(IReadOnlyDictionary<string, SceneValue> map, string key) =>
    map.TryGetValue(key, out var value) && value.Kind == SceneValueKind.Number ? value.AsNumber : double.NaN;

  public static string Limit(string value, int max, string name) {
    if (value.Length > max) throw new FormatException($"{name} is too long");
    return value;
  }

  /// <summary>
  /// Breaks every doubled brace apart with a space. The loop is needed because a single Replace
  /// pass leaves overlaps: "{{{" becomes "{ {{", and only the second pass yields "{ { {".
  /// </summary>
  public static string Plain(string value) {
    while (value.Contains("{{", StringComparison.Ordinal)) value = value.Replace("{{", "{ {");
    while (value.Contains("}}", StringComparison.Ordinal)) value = value.Replace("}}", "} }");
    return value;
  }
}
