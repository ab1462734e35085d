/*
 * Compiles the parsed lines of one cue into a JSON array of steps. Each step is either an actor
 * step keyed by the actor's slug or a "stage" step keyed by a stage verb. Cue, Spine and Track add
 * the framing: capture and release, or the main.open/main.close sync fence. Lines pairs each
 * "Stage await ... else" with its "Stage end", and Line sends every other line by subject to
 * Camera, Title, Stage, Sound or the actor verbs. A bad line is reported through the problem
 * callback with its line number and then skipped, so compilation goes on. Expressions and
 * templates get site addresses from per-prefix counters in _sites, which persist on the instance,
 * so the order of calls decides the numbering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Drama;

/// <summary>Turns dramaturgy lines into one cue. The compiler assigns the IDs, not the author or generator.</summary>
internal sealed class CueEmitter
{
    /// <summary>
    /// Splits on whitespace that follows ., ! or ?, optionally followed by a closing quote; the
    /// lookbehind keeps the punctuation with its sentence, so "Hi! \"Go.\" Now" splits into "Hi!",
    /// "\"Go.\"" and "Now".
    /// </summary>
    private static readonly Regex Sentence = new("(?<=[.!?][\"']?)\\s+", RegexOptions.Compiled);
    /// <summary>
    /// Speech longer than this is packed into several chunks by Chunks; a single sentence longer
    /// than this still stays one chunk.
    /// </summary>
    private const int BubbleChars = 100;
    public const string Main = "main";
    /// <summary>
    /// Spine and fenced tracks emit these two sync markers back to back.
    /// </summary>
    private const string Open = "main.open";
    private const string Close = "main.close";
    /// <summary>
    /// Maps a cue slug to the name written into play, mount and handoff steps.
    /// </summary>
    private readonly Func<string, string> _name;
    /// <summary>
    /// Tells whether a cue slug names a known cue; static cue references are rejected when it
    /// returns false.
    /// </summary>
    private readonly Func<string, bool> _cue;
    /// <summary>
    /// Receives the line number and message of each problem; emission then skips the offending line
    /// rather than throwing.
    /// </summary>
    private readonly Action<int, string> _problem;
    /// <summary>
    /// Receives every site address handed out for an expression or template, together with its line
    /// number.
    /// </summary>
    private readonly Action<string, int> _site;
    /// <summary>
    /// Next index for each site prefix; the prefixes include the cue name, so different cues number
    /// independently.
    /// </summary>
    private readonly Dictionary<string, int> _sites = new(StringComparer.Ordinal);
    /// <summary>
    /// Compiled matcher per binding name, built lazily by Binds and reused across calls.
    /// </summary>
    private readonly Dictionary<string, Regex> _binders = new(StringComparer.Ordinal);

    public CueEmitter(Func<string, string> name, Func<string, bool> cue, Action<int, string> problem, Action<string, int> site)
    {
        _name = name;
        _cue = cue;
        _problem = problem;
        _site = site;
    }

    /// <summary>
    /// Unless bare, the lines are framed by a capture step and a closing step that cuts the camera
    /// back to the player and releases in one stage object.
    /// </summary>
    public JsonArray Cue(string cue, IReadOnlyList<DramaLine> lines, bool bare, ISet<string> bindings)
    {
        var result = new JsonArray();
        if (!bare) result.Add(Stage("capture", true));
        Lines(cue, lines, result, bindings);
        if (!bare) result.Add(new JsonObject { ["stage"] = new JsonObject { ["cut"] = "player", ["release"] = true } });
        return result;
    }

    public JsonArray Spine(string cue, IReadOnlyList<DramaLine> lines, int fold, bool bare, ISet<string> bindings)
    {
        var result = new JsonArray();
        if (!bare) result.Add(Stage("capture", true));
        Lines(cue, lines.Take(fold).ToList(), result, bindings);
        result.Add(Stage("sync", Open));
        result.Add(Stage("sync", Close));
        Lines(cue, lines.Skip(fold).ToList(), result, bindings);
        if (!bare) result.Add(new JsonObject { ["stage"] = new JsonObject { ["cut"] = "player", ["release"] = true } });
        return result;
    }

    /// <summary>A fenced track is wrapped in the main synchronization fence.</summary>
    public JsonArray Track(string cue, IReadOnlyList<DramaLine> lines, ISet<string> bindings, bool fenced = false)
    {
        var result = new JsonArray();
        if (fenced) result.Add(Stage("sync", Open));
        Lines(cue, lines, result, bindings);
        if (fenced) result.Add(Stage("sync", Close));
        return result;
    }

    /// <summary>
    /// Starts from the grammar's scope names and adds the result name and error name of every valid
    /// Stage await. Invalid awaits are skipped here because Stage reports them when the line is
    /// compiled.
    /// </summary>
    public ISet<string> Bindings(IEnumerable<DramaLine> lines)
    {
        var result = new HashSet<string>(DramaGrammar.Scopes, StringComparer.Ordinal);
        foreach (var line in lines) if (DramaGrammar.Is(line.Subject, nameof(DramaScope.Stage)) && DramaGrammar.Is(line.Verb, "await"))
        {
            var await = Await(line);
            if (await.Problem.Length > 0) continue;
            result.Add(await.Bind);
            if (await.ErrorAs.Length > 0) result.Add(await.ErrorAs);
        }
        return result;
    }

    private string Site(string prefix)
    {
        // A missing prefix leaves count at 0, so the first address for "intro.say" is
        // "intro.say.0" and the next is "intro.say.1".
        _sites.TryGetValue(prefix, out var count);
        _sites[prefix] = count + 1;
        return prefix + "." + count;
    }

    /// <summary>
    /// Walks the lines in order, turning each "Stage await ... else" plus the lines up to its
    /// matching "Stage end" into one await step whose else branch is the compiled body.
    /// </summary>
    private void Lines(string cue, IReadOnlyList<DramaLine> lines, JsonArray result, ISet<string> bindings)
    {
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // An end met here has no open else before it, since matched ends are skipped by the
            // index jump below.
            if (StageEnd(line)) { _problem(line.Number, "Stage end without a matching Stage await ... else"); continue; }
            if (!StageElse(line)) { Line(cue, line, result, bindings); continue; }
            // The search starts after the else line and counts nested else blocks, so inner ends
            // are not taken for this one.
            var end = StageEndAt(lines, index + 1);
            // With no matching end, the await is still emitted with an empty failure branch and
            // the method returns, so no later lines of this list are compiled.
            if (end < 0) { _problem(line.Number, "Stage await ... else has no matching Stage end"); Stage(cue, line, result, bindings, new JsonArray()); return; }
            var failure = new JsonArray();
            Lines(cue, lines.Skip(index + 1).Take(end - index - 1).ToList(), failure, bindings);
            Stage(cue, line, result, bindings, failure);
            // Jumps to the end line; the loop increment then moves past it.
            index = end;
        }
    }

    private void Line(string cue, DramaLine line, JsonArray result, ISet<string> bindings)
    {
        // Camera, Title, Stage and Sound subjects go to their own handlers; any other subject is
        // treated as an actor.
        var scope = line.Subject;
        var args = line.Args;
        var verb = line.Verb.ToLowerInvariant();
        if (DramaGrammar.Is(scope, nameof(DramaScope.Camera))) { Camera(line, result); return; }
        if (DramaGrammar.Is(scope, nameof(DramaScope.Title))) { Title(line, result); return; }
        if (DramaGrammar.Is(scope, nameof(DramaScope.Stage))) { Stage(cue, line, result, bindings); return; }
        if (DramaGrammar.Is(scope, nameof(DramaScope.Sound))) { Sound(line, result); return; }

        var id = DramaIds.Slug(scope, "x");
        // A reserved subject still works as an actor if it is a role name that is currently bound.
        var role = DramaGrammar.Roles.Contains(id) && bindings.Contains(id);
        if (DramaGrammar.Reserved.Contains(scope) && !role) { _problem(line.Number, "'" + scope + "' has no verb '" + verb + "' here"); return; }

        switch (verb)
        {
            case "say":
                // Each chunk becomes its own step, and all chunks share one site base, so the
                // second chunk of the first say in cue "c" is addressed "c.say.0.1".
                var chunks = Chunks(line.Text);
                var sayKey = Site(cue + ".say");
                for (var i = 0; i < chunks.Count; i++)
                    result.Add(new JsonObject { [id] = Binds(chunks[i], bindings) ? Template(chunks[i], sayKey + "." + i, line.Number) : JsonValue.Create(chunks[i]) });
                break;
            case "gesture":
            case "pose":
            case "watch":
                var first = DramaForms.Str(args, 0);
                if (first.Length == 0) { _problem(line.Number, verb + " needs a value"); return; }
                // watch keeps the target as a reference, while gesture and pose slug their value.
                result.Add(One(id, verb, verb == "watch" ? JsonValue.Create(DramaForms.Ref(first)) : JsonValue.Create(DramaIds.Slug(first, "x"))));
                break;
            case "hidden":
                // With no argument hidden is true; any first argument other than "true" makes it
                // false.
                result.Add(One(id, "hidden", JsonValue.Create(args.Count == 0 || DramaGrammar.Is(DramaForms.Str(args, 0), "true"))));
                break;
            case "business":
                // No argument, "on" or "true" means on; anything else means off.
                var on = args.Count == 0 || DramaGrammar.Is(DramaForms.Str(args, 0), "on") || DramaGrammar.Is(DramaForms.Str(args, 0), "true");
                result.Add(One(id, "business", JsonValue.Create(on ? "on" : "off")));
                break;
            case "emotion":
                // Needs a name and a weight, with optional seconds; an unparsable or infinite
                // weight, or more than three arguments, is rejected.
                if (args.Count < 2 || !DramaForms.Number(DramaForms.Str(args, 1), out var weight) || double.IsInfinity(weight) || args.Count > 3)
                { _problem(line.Number, "emotion needs: emotion <name> <0..1> [seconds]"); return; }
                JsonNode emotion = JsonValue.Create(weight);
                if (args.Count == 3)
                {
                    if (!DramaForms.Seconds(DramaForms.Str(args, 2), out var over) || over <= 0) { _problem(line.Number, "emotion duration must be positive seconds"); return; }
                    // With a duration, the value becomes a string made of the formatted weight,
                    // "@" and the formatted seconds, instead of a number.
                    emotion = JsonValue.Create(DramaForms.Num(weight) + "@" + DramaForms.Num(over));
                }
                result.Add(One(id, "emotion", new JsonObject { [DramaIds.Slug(DramaForms.Str(args, 0), "x")] = emotion }));
                break;
            case "support":
            case "walkto":
                var target = DramaForms.Str(args, 0);
                // Accepts either a target alone or a target, a timeout and a recovery cue; two
                // arguments are rejected.
                if (target.Length == 0 || args.Count is not (1 or 3)) { _problem(line.Number, verb + " needs a target and optional timeout and recovery cue"); return; }
                var support = new JsonObject { ["actor"] = id, ["target"] = DramaForms.Ref(target) };
                if (args.Count == 3)
                {
                    if (!DramaForms.Seconds(DramaForms.Str(args, 1), out var timeout) || timeout <= 0) { _problem(line.Number, verb + " timeout must be positive seconds"); return; }
                    support["timeout"] = timeout;
                    support["else"] = DramaForms.Ref(DramaForms.Str(args, 2));
                }
                var movement = DramaForms.Ref(target);
                // walkto is emitted under the key "seek".
                result.Add(One(id, verb == "support" ? "support" : "seek", JsonValue.Create(movement)));
                // Targets none and stop only clear movement; any other target also adds an arrive
                // step carrying the actor, the target and, if given, the timeout and else cue.
                if (!DramaGrammar.Is(target, "none") && !DramaGrammar.Is(target, "stop")) result.Add(Stage("arrive", support));
                break;
            case "action":
                _problem(line.Number, "action is constructive; declare actions outside scenes");
                return;
            default:
                // "x = formula" assigns a formula value.
                var assign = line.Text.TrimStart().StartsWith("=", StringComparison.Ordinal);
                // A value is animated when it starts with the formula marker or the line is
                // written as an assignment.
                var animate = DramaForms.Marker(args, 0) || assign;
                // The three sources are the raw expression after "=", the formula after the
                // marker, and a plain value parsed from the line.
                var formula = assign ? Val.Of(DramaForms.RawExpr(line.Text.TrimStart()[1..].Trim())) : animate ? DramaForms.FormulaValue(args, line.Number, _problem) : DramaForms.Value(line, _problem);
                if (!formula.Has) { _problem(line.Number, line.Verb + " needs a value"); return; }
                // Only animated values pass through Value and get sites under cue.id.verb; plain
                // values are emitted as parsed. Both the key and the site keep the verb's original
                // case.
                var value = animate ? Value(formula.Node!, Site(cue + "." + id + "." + line.Verb), line.Number, bindings) : formula.Node!;
                result.Add(One(id, line.Verb, value));
                break;
        }
    }

    private void Camera(DramaLine line, JsonArray result)
    {
        var args = line.Args;
        var verb = line.Verb.ToLowerInvariant();
        if (verb == "auto")
        {
            // The style is the first token argument that does not parse as seconds; without one it
            // is "mixed".
            var style = args.Where(x => x.Kind == DramaArgKind.Token).Select(x => x.Text!).FirstOrDefault(x => !DramaForms.Seconds(x, out _)) ?? "mixed";
            if (!new[] { "off", "cut", "move", "mixed" }.Any(x => DramaGrammar.Is(style, x))) { _problem(line.Number, "Camera auto supports: mixed (default), cut, move [secs], off"); return; }
            var secs = DramaForms.SecondsOf(args);
            // A positive duration is appended after the slugged style with a space, otherwise the
            // style stands alone.
            result.Add(Stage("autocam", JsonValue.Create(secs > 0 ? DramaIds.Slug(style, "x") + " " + DramaForms.Num(secs) : DramaIds.Slug(style, "x"))));
            return;
        }
        if (verb is not ("lookat" or "wide" or "player")) { _problem(line.Number, "Camera supports: lookat <entity> [secs], wide [secs], player, auto [cut|move [secs]|off]"); return; }
        var first = DramaForms.Str(args, 0);
        // wide wins first; verb player, no arguments or a first argument "player" give player;
        // otherwise the first argument is the slugged focus, so "lookat" with no arguments cuts to
        // the player.
        var focus = verb == "wide" || DramaGrammar.Is(first, "wide") ? "wide" : verb == "player" || args.Count == 0 || DramaGrammar.Is(first, "player") ? "player" : DramaIds.Slug(first, "x");
        // For lookat the entity argument is skipped, so it is not read as a duration.
        var seconds = DramaForms.SecondsOf(verb == "lookat" ? args.Skip(1) : args);
        // Player focus becomes a cut step; any other focus becomes a shoot step, as an object only
        // when seconds are given.
        result.Add(focus == "player" ? Stage("cut", JsonValue.Create("player")) : Stage("shoot", seconds > 0 ? new JsonObject { ["at"] = focus, ["secs"] = seconds } : JsonValue.Create(focus)));
    }

    private void Title(DramaLine line, JsonArray result)
    {
        var args = line.Args;
        // The first argument is the title text. Searching for "subtitle" from index 1 keeps a
        // title whose text is "subtitle" from splitting on itself.
        if (!DramaGrammar.Is(line.Verb, "show") || args.Count == 0) { _problem(line.Number, "Title supports: show <text> [color] [secs] [subtitle <text> [color]]"); return; }
        var words = args.Select(DramaForms.Str).ToList();
        var split = words.FindIndex(1, x => DramaGrammar.Is(x, "subtitle"));
        // For "show Hello red 3 subtitle World blue", head is [red, 3] and substance is [World,
        // blue]; without subtitle, head is every word after the text.
        var head = words.Skip(1).Take((split < 0 ? words.Count : split) - 1).ToList();
        var substance = split < 0 ? new List<string>() : words.Skip(split + 1).ToList();
        if (split >= 0 && substance.Count == 0) { _problem(line.Number, "Title subtitle needs text"); return; }
        // Color is the first head word that does not parse as seconds, defaulting to black; the
        // subtitle color defaults to white.
        var color = head.FirstOrDefault(x => !DramaForms.Seconds(x, out _)) ?? "black";
        var secs = DramaForms.SecondsOf(head.Select(x => new DramaArg(DramaArgKind.Token, x, null)));
        var title = new JsonObject { ["text"] = words[0], ["color"] = color };
        if (substance.Count > 0) { title["subtitle"] = substance[0]; title["subtitleColor"] = substance.Count > 1 ? substance[1] : "white"; }
        // Fade-in and fade-out are fixed at 0.4 and the hold defaults to 2 seconds.
        title["in"] = 0.4; title["hold"] = secs > 0 ? secs : 2d; title["out"] = 0.4;
        result.Add(Stage("title", title));
    }

    private void Sound(DramaLine line, JsonArray result)
    {
        var args = line.Args;
        var verb = line.Verb.ToLowerInvariant();
        // stop ignores any arguments and is always sent on the audio channel.
        if (verb == "stop") { result.Add(Stage("audio", "stop")); return; }
        if (verb is not ("play" or "music")) { _problem(line.Number, "Sound supports: play <asset> [loop], music <asset>, stop"); return; }
        var channel = verb == "music" ? "music" : "audio";
        if (args.Count == 0) { _problem(line.Number, "Sound " + verb + " needs an asset"); return; }
        var value = new JsonObject { ["asset"] = DramaForms.Str(args, 0) };
        // Music always loops; play loops only when a later argument is "loop".
        if (verb == "music" || args.Skip(1).Any(x => DramaGrammar.Is(DramaForms.Str(x), "loop"))) value["loop"] = true;
        result.Add(Stage(channel, value));
    }

    /// <summary>
    /// failure is passed only by Lines for an await that has an else block; Line calls this without
    /// one.
    /// </summary>
    private void Stage(string cue, DramaLine line, JsonArray result, ISet<string> bindings, JsonArray? failure = null)
    {
        var args = line.Args;
        var verb = line.Verb.ToLowerInvariant();
        // add and remove with the formula marker emit an addressed value; other add or remove
        // forms fall through to the generic verbs below.
        if ((verb == "add" || verb == "remove") && DramaForms.Marker(args, 0))
        {
            var formula = DramaForms.FormulaValue(args, line.Number, _problem);
            if (!formula.Has) { _problem(line.Number, "Stage " + verb + " needs a value"); return; }
            result.Add(Stage(verb, Value(formula.Node!, Site(cue + "." + verb), line.Number, bindings)));
            return;
        }
        switch (verb)
        {
            case "narrate":
                if (string.IsNullOrWhiteSpace(line.Text)) { _problem(line.Number, "Stage " + verb + " needs text"); return; }
                // Narration becomes a template only when it refers to a current binding; otherwise
                // it is a plain string.
                JsonNode text = Binds(line.Text, bindings) ? Template(line.Text, Site(cue + "." + verb), line.Number) : JsonValue.Create(line.Text);
                result.Add(Stage("narrate", text));
                break;
            case "wait":
                result.Add(Stage("wait", DramaForms.SecondsOf(args)));
                break;
            case "await":
                var await = Await(line);
                if (await.Problem.Length > 0) { _problem(line.Number, await.Problem); return; }
                // failure is null only when the line came through Line, which happens when Await
                // sees an else word that StageElse did not.
                if (await.Branch && failure == null) { _problem(line.Number, "Stage await ... else has no matching Stage end"); return; }
                var awaited = new JsonObject
                {
                    ["task"] = await.Task, ["as"] = await.Bind,
                    ["input"] = Value(await.Input, Site(cue + "." + verb), line.Number, bindings)
                };
                // The timeout is the one Await took out of the input map.
                if (await.Timeout is { } seconds) awaited["timeout"] = seconds;
                // The compiled lines between else and end become the else branch.
                if (await.Branch) awaited["else"] = failure ?? new JsonArray();
                if (await.ErrorAs.Length > 0) awaited["errorAs"] = await.ErrorAs;
                result.Add(Stage("await", awaited));
                break;
            case "play":
                // The dynamic form takes an expression; the static form needs exactly one argument
                // naming a known cue, written out through _name.
                if (DramaForms.Marker(args, 0))
                {
                    var formula = DramaForms.FormulaValue(args, line.Number, _problem);
                    if (!formula.Has) { _problem(line.Number, "Stage " + verb + " needs a cue expression"); return; }
                    result.Add(Stage(verb, Value(formula.Node!, Site(cue + "." + verb), line.Number, bindings)));
                    break;
                }
                var playCue = DramaIds.Slug(DramaForms.Str(args, 0), "x");
                if (args.Count != 1 || !_cue(playCue)) { _problem(line.Number, "Stage play needs a cue name or = <cue expression>"); return; }
                result.Add(Stage(verb, JsonValue.Create(_name(playCue))));
                break;
            case "enter":
                if (!DramaForms.Marker(args, 0)) { _problem(line.Number, "Stage " + verb + " needs = <play source expression>"); return; }
                var source = DramaForms.FormulaValue(args, line.Number, _problem);
                if (!source.Has) { _problem(line.Number, "Stage " + verb + " needs = <play source expression>"); return; }
                result.Add(Stage(verb, Value(source.Node!, Site(cue + "." + verb), line.Number, bindings)));
                break;
            case "mount":
                var surface = DramaIds.Slug(DramaForms.Str(args, 0), "x");
                // A marker in second position means the cue is an expression starting at that
                // argument, so only the arguments from index 1 are passed on.
                if (DramaForms.Marker(args, 1))
                {
                    var dynamic = DramaForms.FormulaValue(args.Skip(1).ToList(), line.Number, _problem);
                    if (surface.Length == 0 || !dynamic.Has) { _problem(line.Number, "Stage " + verb + " needs a surface and cue expression"); return; }
                    result.Add(Stage(verb, new JsonObject { ["surface"] = surface, ["cue"] = Value(dynamic.Node!, Site(cue + "." + verb), line.Number, bindings) }));
                    break;
                }
                var mountedCue = DramaIds.Slug(DramaForms.Str(args, 1), "x");
                if (args.Count != 2 || surface.Length == 0 || !_cue(mountedCue)) { _problem(line.Number, "Stage " + verb + " needs: <surface> <cue> or <surface> = <cue expression>"); return; }
                result.Add(Stage(verb, new JsonObject { ["surface"] = surface, ["cue"] = _name(mountedCue) }));
                break;
            case "unmount":
                var clearedSurface = DramaIds.Slug(DramaForms.Str(args, 0), "x");
                if (args.Count != 1 || clearedSurface.Length == 0) { _problem(line.Number, "Stage " + verb + " needs one surface"); return; }
                // Unmounting is a mount step with an empty cue for that surface.
                result.Add(Stage("mount", new JsonObject { ["surface"] = clearedSurface, ["cue"] = "" }));
                break;
            case "capture":
                var capture = DramaForms.Str(args, 0).ToLowerInvariant();
                if (capture.Length is > 0 && capture is not ("all" or "movement" or "interaction")) { _problem(line.Number, "Stage " + verb + " supports: all, movement, interaction"); return; }
                // No argument or "all" captures everything as true; movement or interaction is
                // emitted as a string.
                result.Add(Stage("capture", capture.Length == 0 || capture == "all" ? (JsonNode)JsonValue.Create(true) : JsonValue.Create(capture)));
                break;
            case "release":
                result.Add(Stage("release", true));
                break;
            case "effect":
                var effect = DramaIds.Slug(DramaForms.Str(args, 0), "x");
                if (effect.Length == 0) { _problem(line.Number, "Stage " + verb + " needs an effect name or stop <id>"); return; }
                if (effect == "stop")
                {
                    var stopId = DramaIds.Slug(DramaForms.Str(args, 1), "x");
                    // The stop form needs exactly the word stop and one instance id.
                    if (stopId.Length == 0 || args.Count != 2) { _problem(line.Number, "Stage " + verb + " stop needs one instance id"); return; }
                    result.Add(Stage("effect", new JsonObject { ["stop"] = stopId }));
                    break;
                }
                if (DramaForms.HasBracket(args, out var fx) && fx is not JsonObject) { _problem(line.Number, "Stage " + verb + " options must be a map"); return; }
                var effectValue = new JsonObject { ["effect"] = effect };
                // Options are copied after the effect name, so an "effect" key in the map
                // overrides it.
                if (fx is JsonObject options) foreach (var pair in options) effectValue[pair.Key] = pair.Value?.DeepClone();
                result.Add(Stage("effect", effectValue));
                break;
            case "handoff":
                var handoffCue = DramaIds.Slug(DramaForms.Str(args, 0), "x");
                if (args.Count == 0) { _problem(line.Number, "Stage " + verb + " needs a resume cue"); return; }
                if (!_cue(handoffCue)) { _problem(line.Number, "Stage " + verb + " has no cue named '" + handoffCue + "'"); return; }
                var handoffWords = args.Select(DramaForms.Str).ToList();
                // "label" is searched from index 1, so the cue name itself is never taken as the
                // keyword.
                var labelAt = handoffWords.FindIndex(1, x => DramaGrammar.Is(x, "label"));
                // Every word after "label" joins into the label, so "label" with nothing after it
                // gives an empty label, which is rejected.
                var label = labelAt < 0 ? "Scan to continue" : string.Join(" ", handoffWords.Skip(labelAt + 1));
                if (label.Length == 0) { _problem(line.Number, "Stage " + verb + " label needs text"); return; }
                // The arguments between the cue and "label" (or the end) may hold at most one
                // duration: "handoff next 5 label Tap here" gives hold 5 and label "Tap here".
                // Without a duration the hold is 8.
                var handoffArgs = args.Skip(1).Take((labelAt < 0 ? args.Count : labelAt) - 1).ToList();
                if (handoffArgs.Count > 1 || handoffArgs.Any(x => !DramaForms.IsSeconds(x))) { _problem(line.Number, "Stage " + verb + " supports one optional duration before label"); return; }
                var hold = DramaForms.SecondsOf(handoffArgs);
                if (handoffArgs.Count > 0 && hold <= 0) { _problem(line.Number, "Stage " + verb + " duration must be positive"); return; }
                result.Add(Stage("handoff", new JsonObject { ["cue"] = _name(handoffCue), ["label"] = label, ["hold"] = hold > 0 ? hold : 8d }));
                break;
            case "fade":
                // A bracket map is copied as the whole fade spec, and a lone "release" releases
                // the fade.
                if (DramaForms.HasBracket(args, out var look))
                { result.Add(Stage("fade", look?.DeepClone())); break; }
                if (args.Count == 1 && DramaGrammar.Is(DramaForms.Str(args, 0), "release"))
                { result.Add(Stage("fade", JsonValue.Create("release"))); break; }
                // Color is the first word that is neither seconds nor "hold", defaulting to black.
                var color = args.Select(DramaForms.Str).FirstOrDefault(x => x.Length > 0 && !DramaForms.Seconds(x, out _) && !DramaGrammar.Is(x, "hold")) ?? "black";
                var secs = DramaForms.SecondsOf(args);
                // With hold, the screen stays covered, with in equal to the duration or 1.
                // Otherwise the duration is split evenly: "fade white 2" gives in 1, hold 0.2 and
                // out 1, and without a duration each side is 0.4.
                result.Add(Stage("fade", args.Any(x => DramaGrammar.Is(DramaForms.Str(x), "hold")) ? new JsonObject { ["color"] = color, ["in"] = secs > 0 ? secs : 1d, ["hold"] = "open" } : new JsonObject
                {
                    ["color"] = color, ["in"] = secs > 0 ? secs / 2 : 0.4, ["hold"] = 0.2, ["out"] = secs > 0 ? secs / 2 : 0.4
                }));
                break;
            default:
                // Any other verb must be in the grammar's stage verb list, which the error message
                // prints.
                if (!DramaGrammar.StageVerbSet.Contains(verb)) { _problem(line.Number, "Stage has no verb '" + verb + "' (" + string.Join(", ", DramaGrammar.StageVerbs) + ")"); return; }
                var words = args.Select(x => x.Word).Where(x => x != null).Cast<string>().ToList();
                DramaForms.HasBracket(args, out var map);
                JsonNode body;
                // The body is a word plus a map merged as an id with the map's keys (a map "id"
                // overrides the word), or the map alone, a single word coerced, several words
                // joined by spaces, or true when nothing is given.
                if (words.Count > 0 && map is JsonObject literal)
                {
                    var merged = new JsonObject { ["id"] = words[0] };
                    foreach (var pair in literal) merged[pair.Key] = pair.Value?.DeepClone();
                    body = merged;
                }
                else if (map != null) body = map.DeepClone();
                else if (words.Count == 1) body = DramaForms.Coerce(words[0]);
                else if (words.Count > 1) body = string.Join(" ", words);
                else body = true;
                result.Add(Stage(verb, body));
                break;
        }
    }

    /// <summary>
    /// Parsed parts of a Stage await line; a non-empty Problem means the line is invalid and the
    /// other fields are only partly set.
    /// </summary>
    internal sealed class AwaitParts
    {
        public string Task = "", Bind = "", ErrorAs = "", Problem = "";
        public JsonObject Input = new();
        public double? Timeout;
        public bool Branch;
    }

    /// <summary>Parses "task [input map] as name [else [failure]]" once for validation and compilation.</summary>
    internal AwaitParts Await(DramaLine line)
    {
        // Non-word arguments such as maps are null here, so indexes still count every argument.
        var words = line.Args.Select(x => x.Word).ToList();
        var asAt = words.FindIndex(x => x != null && DramaGrammar.Is(x!, "as"));
        var otherwise = words.FindIndex(x => x != null && DramaGrammar.Is(x!, "else"));
        // "x" is the fallback slug and is treated below as a missing task or name.
        var task = DramaIds.Slug(words.FirstOrDefault() ?? "", "x");
        var bind = DramaIds.Slug(asAt >= 0 && asAt + 1 < words.Count ? words[asAt + 1] ?? "" : "", "x");
        var errorAs = otherwise >= 0 && otherwise + 1 < words.Count && words[otherwise + 1] != null ? DramaIds.Slug(words[otherwise + 1]!, "x") : "";
        var maps = line.Args.Where(x => x.Kind == DramaArgKind.Value).ToList();
        // Words are allowed only at the task position, "as", the bound name, "else" and its
        // optional error name. For "fetch {…} as data else err" the words are [fetch, null, as,
        // data, else, err], with asAt 2 and otherwise 4.
        var allowed = new HashSet<int> { 0, asAt, asAt + 1 };
        if (otherwise >= 0) { allowed.Add(otherwise); if (otherwise + 1 < words.Count && words[otherwise + 1] != null) allowed.Add(otherwise + 1); }
        var invalidWord = words.Where((word, index) => word != null && !allowed.Contains(index)).ToList();
        // The task must come before "as", "else" must come after the bound name, no stray words
        // are allowed and at most one map.
        if (task == "x" || bind == "x" || !CueName(bind) || asAt < 1 || otherwise >= 0 && otherwise <= asAt + 1 || invalidWord.Count > 0 || maps.Count > 1)
            return Fail("Stage await needs: <task> [input map] as <name> [else [error name]]");
        // An error name must be a legal name that differs from the result name.
        if (otherwise >= 0 && otherwise + 1 < words.Count && words[otherwise + 1] != null && (errorAs == "x" || !CueName(errorAs) || errorAs == bind))
            return Fail("Stage await needs: <task> [input map] as <name> [else [error name]]");
        if (maps.Count == 1 && maps[0].Value is not JsonObject) return Fail("Stage await input must be a map");
        var input = maps.Count == 1 ? maps[0].Value!.DeepClone().AsObject() : new JsonObject();
        double? timeout = null;
        // timeout is taken out of the input map, so it becomes a field of the await step instead
        // of part of the task input.
        if (input["timeout"] is { } timeoutValue)
        {
            if (timeoutValue is not JsonValue numericItem || !numericItem.TryGetValue<double>(out var seconds) || !double.IsFinite(seconds)) return Fail("Stage await timeout must be a number");
            timeout = seconds; input.Remove("timeout");
            if (seconds <= 0) return Fail("Stage await timeout must be positive");
        }
        return new AwaitParts { Task = task, Bind = bind, ErrorAs = errorAs, Input = input, Timeout = timeout, Branch = otherwise >= 0 };

        // Failures keep the parsed task, names and branch flag, so Lines can still pair an invalid
        // else line with its end.
        AwaitParts Fail(string message) => new() { Task = task, Bind = bind, ErrorAs = errorAs, Branch = otherwise >= 0, Problem = message };
    }

    /// <summary>Literal names cannot be bound.</summary>
    private static bool CueName(string name) => Name.IsMatch(name) && name != "true" && name != "false" && name != "null";
    /// <summary>
    /// A name starts with a letter and continues with letters, decimal digits or underscores.
    /// </summary>
    private static readonly Regex Name = new("^[\\p{L}][\\p{L}\\p{Nd}_]*$", RegexOptions.Compiled);

    /// <summary>Assigns one address to each expression site, then leaves evaluation to the runtime.</summary>
    private JsonNode? Value(JsonNode? value, string site, int line, ISet<string> bindings)
    {
        // Walks arrays and objects recursively, extending the site with each index or key; an
        // expression at input.a[1] under site "c.await.0" is addressed "c.await.0.a.1".
        if (value is JsonArray list)
        {
            var array = new JsonArray();
            for (var i = 0; i < list.Count; i++) array.Add(Value(list[i], site + "." + i, line, bindings));
            return array;
        }
        if (value is JsonObject map)
        {
            // An object holding a string "$expr" becomes a single CEL node, and its other keys are
            // dropped.
            if (map["$expr"] is JsonValue raw && raw.TryGetValue<string>(out var source)) return Cel(source, site, line);
            var clone = new JsonObject();
            foreach (var pair in map) clone[pair.Key] = Value(pair.Value, site + "." + pair.Key, line, bindings);
            return clone;
        }
        // Strings that refer to a binding become templates; every other leaf is deep-cloned.
        return value is JsonValue text && text.TryGetValue<string>(out var candidate) && Binds(candidate, bindings) ? Template(candidate, site, line) : value?.DeepClone();
    }

    private JsonObject Cel(string source, string site, int line)
    {
        // The site is reported before the node is built, so every addressed node has been
        // announced to the caller.
        _site(site, line);
        return new JsonObject { ["$cel"] = source, ["$site"] = site };
    }

    private JsonObject Template(string source, string site, int line)
    {
        _site(site, line); return new JsonObject { ["$template"] = source, ["$site"] = site };
    }

    private bool Binds(string source, IEnumerable<string> bindings)
    {
        // A source without "{{" needs no regex scan.
        if (!source.Contains("{{")) return false;
        foreach (var name in bindings)
        {
            // Matches "{{" followed by non-brace text and then the name as a whole word, so "{{
            // data.name }}" binds data but "{{ metadata }}" does not.
            if (!_binders.TryGetValue(name, out var binder)) _binders[name] = binder = new Regex(@"\{\{[^}]*\b" + Regex.Escape(name) + @"\b");
            if (binder.IsMatch(source)) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds an actor step such as { "hero": { "pose": "sit" } }.
    /// </summary>
    private static JsonObject One(string id, string key, JsonNode? value) => new() { [id] = new JsonObject { [key] = value } };
    private static JsonObject Stage(string verb, JsonNode? value) => new() { ["stage"] = new JsonObject { [verb] = value } };
    private static bool StageEnd(DramaLine line) => DramaGrammar.Is(line.Subject, nameof(DramaScope.Stage)) && DramaGrammar.Is(line.Verb, "end");
    /// <summary>
    /// Detects else through the argument text, which Lines uses to decide whether to look for a
    /// matching end.
    /// </summary>
    private static bool StageElse(DramaLine line) => DramaGrammar.Is(line.Subject, nameof(DramaScope.Stage)) && DramaGrammar.Is(line.Verb, "await") && line.Args.Any(x => DramaGrammar.Is(DramaForms.Str(x), "else"));
    private static int StageEndAt(IReadOnlyList<DramaLine> lines, int start)
    {
        // Depth starts at 1 for the open else; each nested else adds one, and an end returns only
        // when it closes the outermost one.
        var depth = 1;
        for (var index = start; index < lines.Count; index++)
        {
            if (StageElse(lines[index])) depth++;
            else if (StageEnd(lines[index]) && --depth == 0) return index;
        }
        return -1;
    }

    private static List<string> Chunks(string text)
    {
        // Text of up to 100 characters stays one chunk, even when it has several sentences.
        if (text.Length <= BubbleChars) return new List<string> { text };
        var result = new List<string>();
        var current = "";
        foreach (var sentence in Sentence.Split(text))
        {
            // Sentences are packed greedily, with +1 for the joining space: sentences of 60 and 50
            // characters make 111 > 100, so they become two chunks.
            if (current.Length > 0 && current.Length + sentence.Length + 1 > BubbleChars) { result.Add(current); current = ""; }
            current = current.Length == 0 ? sentence : current + " " + sentence;
        }
        if (current.Length > 0) result.Add(current);
        return result;
    }
}
