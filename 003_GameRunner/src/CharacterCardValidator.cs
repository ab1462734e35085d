/*
 * Validates character cards written in the drama language, throwing on the first failure it finds.
 * A core card is cleaned, compiled on its own, checked for allowed top-level fields and a readable
 * entity id, then compiled again with a generated stub that boots a game and adds that entity to
 * the stage. A layer card is compiled on top of its core's source and must keep the same entity
 * id. Problems reported against the core file are passed through Blame, which adds a note when
 * they come from the layer. Both paths end in Verify, which checks compiler problems, lint
 * findings and prompt block nesting, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Drama;

namespace GameRunner;

/// <summary>Pure role cards with no Jury Room import, state, run, or API dependency.</summary>
public static class CharacterCardValidator {
    /// <summary>
    /// Top-level cartridge keys each card kind may produce, compared case-sensitively; a layer may
    /// also add boot, start and cues.
    /// </summary>
    static readonly HashSet<string> CoreFields = new(StringComparer.Ordinal) { "schema", "id", "title", "personas", "prefabs" };
    static readonly HashSet<string> CardFields = new(StringComparer.Ordinal) {
        "schema", "id", "title", "boot", "start", "personas", "prefabs", "cues"
    };

    /// <summary>Validates a lifecycle-free core portrait card.</summary>
    public static CharacterCard Core(string drama, string? expectedId = null, string file = "character.main.drama") {
        // Clean normalises line endings, rejects an empty card and guarantees a trailing newline.
        var source = Clean(drama);
        // First skips blank lines and // comments, so a layer declaration placed after a leading
        // comment is still rejected here.
        if (First(source).StartsWith("@layer", StringComparison.OrdinalIgnoreCase)) throw Invalid("core card", $"{file}: core cards must not declare a layer");
        // This first compile is of the card alone, without the stub, so that Fields and Entity see
        // only what the card itself declares.
        var built = DramaCompiler.CompileCartridge([new DramaSource(file, source)], "character");
        Problems("core card", built.Problems.Select(x => x.ToString()));
        Fields("core card", built.Cart, CoreFields);
        var id = Entity("core card", built.Cart);
        // The id check fails if Slug changes expectedId at all, so expectedId must already be in
        // slug form and must also equal the compiled entity id.
        if (!string.IsNullOrWhiteSpace(expectedId)) {
            var expected = DramaIds.Slug(expectedId);
            if (expected != expectedId || expected != id)
                throw Invalid("core card", $"entity id is '{id}', expected canonical id '{expectedId}'");
        }
        // The second compile adds the stub cue that places the entity on stage, so lint and prompt
        // checks run against a playable cartridge.
        Verify(Build(new[] { new DramaSource(file, source) }, id), "core card");
        return new CharacterCard(id, source);
    }

    /// <summary>Appends a first version-1 layer to a separately authored core and verifies the whole stack.</summary>
    public static CharacterCard Layer(CharacterCard core, string drama, string file = "character.layer.drama") {
        var source = Clean(drama);
        // After trimming, the first content line must read exactly "@layer 1", ignoring case only.
        if (!string.Equals(First(source), "@layer 1", StringComparison.OrdinalIgnoreCase)) throw Invalid("game layer", $"{file}: first declaration must be @layer 1");
        // The core is attached under the name id + ".main.drama", which is the prefix Blame looks
        // for in problem text.
        var built = Build(new[] { new DramaSource(core.Id + ".main.drama", core.Drama), new DramaSource(file, source) }, core.Id);
        Problems("game layer", Blame(built.Problems.Select(x => x.ToString()), core));
        Fields("game layer", built.Cart, CardFields);
        var id = Entity("game layer", built.Cart);
        if (id != core.Id) throw Invalid("game layer", $"layer produced entity '{id}', expected '{core.Id}'");
        Verify(built, "game layer", found => Blame(found, core));
        // Only the layer's own source is kept; the core is supplied again whenever the stack is
        // rebuilt.
        return new CharacterCard(core.Id, source);
    }

    /// <summary>
    /// Blame only rewrites messages when some problem starts with the core file name and the core
    /// passes Core on its own. It then appends a note saying the line came from the layer.
    /// </summary>
    private static IEnumerable<string> Blame(IEnumerable<string> problems, CharacterCard core) {
        var found = problems.ToArray();
        var main = core.Id + ".main.drama";
        if (!found.Any(x => x.StartsWith(main, StringComparison.Ordinal))) return found;
        // If the core alone also fails, its problems are real core faults and are returned
        // unchanged.
        try { Core(core.Drama, core.Id, main); } catch (InvalidOperationException) { return found; }
        return found.Select(x => x.StartsWith(main, StringComparison.Ordinal)
            ? $"{x} -- the core card is valid on its own, so this comes from a line this layer added; a layer's prompt lines are appended to the core's prompt and are reported at its declaration"
            : x).ToArray();
    }

    /// <summary>
    /// The three checks run in order and each throws on any non-blank message, so lint and prompt
    /// checks run only when the earlier ones are clean.
    /// </summary>
    private static void Verify(DramaCartridge built, string kind, Func<IEnumerable<string>, IEnumerable<string>>? blame = null) {
        blame ??= x => x;
        Problems(kind, blame(built.Problems.Select(x => x.ToString())));
        var lint = CartridgeLint.Run(built.Canonical(), "card", built.Id, null, built.CanonicalMap());
        Problems(kind, blame(lint.Select(x => x.ToString())));
        Problems(kind, blame(PromptProblems(built.Cart)));
    }

    /// <summary>
    /// Scans each persona prompt for {{...}} tags, keeping a stack of open pick and if blocks. For
    /// "{{#pick mood}}{{#if emotion(x)}}…{{/if}}{{/pick}}", the #if sees ("pick","mood") on the
    /// stack and passes. A bare "{{#pick}}" has an empty subject and does not count as a named
    /// pick.
    /// </summary>
    static IEnumerable<string> PromptProblems(JsonObject cart) {
        if (cart["personas"] is not JsonObject personas) yield break;
        foreach (var persona in personas) {
            if (persona.Value is not JsonObject data) continue;
            var prompt = TemplateText(data["prompt"]);
            if (prompt is null) continue;
            var stack = new List<(string Kind, string Subject)>();
            // Scanning stops at the first "{{" that has no closing "}}", so any text after it is
            // not checked.
            for (var index = 0; index < prompt.Length;) {
                var open = prompt.IndexOf("{{", index, StringComparison.Ordinal);
                if (open < 0) break;
                var close = prompt.IndexOf("}}", open + 2, StringComparison.Ordinal);
                if (close < 0) break;
                var inside = prompt[(open + 2)..close].Trim();
                if (inside.StartsWith("#pick", StringComparison.Ordinal)) stack.Add(("pick", inside[5..].Trim()));
                else if (inside == "/pick") Pop(stack, "pick");
                else if (inside.StartsWith("#if", StringComparison.Ordinal)) {
                    if (inside.Contains("emotion(", StringComparison.Ordinal)
                        && !stack.Any(x => x.Kind == "pick" && x.Subject.Length > 0))
                        yield return $"persona '{persona.Key}' has an emotion-conditioned prompt block outside a named pick; it can render alongside a competing move";
                    // Every #if is pushed, whether or not it was flagged, so that its /if can pop
                    // it.
                    stack.Add(("if", ""));
                } else if (inside == "/if") Pop(stack, "if");
                index = close + 2;
            }
        }
    }

    /// <summary>
    /// A prompt is either a plain string or an object whose "$template" member is a string; any
    /// other form gives null and the persona is skipped.
    /// </summary>
    static string? TemplateText(JsonNode? node) =>
        node is JsonValue { } token && token.TryGetValue<string>(out var text) ? text :
        node is JsonObject { } call && call["$template"] is JsonValue { } value && value.TryGetValue<string>(out var template) ? template : null;

    /// <summary>
    /// Removes the innermost open block of the given kind, passing over blocks of other kinds; a
    /// close with no matching open is ignored.
    /// </summary>
    static void Pop(List<(string Kind, string Subject)> stack, string kind) {
        for (var index = stack.Count - 1; index >= 0; index--) {
            if (stack[index].Kind != kind) continue;
            stack.RemoveAt(index);
            return;
        }
    }

    /// <summary>
    /// Appends a stub source declaring game card_validation, whose boot cue adds the entity id to
    /// the stage, and compiles the set under that game id.
    /// </summary>
    private static DramaCartridge Build(IReadOnlyList<DramaSource> cards, string id) => DramaCompiler.CompileCartridge(cards.Concat(new[] {
        new DramaSource("zz_card_validation.drama", "Game id card_validation\nGame boot boot\n\nCue start boot\nStage add " + id + "\nCue end\n")
    }), "card_validation");

    /// <summary>
    /// Converts a FormatException from reading the card's projection into this validator's
    /// InvalidOperationException.
    /// </summary>
    private static string Entity(string kind, JsonObject cart) {
        try { return CharacterCardProjection.Read(cart).Id; } catch (FormatException ex) { throw Invalid(kind, ex.Message); }
    }

    /// <summary>
    /// Reports every disallowed key at once rather than stopping at the first one.
    /// </summary>
    private static void Fields(string kind, JsonObject cart, HashSet<string> allowed) {
        var found = cart.Select(x => x.Key).Where(x => !allowed.Contains(x)).ToArray();
        if (found.Length != 0) throw Invalid(kind, "card contains cartridge-level fields: " + string.Join(", ", found));
    }

    private static void Problems(string kind, IEnumerable<string> problems) {
        var found = problems.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (found.Length != 0) throw Invalid(kind, string.Join("\n", found));
    }

    /// <summary>
    /// Returns an empty string when the card has no content line apart from comments.
    /// </summary>
    private static string First(string drama) => drama.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0 && !x.StartsWith("//", StringComparison.Ordinal)) ?? "";

    private static string Clean(string drama) {
        var source = drama.Replace("\r\n", "\n").Trim();
        if (source.Length <= 0) throw Invalid("character card", "card is empty");
        return source + "\n";
    }

    private static InvalidOperationException Invalid(string kind, string message) => new("Invalid " + kind + ":\n" + message);
}
