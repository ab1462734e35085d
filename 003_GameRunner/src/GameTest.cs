/*
 * Runs one scripted test and grades it. RunAsync drives Simulator.RunAsync with improvisation off,
 * and the Settled callback snapshots checkpoint state as each step settles. The episode text can
 * be written to the file named by EnvEpisode, then it is decoded and handed to Check. Check
 * matches expected events against the recorded ones, then replays the episode to its end and reads
 * the final state. ReadState walks dotted field paths, Match compares values, and every outcome
 * goes into one GameTestReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using SceneMaker;
using TalkyLlm;
using World;

namespace GameRunner;

/// <summary>
/// Runs a JSON test fixture as a scripted simulation, with every situation and intent fixed,
/// and checks the recorded events and the resulting state against it.
/// </summary>
public static class GameTest
{
    /// <summary>Environment variables for automation: the test spec, and the file the episode is written to.</summary>
    public const string EnvSpec = "TALKY_TEST_SPEC";
    public const string EnvEpisode = "TALKY_TEST_EPISODE";

    public static async Task<GameTestReport> RunAsync(
        GameManifest game, TalkyGameServices talky, GameTestSpec spec, Action<string>? note = null)
    {
        // Filled only from inside Settled during the run, and read after the run has finished to
        // grade checkpoints.
        var snapshots = new Dictionary<GameTestCheckpoint, IReadOnlyList<(GameTestState State, SceneValue? Value)>>();
        string episode = await Simulator.RunAsync(game, talky, new SimOptions
        {
            Cue = spec.Cue,
            MaxTurns = spec.Turns,
            Seed = spec.Seed,
            Script = spec.Steps,
            BeatTicks = spec.BeatTicks,
            Improvise = false,
            Settled = (world, played, _) =>
            {
                // The ContainsKey test keeps the first settle where played equals After; a later
                // settle with the same count never overwrites it.
                foreach (GameTestCheckpoint checkpoint in spec.Checkpoints
                             .Where(x => x.After == played && !snapshots.ContainsKey(x))) {
                    // ToArray reads every value now, while the world is in this settled state,
                    // rather than lazily after it has moved on.
                    snapshots[checkpoint] = checkpoint.State
                        .Select(x => (x, ReadState(world, x)))
                        .ToArray();
                }
            },
        }, note).ConfigureAwait(false);
        // When the variable is unset or empty, nothing is written.
        string? capture = Environment.GetEnvironmentVariable(EnvEpisode);
        if (!string.IsNullOrEmpty(capture)) {
            File.WriteAllText(capture, episode);
        }

        // Grading works on the decoded episode text, so event and final-state checks see exactly
        // what was recorded.
        var report = Check(game, spec, EpisodeJsonl.Decode(episode));
        foreach (GameTestCheckpoint checkpoint in spec.Checkpoints) {
            // No snapshot means the run never settled with played equal to this checkpoint's
            // After, and the checkpoint fails.
            if (!snapshots.TryGetValue(checkpoint, out var states)) {
                report.Add(false, $"checkpoint after step {checkpoint.After}", "not reached");
                continue;
            }
            foreach ((GameTestState expected, SceneValue? actual) in states) {
                CheckState(report, expected, actual, $"checkpoint after step {checkpoint.After} state ");
            }
        }
        return report;
    }

    public static GameTestReport Check(GameManifest game, GameTestSpec spec, Episode episode)
    {
        var report = new GameTestReport();
        var recorded = episode.Records.Select(r => r.Event).ToList();
        foreach (GameTestEvent expected in spec.Events) {
            string label = $"event {expected.Actor} {expected.Verb}";
            // Every given criterion must hold, and an empty Actor or Verb acts as a wildcard.
            // Value goes through Match as a string, so a contains object works on it.
            List<WorldEvent> matches = recorded.Where(e =>
                (expected.Actor.Length == 0 || e.Actor == expected.Actor)
                && (expected.Verb.Length == 0 || e.Verb == expected.Verb)
                && RolesMatch(e, expected.Roles)
                && (expected.Value is null || Match(SceneValue.String(e.Value), expected.Value, out _))).ToList();
            if (matches.Count == 0) {
                report.Add(false, label, "not recorded");
                continue;
            }
            // One pass is reported per expected event, however many recorded events match it.
            report.Add(true, label, null);
            if (expected.Values is not null) {
                // Values come from the first match whose Value decodes to a map. Undecodable
                // values are skipped, and with no map every expected key reports missing.
                SceneValue? block = null;
                foreach (WorldEvent candidate in matches) {
                    try {
                        SceneValue decoded = DataValues.Decode(candidate.Value);
                        if (decoded.Kind == SceneValueKind.Map) {
                            block = decoded;
                            break;
                        }
                    }
                    catch (FormatException) {
                    }
                }
                foreach ((string key, JsonNode? value) in expected.Values) {
                    string field = label + " " + key;
                    if (block is null || !block.AsMap.TryGetValue(key, out SceneValue actual)) {
                        report.Add(false, field, "missing");
                        continue;
                    }
                    bool ok = Match(actual, value, out string detail);
                    report.Add(ok, field, ok ? null : detail);
                }
            }
        }

        // Replays every record, after giving the world the game's prefabs, programs, personas and
        // duets.
        World.World final = episode.At(episode.Records.Count, world => {
            world.Prefabs = game.Prefabs;
            world.Programs = game.Programs;
            world.Personas = game.Personas;
            world.Duets = game.Duets;
        }).World;
        foreach (GameTestState expected in spec.State) {
            CheckState(report, expected, ReadState(final, expected), "state ");
        }
        return report;
    }

    private static SceneValue? ReadState(World.World world, GameTestState expected)
    {
        // For Field "stats.hp", "stats" is looked up in the entity state and "hp" inside that map.
        // The result is null when the entity is absent, a part is missing, or an intermediate
        // value is not a map.
        string[] parts = expected.Field.Split('.');
        Entity? entity = world.Get(expected.Entity);
        if (entity is null || !entity.State.TryGetValue(parts[0], out SceneValue? actual)) {
            return null;
        }
        for (int i = 1; i < parts.Length; i++) {
            if (actual.Kind != SceneValueKind.Map || !actual.AsMap.TryGetValue(parts[i], out actual)) {
                return null;
            }
        }
        return actual;
    }

    private static void CheckState(
        GameTestReport report, GameTestState expected, SceneValue? actual, string prefix)
    {
        string label = $"{prefix}{expected.Entity}.{expected.Field}";
        if (actual is null) {
            report.Add(false, label, "missing");
        }
        else {
            bool ok = Match(actual, expected.Value, out string detail);
            report.Add(ok, label, ok ? null : detail);
        }
    }

    private static bool RolesMatch(WorldEvent e, JsonObject? expected)
    {
        if (expected is null) {
            return true;
        }
        foreach ((string key, JsonNode? value) in expected) {
            // Each expected role must exist on the event with an equal string, while roles the
            // event has beyond these are ignored.
            if (!e.Roles.TryGetValue(key, out string? actual) || actual != value?.GetValue<string>()) {
                return false;
            }
        }
        return true;
    }

    /// <summary>A scalar expectation is equality. A token or range expectation checks the value's
    /// own kind at run time: text content and numeric bounds need no static schema.</summary>
    private static bool Match(SceneValue actual, JsonNode? expected, out string detail)
    {
        // A contains token takes precedence and matches text case-insensitively. Min and max apply
        // only to a numeric actual: with {"min":1}, max is +infinity, so 5 passes. Any other
        // object falls to the switch and fails.
        if (expected is JsonObject o) {
            if (o["contains"] is JsonValue contained && contained.TryGetValue<string>(out string? token)) {
                string text = ScriptSource.Text(actual);
                bool ok = text.Contains(token, StringComparison.OrdinalIgnoreCase);
                detail = ok ? "" : $"expected text containing '{token}', got '{text}'";
                return ok;
            }
            if (actual.Kind == SceneValueKind.Number) {
                double min = o["min"]?.GetValue<double>() ?? double.NegativeInfinity;
                double max = o["max"]?.GetValue<double>() ?? double.PositiveInfinity;
                bool ok = actual.AsNumber >= min && actual.AsNumber <= max;
                detail = ok ? "" : $"expected {Range(min, max)}, got {actual.AsNumber}";
                return ok;
            }
        }
        // A JSON null expects a null value. Bool is tried before number, and numbers compare
        // within 1e-6, so 0.1 + 0.2 matches 0.3.
        bool same = expected switch {
            null => actual.Kind == SceneValueKind.Null,
            JsonValue v when v.TryGetValue<bool>(out bool b) => actual.Kind == SceneValueKind.Bool && actual.AsBool == b,
            JsonValue v when v.TryGetValue<double>(out double n) => actual.Kind == SceneValueKind.Number && Math.Abs(actual.AsNumber - n) < 1e-6,
            JsonValue v when v.TryGetValue<string>(out string? s) => actual.Kind == SceneValueKind.String && actual.AsString == s,
            _ => false,
        };
        // A mismatch detail shows the expected JSON beside the encoded actual value.
        detail = same ? "" : $"expected {expected?.ToJsonString() ?? "null"}, got {DataValues.Encode(actual)}";
        return same;
    }

    private static string Range(double min, double max)
    {
        // An open bound is left out of the text: min -infinity with max 3 gives "at most 3", and
        // min 1 with max 3 gives "1 to 3".
        if (double.IsNegativeInfinity(min)) {
            return "at most " + max;
        }
        return double.IsPositiveInfinity(max) ? "at least " + min : min + " to " + max;
    }
}
