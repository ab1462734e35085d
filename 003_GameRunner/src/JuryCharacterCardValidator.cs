/*
 * Checks a core and layer card pair against one roster entry for the jury game. Both card ids must
 * equal the roster id. The layer must declare exactly one data.jury line and must not interpolate
 * it into prose. The combined compile must succeed. The projected data.jury map must hold exactly
 * mechanic and seeds, with mechanic matching the roster text verbatim and a seed describing
 * state.verdict, and state.verdict must start within [-1, 1]. Finally, every layer line that
 * assigns state.verdict must pass Bounded, a purely textual test of the right-hand side.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Drama;

namespace GameRunner;

/// <summary>Exact Jury Room proposal validation. It knows no authoring tools.</summary>
public static class JuryCharacterCardValidator {
    public static void Validate(CharacterCard core, CharacterCard layer, CharacterRosterEntry entry) {
        if (core.Id != entry.Id || layer.Id != entry.Id) throw Invalid("card id must match roster id " + entry.Id);
        // Counts trimmed lines beginning with "<id> data.jury "; there must be exactly one.
        if (Lines(layer.Drama).Count(x => x.StartsWith(entry.Id + " data.jury ", StringComparison.Ordinal)) != 1)
            throw Invalid("layer must declare exactly one " + entry.Id + " data.jury map");
        // Both the unspaced and the single-space tag forms are rejected.
        if (layer.Drama.Contains("{{data.jury", StringComparison.Ordinal) || layer.Drama.Contains("{{ data.jury", StringComparison.Ordinal))
            throw Invalid("data.jury must not be interpolated into prose");
        // Unlike CharacterCardValidator, this compile pairs the two cards without a boot stub.
        var built = DramaCompiler.CompileCartridge([
            new DramaSource(entry.Id + ".main.drama", core.Drama), new DramaSource(entry.Id + ".juryroom.drama", layer.Drama)
        ], entry.Id);
        if (!built.Succeeded) throw Invalid(string.Join("\n", built.Problems.Select(x => x.ToString())));
        var projection = CharacterCardProjection.Read(built.Cart);
        if (projection.Field("prefab.data.jury") is not JsonObject jury) throw Invalid("data.jury must be a map");
        // Sorting the keys makes the comparison independent of order; any extra or missing key
        // fails.
        if (!jury.Select(x => x.Key).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(["mechanic", "seeds"]))
            throw Invalid("data.jury must contain exactly mechanic and seeds");
        if (jury["mechanic"] is not JsonValue gate || !gate.TryGetValue<string>(out var mechanic) || mechanic != entry.Mechanic)
            throw Invalid("data.jury.mechanic must match the roster's Derived vote cell verbatim");
        if (jury["seeds"] is not JsonObject seeds || seeds.Count == 0) throw Invalid("data.jury.seeds must be a nonempty map");
        if (seeds["state.verdict"] is not JsonValue seed || !seed.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text))
            throw Invalid("data.jury.seeds must describe state.verdict");
        if (jury.ContainsKey("secret")) throw Invalid("data.jury must not carry a reusable secret");
        // 0.5 passes; 1.2, or a non-numeric start value, fails.
        if (projection.Field("prefab.state.verdict") is not JsonValue verdict || !verdict.TryGetValue<double>(out var value) || value is < -1 or > 1)
            throw Invalid("state.verdict must begin as a number from -1 to 1");
        // Writers are found in the layer's source text line by line, not in the compiled
        // cartridge.
        var writers = Lines(layer.Drama)
            .Select(x => new { Line = x, Expression = VerdictWrite(x) })
            .Where(x => x.Expression is not null)
            .ToArray();
        if (writers.Length == 0) throw Invalid("layer must implement at least one state.verdict writer");
        var unbounded = writers.FirstOrDefault(x => !Bounded(x.Expression!));
        if (unbounded is not null) throw Invalid("state.verdict writer is not visibly bounded: " + unbounded.Line);
    }

    private static IEnumerable<string> Lines(string source) => source.Replace("\r\n", "\n").Split('\n').Select(x => x.Trim());

    /// <summary>
    /// Matches an optional leading word, then "state.verdict =", and captures the rest of the line.
    /// For "judge state.verdict = clamp(x,-1,1)" it captures "clamp(x,-1,1)". The lookahead keeps a
    /// comparison such as "state.verdict == 1" from matching.
    /// </summary>
    private static string? VerdictWrite(string line) {
        var match = Regex.Match(line, "^(?:[A-Za-z_][\\w-]*\\s+)?state\\.verdict\\s*=(?!=)\\s*(.+)$");
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Strips parentheses only while they wrap the whole expression: "((0.5))" becomes "0.5".
    /// "(a)+(b)" stays as it is, because its first ")" returns to depth 0 before the end.
    /// </summary>
    private static string Unwrap(string expression) {
        var value = expression.Trim();
        while (value.Length > 1 && value[0] == '(' && value[^1] == ')') {
            var depth = 0;
            char quote = '\0';
            var outer = true;
            for (var index = 0; index < value.Length; index++) {
                var ch = value[index];
                // Characters inside quotes are skipped so that brackets within strings do not
                // affect depth.
                if (quote != '\0') { if (ch == quote && value[index - 1] != '\\') quote = '\0'; continue; }
                if (ch is '"' or '\'') quote = ch;
                else if (ch == '(') depth++;
                else if (ch == ')' && --depth == 0 && index != value.Length - 1) { outer = false; break; }
            }
            if (!outer) break;
            value = value[1..^1].Trim();
        }
        return value;
    }

    private static bool Bounded(string expression) {
        expression = Unwrap(expression);
        // A numeric literal is bounded only inside the range: "0.5" passes and "2" fails.
        if (double.TryParse(expression, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number is >= -1 and <= 1;
        var spaceFree = Regex.Replace(expression, "\\s+", "");
        // Assigning state.verdict to itself keeps an already bounded value.
        if (spaceFree == "state.verdict") return true;
        // The greedy ".+" makes the last two comma-separated parts the bounds.
        // "clamp(state.verdict+0.2,-0.5,0.5)" gives low -0.5 and high 0.5, which passes.
        var clamp = Regex.Match(spaceFree, "^clamp\\(.+,(-?\\d+(?:\\.\\d+)?),(-?\\d+(?:\\.\\d+)?)\\)$");
        if (clamp.Success) {
            var low = double.Parse(clamp.Groups[1].Value, CultureInfo.InvariantCulture);
            var high = double.Parse(clamp.Groups[2].Value, CultureInfo.InvariantCulture);
            if (low >= -1 && high <= 1 && low <= high) return true;
        }
        // The accepted step forms are "min(state.verdict+0.1,1)" for raising and
        // "max(state.verdict-0.1,-1)" for lowering.
        if (Regex.IsMatch(spaceFree, "^clamp\\(.+,-1(?:\\.0+)?,1(?:\\.0+)?\\)$") ||
            Regex.IsMatch(spaceFree, "^min\\(state\\.verdict\\+\\d+(?:\\.\\d+)?,1(?:\\.0+)?\\)$") ||
            Regex.IsMatch(spaceFree, "^max\\(state\\.verdict-\\d+(?:\\.\\d+)?,-1(?:\\.0+)?\\)$")) return true;
        // A conditional is bounded only when both branches are; the condition is not examined.
        var branches = Conditional(expression);
        return branches is { } branch && Bounded(branch.Then) && Bounded(branch.Else);
    }

    /// <summary>
    /// Finds the top-level "?" and its matching ":", ignoring brackets and quoted text. In "a ? b ?
    /// 1 : 0 : -1", the second "?" counts as nested and consumes the first ":". The split therefore
    /// gives then "b ? 1 : 0" and else "-1".
    /// </summary>
    private static (string Then, string Else)? Conditional(string expression) {
        var question = -1; var nested = 0; var depth = 0; char quote = '\0';
        for (var index = 0; index < expression.Length; index++) {
            var ch = expression[index];
            if (quote != '\0') { if (ch == quote && (index == 0 || expression[index - 1] != '\\')) quote = '\0'; continue; }
            if (ch is '"' or '\'') { quote = ch; continue; }
            if (ch is '(' or '[' or '{') { depth++; continue; }
            if (ch is ')' or ']' or '}') { depth--; continue; }
            if (depth != 0) continue;
            if (ch == '?') { if (question < 0) question = index; else nested++; continue; }
            if (ch != ':' || question < 0) continue;
            if (nested > 0) { nested--; continue; }
            return (expression[(question + 1)..index], expression[(index + 1)..]);
        }
        return null;
    }

    private static InvalidOperationException Invalid(string message) => new("Invalid Jury Room character card:\n" + message);
}
