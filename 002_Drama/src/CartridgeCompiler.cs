/*
 * Compiles parsed Drama script lines into a cartridge JSON object, the id of the starting cue and
 * a title. Read walks the lines of one layer, keeping a stack of open blocks and recording
 * declarations in the shared CartridgeScript held in _s; mistakes go to _s.Problem and reading
 * carries on. Lines marked as overrides may replace declarations only from a lower layer, which is
 * checked through the map of line numbers to layers. Build runs after every Read: it inlines block
 * and cue runs with role substitution, splits entities into personas and prefabs, nests parented
 * prefabs and emits cues through CueEmitter. It then rewrites template and formula strings into
 * objects tagged with a site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
namespace Drama;
internal sealed class CartridgeCompiler {
    /// <summary>
    /// All compiler state accumulates here across Read calls, and Build reads it back. The State
    /// property exposes the same instance, so callers can inspect problems or call
    /// RejectConstruction before Build.
    /// </summary>
    private readonly CartridgeScript _s = new();
    /// <summary>
    /// Turns expanded cue lines into cue, spine and track JSON. It is given callbacks rather than
    /// the script, so prefixing, cue lookup, problems and sites all go through this compiler's
    /// state.
    /// </summary>
    private readonly CueEmitter _cues;
    /// <summary>
    /// Records the layer of each line number as it is read. CanReplace compares against it, and a
    /// line number that was never recorded counts as layer 0.
    /// </summary>
    private readonly Dictionary<int, int> _lineLayers = new();
    /// <summary>
    /// Prepended to every emitted cue id, both in Build's output keys and in the id-qualifying
    /// callback handed to CueEmitter.
    /// </summary>
    private readonly string _prefix;
    /// <summary>
    /// Tracks the layer that last touched each entity's prompt. Plain prompt lines append text but
    /// keep the first line as the prompt's site, so the line number alone cannot tell which layer
    /// changed the prompt most recently.
    /// </summary>
    private readonly Dictionary<string, int> _promptLayers = new(StringComparer.Ordinal);
    /// <summary>
    /// Layer of the Read call in progress; every declaration, Game field and override check during
    /// that call uses it.
    /// </summary>
    private int _layer;
    /// <summary>
    /// The kinds of frame that can sit on the open-block stack; Handle routes lines inside a frame
    /// by its kind.
    /// </summary>
    private enum OpenKind { Cue, Track, Block, Action, Surface, Draw, Goal, Outcome, Arc, Pass, When }
    /// <summary>
    /// One entry on the open-block stack. Only the members that match Kind are filled: Lines for
    /// Cue, Track and Block, Act for Action, Surface for HUD/Canvas and Draw, and so on; the rest
    /// stay at their null defaults.
    /// </summary>
    private sealed class Open {
        public string Id = "", Owner = "";
        public int At;
        public OpenKind Kind;
        public List<DramaLine> Lines = null!;
        public CartridgeScript.Act Act = null!;
        public CartridgeScript.SurfaceNode Surface = null!;
        public CartridgeScript.DrawNode Draw = null!;
        public CartridgeScript.GoalNode Goal = null!;
        public CartridgeScript.OutcomeNode Outcome = null!;
        public CartridgeScript.ArcNode Arc = null!;
        public CartridgeScript.PassNode Pass = null!;
        public CartridgeScript.WhenNode When = null!;
        /// <summary>
        /// Set only by ActionLine, so the override flag of an Action start line is still known when
        /// its end line stores the action.
        /// </summary>
        public bool Replace;
    }
    /// <summary>
    /// A role argument bound by a Block or Cue run: Text replaces whole tokens and the subject, and
    /// Value replaces JSON string values equal to the role name.
    /// </summary>
    private readonly struct Role {
        public readonly string Text;
        public readonly JsonNode? Value;
        public Role(string text, JsonNode? value) { Text = text; Value = value; }
    }
    /// <summary>
    /// Replaced with an empty list at the start of each Read, so blocks never stay open from one
    /// layer into the next.
    /// </summary>
    private List<Open> _stack = new();
    /// <summary>
    /// Shared empty role map for expanding top-level cues, which have no bindings of their own.
    /// </summary>
    private static readonly Dictionary<string, Role> NoRoles = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys accepted in a Stage ring map. ExpandArray compares them ignoring case and rejects any
    /// other key before building entries.
    /// </summary>
    private static readonly string[] RingKeys = ["count", "prefab", "id", "parent", "at", "radius", "start", "facing", "tn"];
    /// <summary>
    /// Keys accepted in a Stage row map; they differ from ring keys only in gap and angle, which
    /// replace radius and start.
    /// </summary>
    private static readonly string[] RowKeys = ["count", "prefab", "id", "parent", "at", "gap", "angle", "facing", "tn"];
    /// <summary>
    /// Action fields ActJson copies as they are, against the fields below that it compiles into
    /// formulas.
    /// </summary>
    private static readonly string[] ActLiterals = ["label", "verb", "on", "past"];
    /// <summary>
    /// Action fields ActJson compiles into formula objects; "cond" is written out under the name
    /// "if".
    /// </summary>
    private static readonly string[] ActFormulas = ["cond", "score", "observable"];
    private static readonly string[] ArcLiterals = ["purpose", "cast", "turns", "next", "anchor"];
    /// <summary>
    /// Pass fields PassJson copies as they are; a pass has no formula fields.
    /// </summary>
    private static readonly string[] PassLiterals = ["label", "roll", "assign", "author", "context", "construct", "cues", "data", "slots"];
    private static readonly string[] GoalLiterals = ["label", "select", "timeout"];
    private static readonly string[] GoalFormulas = ["if", "score", "until"];
    /// <summary>
    /// The prefix defaults to empty, so cue ids stay as written unless a caller asks for qualified
    /// ids.
    /// </summary>
    public CartridgeCompiler(string prefix = "") {
        _prefix = prefix;
        // CueEmitter checks cue existence by the unprefixed id, because _s.Cues stores ids as
        // written and only output ids carry the prefix.
        _cues = new CueEmitter(local => _prefix + local, local => _s.Cues.Any(x => x.Id == local), _s.Problem, _s.Site);
    }
    public CartridgeScript State => _s;
    /// <summary>
    /// Reports a problem for each constructive declaration already read: Game fields, builtin
    /// actions, outcomes, arcs, passes and the entity paths, fields, surfaces, actions and when
    /// blocks listed below. Cues and blocks are not reported, so a module that holds only those
    /// passes with no problems.
    /// </summary>
    public void RejectConstruction() {
        foreach (var game in _s.Game) _s.Problem(game.Line, $"Game {game.Field}: runtime modules contain scenes and blocks only");
        foreach (var builtin in _s.Builtins.Values) _s.Problem(builtin.At, "Builtin action: runtime modules contain scenes and blocks only");
        foreach (var outcome in _s.Outcomes.Values) _s.Problem(outcome.At, $"Outcome '{outcome.Id}': runtime modules contain scenes and blocks only");
        foreach (var arc in _s.Arcs.Values) _s.Problem(arc.At, $"Arc '{arc.Id}': runtime modules contain scenes and blocks only");
        foreach (var pass in _s.Passes.Values) _s.Problem(pass.At, $"Pass '{pass.Id}': runtime modules contain scenes and blocks only");
        // For each entity, each prefab path, persona path, recorded field line, HUD or Canvas
        // surface, persona or prefab action and when block gets its own problem, so every
        // offending line is named.
        foreach (var entity in _s.Cast.Values) {
            foreach (var path in entity.PrefabPaths) _s.Problem(path.Line, $"'{entity.Id} {path.Path}': runtime modules contain scenes and blocks only");
            foreach (var path in entity.PersonaPaths) _s.Problem(path.Line, $"'{entity.Id} persona.{path.Path}': runtime modules contain scenes and blocks only");
            foreach (var (field, line) in entity.Lines) _s.Problem(line, $"'{entity.Id} {field}': runtime modules contain scenes and blocks only");
            foreach (var surface in entity.Surfaces.Values) _s.Problem(surface.At, $"{surface.Kind.ToUpperInvariant()}: runtime modules contain scenes and blocks only");
            foreach (var action in entity.Actions.Values.Concat(entity.PrefabActions.Values)) _s.Problem(action.At, $"Action '{action.Id}': runtime modules contain scenes and blocks only");
            foreach (var when in entity.Whens) _s.Problem(when.At, "when block: runtime modules contain scenes and blocks only");
        }
    }
    /// <summary>
    /// Returns the materialized cartridge, the start cue id and the title. It depends on every Read
    /// having finished, because block runs, pass checks and override replacement all look at the
    /// complete declaration set.
    /// </summary>
    public (JsonObject, string, string) Build() {
        // Game fields are applied in the order they were read, carrying their layer and override
        // flag, and each field path is remembered with its line so LineAt can later find a site.
        foreach (var (field, value, line, layer, replace) in _s.Game) { _s.Declared.Set(field, value, line, layer, replace); _s.Path(field, line, replace); }
        // Fold is the number of expanded lines that belong before the first track, so the spine
        // knows where tracks branch from the main lines.
        var cues = new List<(string Id, List<DramaLine> Lines, int Fold, bool Bare, Ordered<List<DramaLine>> Tracks)>();
        foreach (var cue in _s.Cues) {
            // The cue's own key starts the active set, so a run of this cue from inside itself is
            // reported as a cycle instead of recursing.
            var active = new HashSet<string>(StringComparer.Ordinal) { "cue:" + cue.Id };
            var tracks = new Ordered<List<DramaLine>>();
            foreach (var track in cue.Tracks) tracks[track.Key] = Expand(track.Value, NoRoles, active, 0);
            // A negative Fold means no Track was opened, so every line belongs to the head.
            var fold = cue.Fold < 0 ? cue.Lines.Count : cue.Fold;
            // Head and tail are expanded separately so the fold moves to the expanded line count.
            // Example: two head lines, one of which runs a four-line block, give a head of five
            // lines and a fold of 5.
            var head = Expand(cue.Lines.Take(fold).ToList(), NoRoles, active, 0);
            var tail = Expand(cue.Lines.Skip(fold).ToList(), NoRoles, active, 0);
            cues.Add((cue.Id, head.Concat(tail).ToList(), head.Count, cue.Bare, tracks));
        }
        // With no cues, no entities and no Game fields there is nothing to compile, so a problem
        // is reported and whatever Declared holds is returned with an empty start id.
        if (_s.Cues.Count == 0 && _s.Cast.Count == 0 && _s.Game.Count == 0) { _s.Problem(0, "empty play: add 'Cue start <id>' or cartridge fields"); return (_s.Declared.Materialize(), "", _s.Title); }
        // The start cue is the first declared cue that is neither named boot nor bare; with none,
        // the start id is empty.
        var start = _s.Cues.FirstOrDefault(x => x.Id != "boot" && !x.Bare)?.Id ?? "";
        var personas = new JsonObject();
        // Entities with a prompt or persona paths become personas under their own id; the rest are
        // skipped here and appear only as prefabs.
        foreach (var entity in _s.Cast.Values) {
            if (!HasPersona(entity)) continue;
            var persona = new JsonObject();
            if (entity.Fields.ContainsKey("prompt")) persona["prompt"] = entity.Fields.Find("prompt") ?? "";
            // Persona paths are written in declaration order and their source lines recorded, so
            // later LineAt lookups for personas point back to the right line.
            foreach (var path in entity.PersonaPaths) { DramaPaths.Assign(persona, path.Parts, path.Value); _s.Path("personas." + entity.Id + "." + path.Path, path.Line); }
            if (entity.Actions.Count > 0) {
                // Persona paths may already have built an actions list; new actions are appended
                // after it, and their index starts at its length. Example: two authored entries
                // mean the first Action block gets path index 2.
                var actions = persona["actions"] as JsonArray ?? new JsonArray(); var index = actions.Count;
                foreach (var act in entity.Actions.Values.ToList()) actions.Add(ActJson(act, entity.Id, "personas." + entity.Id + ".actions." + index++));
                persona["actions"] = actions;
            }
            // Goals and whens start from fresh lists, so a persona path that also wrote goals or
            // whens is replaced by these.
            if (entity.Goals.Count > 0) {
                var goals = new JsonArray(); var index = 0;
                foreach (var goal in entity.Goals.Values.ToList()) goals.Add(GoalJson(goal, entity.Id, "personas." + entity.Id + ".goals." + index++));
                persona["goals"] = goals;
            }
            if (entity.Whens.Count > 0) {
                var whens = new JsonArray(); var index = 0;
                foreach (var when in entity.Whens) whens.Add(WhenJson(when, entity.Id, "personas." + entity.Id + ".whens." + index++));
                persona["whens"] = whens;
            }
            // The prompt's site is its first declaring line, or the entity's own line when no
            // prompt line was recorded; LowerSources uses this path to place the prompt template.
            if (entity.Fields.ContainsKey("prompt")) { var site = entity.Lines.TryGetValue("prompt", out var line) ? line : entity.At; _s.Path("personas." + entity.Id + ".prompt", site); _s.Site(entity.Id + ".prompt", site); }
            personas[entity.Id] = persona;
        }
        // Personas enter the cartridge as one computed value, and only when at least one entity
        // has a persona.
        if (personas.Count > 0) _s.Declared.Computed("personas", personas);
        // Goals and whens are only emitted inside a persona, so an owner without one would lose
        // them; this loop reports such owners.
        foreach (var entity in _s.Cast.Values) {
            if (entity.Goals.Count > 0 && personas[entity.Id] == null) _s.Problem(entity.Goals.Values.First().At, "Goal owner '" + entity.Id + "' needs a persona (a prompt)");
            if (entity.Whens.Count > 0 && personas[entity.Id] == null) _s.Problem(entity.Whens[0].At, "when owner '" + entity.Id + "' needs a persona (a prompt)");
        }
        // Builtin actions belong to no entity and land under actions.builtins keyed by action id.
        if (_s.Builtins.Count > 0) {
            var builtins = new JsonObject();
            foreach (var act in _s.Builtins.Values) {
                // The verb is the authored verb when it is a string, otherwise the display form of
                // the id. ActJson omits the verb when "on" is set, so it is written after ActJson
                // returns to make sure every builtin has one.
                var verb = act.Map["verb"] is JsonValue value && value.TryGetValue<string>(out var text) ? text : DramaIds.Display(act.Id);
                var node = ActJson(act, "builtin", "actions.builtins." + act.Id).AsObject();
                node["verb"] = verb; builtins[act.Id] = node;
            }
            _s.Declared.Computed("actions.builtins", builtins);
        }
        // Parent links are collected per child here and resolved by LowerParents only after every
        // prefab node exists.
        var prefabs = new JsonObject(); var parents = new Ordered<(string Parent, int Line)>();
        foreach (var entity in _s.Cast.Values) {
            var prefab = new JsonObject();
            if (entity.Fields.Find("name") is { } name) prefab["name"] = name;
            if (entity.Fields.Find("voice") is { } voice) prefab["voice"] = voice;
            if (entity.Fields.Find("desc") is { } desc) prefab["desc"] = desc;
            // A persona-backed prefab points to its persona by the same entity id.
            if (HasPersona(entity)) prefab["persona"] = entity.Id;
            // A one-part "parent" path is taken out of the prefab: null marks the entity as a
            // root, a string names its parent, and anything else is a problem. A slug equal to the
            // "x" fallback counts as no id, and a second parent declaration for the same child is
            // rejected.
            foreach (var path in entity.PrefabPaths) {
                if (path.Parts.Count == 1 && DramaGrammar.Is(path.Parts[0], "parent")) {
                    if (path.Value == null) _s.Roots.Add(entity.Id);
                    else if (path.Value is not JsonValue value || !value.TryGetValue<string>(out var parent) || DramaIds.Slug(parent, "x") == "x") _s.Problem(path.Line, entity.Id + " parent needs an entity id or null");
                    else if (parents.ContainsKey(entity.Id)) _s.Problem(path.Line, "'" + entity.Id + " parent' is already declared on line " + parents[entity.Id].Line);
                    else parents[entity.Id] = (DramaIds.Slug(parent, "x"), path.Line);
                } else { DramaPaths.Assign(prefab, path.Parts, path.Value); _s.Path("prefabs." + entity.Id + "." + path.Path, path.Line); }
            }
            // Each surface is stored under its kind, "hud" or "canvas", so an entity has at most
            // one of each.
            foreach (var surface in entity.Surfaces.Values) prefab[surface.Kind] = SurfaceJson(surface);
            // Prefab actions always go to the prefab. Plain actions go here only for entities
            // without a persona, since persona entities already emitted them. Sorting by source
            // line keeps mixed kinds in the order written.
            var acts = entity.PrefabActions.Values.Concat(HasPersona(entity) ? Enumerable.Empty<CartridgeScript.Act>() : entity.Actions.Values).OrderBy(x => x.At).ToList();
            if (acts.Count > 0) {
                var actions = prefab["actions"] as JsonArray ?? new JsonArray(); var index = actions.Count;
                foreach (var act in acts) actions.Add(ActJson(act, entity.Id, "prefabs." + entity.Id + ".actions." + index++));
                prefab["actions"] = actions;
            }
            // An entity with no prefab content still gets a node when it takes part in the parent
            // tree, because LowerParents moves these nodes by id.
            if (prefab.Count > 0 || parents.ContainsKey(entity.Id) || _s.Roots.Contains(entity.Id)) prefabs[entity.Id] = prefab;
            // Field lines are recorded under prefab paths for every entity, including those left
            // out of the output, so LineAt can find them.
            foreach (var (field, line) in entity.Lines) _s.Path("prefabs." + entity.Id + "." + field, line);
        }
        // Parents must be lowered before prefabs become a computed value, since lowering removes
        // child entries from the top-level prefab object.
        LowerParents(prefabs, parents);
        if (prefabs.Count > 0) _s.Declared.Computed("prefabs", prefabs);
        var output = new JsonObject();
        // Cues are emitted in declaration order under their prefixed ids.
        foreach (var cue in cues) {
            // Bindings are gathered from the main lines and every track together, so all parts of
            // one cue share a single binding set.
            var bindings = _cues.Bindings(cue.Lines.Concat(cue.Tracks.Values.SelectMany(x => x)));
            var id = _prefix + cue.Id;
            // A cue without tracks is emitted as one cue; otherwise it becomes an object holding a
            // tracks map.
            if (cue.Tracks.Count == 0) output[id] = _cues.Cue(id, cue.Lines, cue.Bare, bindings);
            else {
                // The main spine is left out only for a bare cue with no main lines of its own,
                // leaving just the named tracks. Each track is told whether a main spine exists.
                var tracks = new JsonObject(); var main = cue.Lines.Count > 0 || !cue.Bare;
                if (main) tracks["main"] = _cues.Spine(id, cue.Lines, cue.Fold, cue.Bare, bindings);
                foreach (var track in cue.Tracks) tracks[track.Key] = _cues.Track(id, track.Value, bindings, main);
                output[id] = new JsonObject { ["tracks"] = tracks };
            }
        }
        // Cues, outcomes, arcs and passes become computed values only when present, so empty
        // sections never appear in the cartridge.
        if (output.Count > 0) _s.Declared.Computed("cues", output);
        // List indices in these paths follow the dictionary order of declarations and tie each
        // entry's fields to their source lines.
        if (_s.Outcomes.Count > 0) { var outcomes = new JsonArray(); var index = 0; foreach (var outcome in _s.Outcomes.Values) outcomes.Add(OutcomeJson(outcome, "outcomes." + index++)); _s.Declared.Computed("outcomes", outcomes); }
        if (_s.Arcs.Count > 0) { var arcs = new JsonArray(); var index = 0; foreach (var arc in _s.Arcs.Values) arcs.Add(ArcJson(arc, "arc." + index++)); _s.Declared.Computed("arc", arcs); }
        // Each pass is checked here rather than when its block ends, because the blocks, cues and
        // entities it names may be declared later in the script.
        if (_s.Passes.Count > 0) { var passes = new JsonArray(); var index = 0; foreach (var pass in _s.Passes.Values) { CheckPass(pass); passes.Add(PassJson(pass, "passes." + index++)); } _s.Declared.Computed("passes", passes); }
        // Lowering runs on the materialized cartridge, so strings set through Game fields or
        // entity paths also become templates or formulas.
        var cart = _s.Declared.Materialize(); LowerSources(cart);
        return (cart, start, _s.Title);
    }
    /// <summary>
    /// Returns a string value under the key, or null when the key is missing or holds a non-string.
    /// </summary>
    static string? Text(JsonObject map, string key) => map[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// An entity has a persona when it declares a prompt or any persona path; the same test decides
    /// where its plain actions go.
    /// </summary>
    static bool HasPersona(CartridgeScript.Entity entity) => entity.Fields.ContainsKey("prompt") || entity.PersonaPaths.Count > 0;
    /// <summary>
    /// Moves each valid child prefab into its parent's children list, adding an id. Self parents,
    /// unknown parents and cycles are reported and their children stay at top level.
    /// </summary>
    void LowerParents(JsonObject prefabs, Ordered<(string Parent, int Line)> parents) {
        // Nothing to nest when no entity declared a parent.
        if (parents.Count == 0) return;
        var nodes = new Ordered<JsonObject>();
        // The node map is taken before any move, so a node can still be found by id after it
        // leaves the top-level prefab object.
        foreach (var pair in prefabs.ToList()) if (pair.Value is JsonObject node) nodes[pair.Key] = node;
        var bad = new HashSet<string>(StringComparer.Ordinal);
        // Direct errors come first: a child naming itself, or naming an entity with no prefab
        // node.
        foreach (var (child, (parent, line)) in parents) {
            if (child == parent) { _s.Problem(line, "'" + child + "' cannot be its own parent"); bad.Add(child); }
            else if (!nodes.ContainsKey(parent)) { _s.Problem(line, "'" + child + "' has no parent entity named '" + parent + "'"); bad.Add(child); }
        }
        // Depth-first marks: 1 while a node's parent chain is being followed, 2 once it is
        // settled.
        var state = new Dictionary<string, int>(StringComparer.Ordinal);
        // Returns false when the node or anything up its parent chain is bad. Meeting a mark of 1
        // again means the chain looped. Example: a under b and b under a; visiting a reaches b,
        // then a again, so a is reported and both become bad.
        bool Visit(string id) {
            if (bad.Contains(id)) return false;
            // A settled node answers from its mark; a node marked 1 is on the current path, which
            // is a cycle.
            if (state.TryGetValue(id, out var mark)) {
                if (mark == 2) return true;
                if (mark == 1) { _s.Problem(parents[id].Line, "parent cycle reaches '" + id + "'"); bad.Add(id); return false; }
            }
            state[id] = 1;
            // The walk stops at a parent that has no parent of its own, which counts as a valid
            // top.
            var ok = !parents.TryGetValue(id, out var entry) || !parents.ContainsKey(entry.Parent) || Visit(entry.Parent);
            state[id] = 2;
            // Badness spreads down the chain, so a child under a broken ancestor is skipped as
            // well.
            if (!ok) bad.Add(id);
            return ok;
        }
        // The keys are copied because Visit can report problems and mark nodes while this loop
        // runs.
        foreach (var id in parents.Keys.ToList()) Visit(id);
        // Children are moved in declaration order. Nodes are shared references, so a grandchild
        // moved into its parent still travels with that parent when the parent moves.
        foreach (var (child, (parent, line)) in parents) {
            if (bad.Contains(child)) continue;
            var node = nodes[child]; var owner = nodes[parent];
            // An existing children value that is not a list is reported and left alone, and this
            // child stays at top level.
            if (owner["children"] != null && owner["children"] is not JsonArray) { _s.Problem(line, "'" + parent + ".children' must be a list"); continue; }
            if (owner["children"] is not JsonArray children) { children = new JsonArray(); owner["children"] = children; }
            // A JSON node can have only one parent, so the child is removed from the top-level
            // object before it is added to the children list.
            node["id"] = child; prefabs.Remove(child); children.Add(node);
            _s.Path("prefabs." + parent + ".children." + (children.Count - 1), line);
        }
    }
    /// <summary>
    /// The innermost open block, or null at top level.
    /// </summary>
    Open? Inner() => _stack.Count == 0 ? null : _stack[^1];
    /// <summary>
    /// Reads one layer of lines. Every line's layer is recorded before any is handled, so lines
    /// produced by top-level block runs also find their layers.
    /// </summary>
    public void Read(IReadOnlyList<DramaLine> lines, int layer = 0) {
        _layer = layer; _stack = new List<Open>();
        // Later layers that reuse a line number overwrite the earlier layer entry.
        foreach (var line in lines) _lineLayers[line.Number] = layer;
        foreach (var line in lines) Handle(line);
        // Any block still open at the end of the layer is reported at its start line. When blocks
        // are reported by their missing brace, surfaces by their kind in capitals.
        foreach (var open in _stack) _s.Problem(open.At, open.Kind == OpenKind.When ? "when block has no closing '}'" : (open.Kind == OpenKind.Surface ? open.Surface.Kind.ToUpperInvariant() : Label(open.Kind)) + " '" + open.Id + "' has no matching end");
    }
    /// <summary>
    /// Display label for a block kind, built from the lowercased enum name.
    /// </summary>
    static string Label(OpenKind kind) => DramaIds.Display(kind.ToString().ToLowerInvariant());
    /// <summary>
    /// Routes one line by subject. Reserved subjects go to their own handlers; other subjects
    /// either construct an entity at top level, open a when block, or become content of the
    /// innermost open block.
    /// </summary>
    void Handle(DramaLine line) {
        var subject = line.Subject; var verb = line.Verb.ToLowerInvariant();
        // A lone closing brace ends a when block, or is stored as content when a Block is open.
        if (subject == "}") { WhenClose(line); return; }
        // Override lines need a layer above 0 and must stand at top level. Reserved subjects may
        // only override Game, Voice or a start line of a top-level declaration kind.
        if (line.Replace) {
            if (_layer == 0) { _s.Problem(line.Number, "Override requires @layer 1 or higher"); return; }
            if (Inner() != null) { _s.Problem(line.Number, "Override replaces a top-level declaration or whole block"); return; }
            // Only start lines of these kinds can carry an override; their end lines and fields
            // are read without it.
            var topLevelStart = verb == "start" && new[] { "Action", "Goal", "Outcome", "Arc", "Pass", "HUD", "Canvas", "Cue" }.Any(x => DramaGrammar.Is(subject, x));
            if (DramaGrammar.Reserved.Contains(subject) && !DramaGrammar.Is(subject, "Game") && !DramaGrammar.Is(subject, "Voice") && !topLevelStart) { _s.Problem(line.Number, "Override replaces Game, Voice, entity, Action, Goal, Outcome, Arc, Pass, HUD, Canvas, or Cue declarations"); return; }
        }
        // Subject handlers return at once, so the order only matters for subjects two tests could
        // match.
        if (DramaGrammar.Is(subject, "Action")) { ActionLine(line, verb); return; }
        if (DramaGrammar.Is(subject, "Goal")) { GoalLine(line, verb); return; }
        if (DramaGrammar.Is(subject, "Outcome")) { OutcomeLine(line, verb); return; }
        if (DramaGrammar.Is(subject, "Arc")) { ArcLine(line, verb); return; }
        if (DramaGrammar.Is(subject, "Pass")) { PassLine(line, verb); return; }
        if (DramaGrammar.Is(subject, "HUD") || DramaGrammar.Is(subject, "Canvas")) { SurfaceLine(line, verb); return; }
        if (DramaGrammar.Is(subject, "Draw")) { DrawLine(line, verb); return; }
        if (DramaGrammar.Is(subject, "Track")) { TrackLine(line, verb); return; }
        if (DramaGrammar.Is(subject, "Cue") || DramaGrammar.Is(subject, "Block")) { CueLine(line, verb); return; }
        // Only the first Title show sets the title. The line then falls through and, inside a cue,
        // is stored with the cue's lines.
        if (DramaGrammar.Is(subject, "Title") && verb == "show" && _s.Title.Length == 0 && line.Args.Count > 0) _s.Title = DramaForms.Str(line.Args);
        // Game lines set cartridge fields and are refused inside any open block.
        if (DramaGrammar.Is(subject, "Game")) {
            if (Inner() != null) { _s.Problem(line.Number, "Game is constructive; set cartridge fields outside scenes and blocks"); return; }
            // "Game tag <name> <ask>" becomes the field tags.<name> with the ask text; both parts
            // must be non-empty, and exactly two arguments are allowed.
            if (DramaGrammar.Is(line.Verb, "tag")) {
                var name = DramaIds.Slug(DramaForms.Str(line.Args), "");
                var ask = DramaForms.Str(line.Args, 1).Trim();
                if (name.Length == 0 || ask.Length == 0 || line.Args.Count != 2) { _s.Problem(line.Number, "Game tag needs: <name> <ask>"); return; }
                _s.Game.Add((Field: "tags." + name, Value: JsonValue.Create(ask), Line: line.Number, Layer: _layer, Replace: line.Replace)); return;
            }
            // Other Game lines take the verb as the field path and need a value. A path naming
            // structural data is refused, and the cartridge id cannot be overridden.
            var value = DramaForms.Value(line, _s.Problem);
            if (!value.Has) { _s.Problem(line.Number, $"Game {line.Verb} needs a value"); return; }
            // A verb that is node shorthand is refused, because Game always needs an explicit
            // field path.
            if (DramaShorthand.Node(line.Verb)) { _s.Problem(line.Number, "Game needs a field: Game <path> <value>"); return; }
            if (Structural(line.Verb, value.Node, line.Number, "is structural; use entity declarations and Action, HUD, Canvas, and Draw blocks")) return;
            if (line.Replace && DramaGrammar.Is(line.Verb, "id")) { _s.Problem(line.Number, "Game id cannot be overridden"); return; }
            _s.Game.Add((Field: line.Verb, Value: value.Node, Line: line.Number, Layer: _layer, Replace: line.Replace)); return;
        }
        // Voice lines map onto two text-to-speech fields: speed must parse as a finite number and
        // lang must be one non-empty word; anything else is reported.
        if (DramaGrammar.Is(subject, "Voice")) {
            var head = DramaForms.Str(line.Args);
            if (verb == "speed" && line.Args.Count == 1 && DramaForms.Seconds(head, out var rate) && !double.IsInfinity(rate)) {
                _s.Game.Add((Field: "llm.tasks.tts.speed", Value: JsonValue.Create(rate), Line: line.Number, Layer: _layer, Replace: line.Replace)); return;
            }
            if (verb == "lang" && line.Args.Count == 1 && head.Length > 0) {
                _s.Game.Add((Field: "llm.tasks.tts.lang", Value: JsonValue.Create(head), Line: line.Number, Layer: _layer, Replace: line.Replace)); return;
            }
            _s.Problem(line.Number, "Voice supports: speed <rate> (1 = natural), lang <code> (e.g. ja, en-us)"); return;
        }
        // A non-reserved subject whose verb is "when" opens a when block for that entity, or is
        // stored when a Block is open.
        if (!DramaGrammar.Reserved.Contains(subject) && verb == "when") { WhenLine(line); return; }
        var inner = Inner();
        // Any other non-reserved subject at top level declares or extends an entity.
        if (!DramaGrammar.Reserved.Contains(subject) && inner == null) { Construct(line); return; }
        // A reserved subject at top level with no handler above is a performance line without a
        // cue, except for Title.
        if (inner == null) { if (!DramaGrammar.Is(subject, "Title")) _s.Problem(line.Number, "performance before any 'Cue start'"); return; }
        // Inside an Action or when block, a non-reserved line is an effect on that block.
        if (inner.Kind == OpenKind.Action) { ActionEffect(line, inner.Act); return; }
        if (inner.Kind == OpenKind.When) { WhenEffect(line, inner.When); return; }
        // Goal, Arc and Outcome blocks accept only lines of their own subject, which are routed
        // earlier.
        if (inner.Kind == OpenKind.Goal) { _s.Problem(line.Number, "every line in a Goal block starts with Goal"); return; }
        if (inner.Kind == OpenKind.Arc) { _s.Problem(line.Number, "every line in an Arc block starts with Arc"); return; }
        if (inner.Kind == OpenKind.Outcome) { _s.Problem(line.Number, "every line in an Outcome block starts with Outcome"); return; }
        // Cue, Track and Block frames collect raw lines; Build expands them later.
        if (inner.Kind == OpenKind.Cue || inner.Kind == OpenKind.Track || inner.Kind == OpenKind.Block) inner.Lines.Add(line);
    }
    /// <summary>
    /// Handles Action start, end and field lines. Inside a Block every Action line is stored as
    /// content instead, so running the block later re-reads it.
    /// </summary>
    void ActionLine(DramaLine line, string verb) {
        var open = Inner();
        if (open != null && open.Kind == OpenKind.Block) { open.Lines.Add(line); return; }
        // "Action start <owner> <id> [prefab]" opens an action frame. The owner builtin is
        // resolved only at the end, where it selects the builtin table.
        if (verb == "start") {
            if (open != null) { _s.Problem(line.Number, "Action start is allowed at top level or inside a Block"); return; }
            var owner = DramaIds.Slug(DramaForms.Str(line.Args), "x");
            var id = DramaIds.Slug(DramaForms.Str(line.Args, 1), "x");
            var prefab = DramaGrammar.Is(DramaForms.Str(line.Args, 2), "prefab");
            // Two or three arguments are accepted, the third only as the word prefab, and owner or
            // id slugging to the "x" fallback counts as missing.
            if (line.Args.Count < 2 || line.Args.Count > 3 || (line.Args.Count == 3 && !prefab) || owner == "x" || id == "x") { _s.Problem(line.Number, "Action start needs: <owner> <id> [prefab]"); return; }
            // The start line's override flag travels in the frame, because the prior action is
            // only looked up when the block ends.
            _stack.Add(new Open { Kind = OpenKind.Action, Id = id, Owner = owner, At = line.Number, Replace = line.Replace, Act = new CartridgeScript.Act { Id = id, Prefab = prefab, At = line.Number } });
            return;
        }
        // The action is stored at its end, so a block that never closes leaves no action behind.
        if (verb == "end") {
            if (open?.Kind != OpenKind.Action) { _s.Problem(line.Number, "Action end without a matching start"); return; }
            // The builtin owner has no entity; any other owner goes through _s.Member with the
            // block's start line.
            var entity = open.Owner == "builtin" ? null : _s.Member(open.Owner, open.At);
            // The bucket is the builtin table, the prefab actions or the persona actions. The
            // other bucket is searched too, so one id is unique across both kinds on an entity.
            var bucket = entity == null ? _s.Builtins : open.Act.Prefab ? entity.PrefabActions : entity.Actions;
            var other = entity == null ? null : (open.Act.Prefab ? entity.Actions : entity.PrefabActions);
            // TryGetValue leaves prior null when neither bucket has the id; the explicit
            // assignment keeps that true when both lookups run.
            if (!bucket.TryGetValue(open.Id, out var prior) && (other == null || !other.TryGetValue(open.Id, out prior))) prior = null;
            // An override needs an existing action from a lower layer and removes the old entry
            // from the other bucket, so it can move an action between prefab and persona. Without
            // an override, a duplicate id is reported.
            if (open.Replace) {
                if (prior == null) { _s.Problem(open.At, $"Override has no Action '{open.Id}' for '{open.Owner}'"); }
                else if (CanReplace(open.At, prior.At)) { other?.Remove(open.Id); bucket[open.Id] = open.Act; }
            } else if (prior != null) _s.Problem(line.Number, $"Action '{open.Id}' for '{open.Owner}' is already declared on line {prior.At}");
            else bucket[open.Id] = open.Act;
            // The frame is popped even when storing failed, so following lines are not read as
            // part of this action.
            _stack.RemoveAt(_stack.Count - 1); return;
        }
        // Any other Action verb must be inside an Action frame and is checked as a field.
        if (open?.Kind != OpenKind.Action) { _s.Problem(line.Number, "Action " + verb + " outside an Action block"); return; }
        ActionField(line, open.Act);
    }
    /// <summary>
    /// Handles HUD and Canvas blocks; the subject decides the surface kind, "hud" or "canvas".
    /// </summary>
    void SurfaceLine(DramaLine line, string verb) {
        var kind = DramaGrammar.Is(line.Subject, "HUD") ? "hud" : "canvas"; var open = Inner();
        // Surfaces open only at top level with one owner id. The new surface replaces the entity's
        // surface of that kind at once, before any field is read.
        if (verb == "start") {
            if (open != null) { _s.Problem(line.Number, line.Subject + " start is allowed only at top level"); return; }
            var owner = DramaIds.Slug(DramaForms.Str(line.Args), "x");
            if (line.Args.Count != 1 || owner == "x") { _s.Problem(line.Number, line.Subject + " start needs one owner id"); return; }
            var entity = _s.Member(owner, line.Number);
            // Presence of an earlier surface of this kind decides whether the line must or must
            // not be an override.
            var prior = entity.Surfaces.TryGetValue(kind, out var previous);
            if (line.Replace && !prior) { _s.Problem(line.Number, "Override has no " + line.Subject + " for '" + owner + "'"); return; }
            // A replaced surface must come from a lower layer; on failure CanReplace has already
            // reported it.
            if (line.Replace && !CanReplace(line.Number, previous!.At)) return;
            if (!line.Replace && prior) { _s.Problem(line.Number, line.Subject + " for '" + owner + "' is already declared on line " + previous!.At); return; }
            var surface = new CartridgeScript.SurfaceNode { Kind = kind, Owner = owner, At = line.Number };
            entity.Surfaces[kind] = surface;
            _stack.Add(new Open { Kind = OpenKind.Surface, Id = owner, At = line.Number, Surface = surface }); return;
        }
        // An end must close a surface of the same kind, so HUD end cannot close a Canvas.
        if (verb == "end") { if (open?.Kind != OpenKind.Surface || open.Surface.Kind != kind) { _s.Problem(line.Number, line.Subject + " end without a matching start"); return; } _stack.RemoveAt(_stack.Count - 1); return; }
        if (open?.Kind != OpenKind.Surface || open.Surface.Kind != kind) { _s.Problem(line.Number, line.Subject + " " + verb + " outside a " + line.Subject + " block"); return; }
        SurfaceField(line, open.Surface);
    }
    /// <summary>
    /// Handles Draw blocks, which nest only directly inside a HUD or Canvas frame and add to that
    /// surface's draw list.
    /// </summary>
    void DrawLine(DramaLine line, string verb) {
        var open = Inner();
        if (verb == "start") {
            // The frame below must be a surface, so a Draw cannot open inside another Draw.
            if (open?.Kind != OpenKind.Surface) { _s.Problem(line.Number, "Draw start is allowed only inside HUD or Canvas"); return; }
            var id = DramaIds.Slug(DramaForms.Str(line.Args), "x");
            var kind = DramaForms.Str(line.Args, 1).ToLowerInvariant();
            if (line.Args.Count != 2 || id == "x" || !DramaGrammar.DrawKinds.Contains(kind)) { _s.Problem(line.Number, "Draw start needs: <id> <" + string.Join("|", DramaGrammar.DrawKinds) + ">"); return; }
            // Draw ids only need to be unique within one surface.
            var previous = open.Surface.Draws.FirstOrDefault(x => x.Id == id);
            if (previous != null) { _s.Problem(line.Number, $"Draw '{id}' is already declared on line {previous.At}"); return; }
            var draw = new CartridgeScript.DrawNode { Id = id, Kind = kind, At = line.Number };
            open.Surface.Draws.Add(draw);
            // The draw is already in the surface list; the frame only routes the fields that
            // follow to it.
            _stack.Add(new Open { Kind = OpenKind.Draw, Id = id, At = line.Number, Surface = open.Surface, Draw = draw }); return;
        }
        if (verb == "end") { if (open?.Kind != OpenKind.Draw) { _s.Problem(line.Number, "Draw end without a matching start"); return; } _stack.RemoveAt(_stack.Count - 1); return; }
        if (open?.Kind != OpenKind.Draw) { _s.Problem(line.Number, "Draw " + verb + " outside a Draw block"); return; }
        DrawField(line, open.Draw);
    }

    /// <summary>
    /// Handles Track start and end. Tracks split a cue into its main lines and named parallel line
    /// lists.
    /// </summary>
    void TrackLine(DramaLine line, string verb) {
        var open = Inner();
        if (verb == "start") {
            var id = DramaIds.Slug(DramaForms.Str(line.Args), "x");
            // Only a Cue frame can hold a Track, so tracks cannot nest inside tracks or blocks.
            if (open?.Kind is not OpenKind.Cue) { _s.Problem(line.Number, "Track start is allowed only directly inside a Cue"); return; }
            if (line.Args.Count != 1 || id == "x") { _s.Problem(line.Number, "Track start needs one id"); return; }
            // The open cue is found by the frame's id; it was added to _s.Cues when its start line
            // was read.
            var cue = _s.Cues.First(x => x.Id == open.Id);
            if (cue.Tracks.ContainsKey(id)) { _s.Problem(line.Number, $"Track '{id}' is already declared in Cue '{cue.Id}'"); return; }
            // "main" is refused because Build uses that key for the cue's own lines.
            if (id == "main") { _s.Problem(line.Number, "Track 'main' is the cue's own bare lines; name the track something else"); return; }
            // The first track fixes the fold at the main lines gathered so far; main lines written
            // after tracks come after the fold.
            if (cue.Fold < 0) cue.Fold = cue.Lines.Count;
            var lines = new List<DramaLine>(); cue.Tracks[id] = lines;
            _stack.Add(new Open { Kind = OpenKind.Track, Id = id, At = line.Number, Lines = lines }); return;
        }
        if (verb == "end") { if (open?.Kind != OpenKind.Track) { _s.Problem(line.Number, "Track end without a matching start"); return; } _stack.RemoveAt(_stack.Count - 1); return; }
        _s.Problem(line.Number, "unknown Track verb '" + verb + "' (start, end)");
    }

    /// <summary>
    /// Handles Cue and Block start, end, run and goto. Starts open frames, ends close them, and run
    /// or goto lines are stored for later expansion, except a top-level Block run, which is
    /// expanded and handled right away.
    /// </summary>
    void CueLine(DramaLine line, string verb) {
        bool block = DramaGrammar.Is(line.Subject, "Block");
        if (verb == "start") {
            var open = Inner();
            // Cues and blocks open only at top level, so neither nests inside another open frame.
            if (open != null) { _s.Problem(line.Number, $"{line.Subject} start cannot appear inside {Label(open.Kind)} '{open.Id}' opened on line {open.At}"); return; }
            var id = DramaIds.Slug(DramaForms.Str(line.Args), "x");
            if (line.Args.Count == 0 || id == "x") { _s.Problem(line.Number, line.Subject + " start needs one id"); return; }
            // Flags after the id may set bare or film; a cue with no flag keeps the default chosen
            // below.
            bool? bare = null;
            foreach (var arg in line.Args.Skip(1)) {
                var flag = DramaForms.Str(arg);
                if (DramaGrammar.Is(flag, "bare")) bare = true;
                else if (DramaGrammar.Is(flag, "film")) bare = false;
                else { _s.Problem(line.Number, $"Cue start supports: bare, film — got '{flag}'"); return; }
            }
            // Blocks have no override path; a second Block start with the same id is always
            // reported.
            if (block) {
                // BlockAt holds each block's first line, separate from its body list, for
                // duplicate messages.
                if (_s.BlockAt.TryGetValue(id, out var priorBlock)) { _s.Problem(line.Number, $"Block '{id}' is already declared on line {priorBlock}"); return; }
                var lines = new List<DramaLine>(); _s.Blocks[id] = lines; _s.BlockAt[id] = line.Number;
                _stack.Add(new Open { Kind = OpenKind.Block, Id = id, At = line.Number, Lines = lines });
            } else {
                // Cues may be overridden from a higher layer, which needs an existing cue declared
                // in a lower layer.
                var prior = _s.Cues.FirstOrDefault(x => x.Id == id);
                if (line.Replace && prior == null) { _s.Problem(line.Number, $"Override has no Cue '{id}'"); return; }
                // CanReplace reports a target from the same or a higher layer itself.
                if (line.Replace && !CanReplace(line.Number, prior!.At)) return;
                if (!line.Replace && prior != null) { _s.Problem(line.Number, $"Cue '{id}' is already declared on line {prior.At}"); return; }
                // A cue named boot is bare unless a flag says otherwise; every other cue defaults
                // to film.
                var cue = new CartridgeScript.Cue { Id = id, Bare = id == "boot", At = line.Number };
                // An override takes the old cue's place in the list, keeping declaration order,
                // which decides the start cue, and starting from empty lines.
                if (prior == null) _s.Cues.Add(cue); else _s.Cues[_s.Cues.IndexOf(prior)] = cue;
                if (bare.HasValue) cue.Bare = bare.Value;
                _stack.Add(new Open { Kind = OpenKind.Cue, Id = id, At = line.Number, Lines = cue.Lines });
            }
            return;
        }
        // An end must match the innermost frame's kind, so a Block end cannot close a Cue.
        if (verb == "end") {
            var kind = block ? OpenKind.Block : OpenKind.Cue; var open = Inner();
            if (open == null) { _s.Problem(line.Number, line.Subject + " end without a matching start"); return; }
            if (open.Kind != kind) { _s.Problem(line.Number, $"{line.Subject} end closes a {open.Kind.ToString().ToLowerInvariant()} ({open.Id} opened at line {open.At})"); return; }
            _stack.RemoveAt(_stack.Count - 1); return;
        }
        // Run and goto lines are stored for Expand, except at top level.
        if (verb is "run" or "goto") {
            var open = Inner();
            // At top level only Block run is allowed: the block is expanded with its role bindings
            // and every produced line is handled at once, which is how blocks build entities and
            // declarations.
            if (open == null) {
                if (!block || verb == "goto") { _s.Problem(line.Number, verb + " outside a cue or block"); return; }
                foreach (var expanded in ExpandRun(line)) Handle(expanded); return;
            }
            // Inside a block, Cue run and Cue goto are refused; Block run is stored.
            if (open.Kind == OpenKind.Block && !block) { _s.Problem(line.Number, $"Cue {verb} is not allowed inside a block"); return; }
            // In other frames, such as Action or Surface, run and goto lines are not stored.
            if (open.Kind == OpenKind.Cue || open.Kind == OpenKind.Track || open.Kind == OpenKind.Block) open.Lines.Add(line);
            return;
        }
        _s.Problem(line.Number, "unknown " + line.Subject + " verb '" + verb + "' (start, run, goto, end)");
    }

    /// <summary>
    /// Flattens the value into leaf paths under the given path and reports the first leaf
    /// DramaShorthand marks as structural. Returns true when one was found, so callers can skip the
    /// line.
    /// </summary>
    bool Structural(string path, JsonNode? value, int line, string message) {
        foreach (var (parts, _) in DramaPaths.Flatten(DramaPaths.Parts(path), value)) if (DramaShorthand.Structural(parts)) { _s.Problem(line, $"'{DramaPaths.Dotted(parts)}' {message}"); return true; }
        return false;
    }

    /// <summary>
    /// Declares or extends the entity named by the subject, slugged with the "x" fallback. Senses
    /// and marks have their own handlers, constructive verbs set entity fields, and anything else
    /// becomes prefab or persona paths.
    /// </summary>
    void Construct(DramaLine line) {
        var entity = _s.Member(DramaIds.Slug(line.Subject, "x"), line.Number); var verb = line.Verb.ToLowerInvariant();
        // Both sense and its dotted forms, such as sense.pick, go to Sense, which checks the kind.
        if (verb == "sense" || verb.StartsWith("sense.", StringComparison.Ordinal)) { Sense(entity, line, verb); return; }
        if (verb == "mark") { Mark(entity, line); return; }
        if (verb == "action") { _s.Problem(line.Number, "actions use an Action start/end block"); return; }
        // Name and desc take the line's whole text; other constructive verbs other than prompt
        // take only the first argument.
        if (DramaGrammar.ConstructiveVerbs.Contains(verb)) {
            if (verb is "name" or "desc") { EntityField(entity, verb, line.Text, line.Number, line.Replace); return; }
            // A prompt override replaces the whole text, and needs an existing prompt last set in
            // a lower layer.
            if (verb == "prompt" && line.Replace) {
                if (!entity.Fields.ContainsKey("prompt")) { _s.Problem(line.Number, "Override has no prompt for '" + entity.Id + "'"); return; }
                // The layer is the prompt's last recorded layer, else the layer of its first line.
                // An append in the current layer therefore also blocks an override in that layer.
                if ((_promptLayers.TryGetValue(entity.Id, out var promptLayer) ? promptLayer : LayerAt(entity.Lines["prompt"])) >= _layer) { _s.Problem(line.Number, "Override target must be declared in a lower layer"); return; }
                entity.Fields["prompt"] = line.Text; entity.Lines["prompt"] = line.Number; _promptLayers[entity.Id] = _layer; return;
            }
            // Plain prompt lines append with a newline. Example: "You guard the gate." then "Stay
            // calm." give both sentences on two lines, and the first line stays the prompt's site.
            if (verb == "prompt") { entity.Fields["prompt"] = entity.Fields.TryGetValue("prompt", out var prior) ? prior + "\n" + line.Text : line.Text; if (!entity.Lines.ContainsKey("prompt")) entity.Lines["prompt"] = line.Number; _promptLayers[entity.Id] = _layer; return; }
            // Other constructive verbs need a non-empty first argument and follow EntityField's
            // override rules.
            var head = DramaForms.Str(line.Args); if (head.Length == 0) { _s.Problem(line.Number, verb + " needs a value"); return; }
            EntityField(entity, verb, head, line.Number, line.Replace); return;
        }
        // Non-constructive verbs are paths with values; node shorthand must come with a map of
        // fields.
        var value = DramaForms.Value(line, _s.Problem);
        if (!value.Has) { _s.Problem(line.Number, $"{(line.Verb.Length > 0 ? line.Verb : line.Subject)} needs a value"); return; }
        if (DramaShorthand.Node(line.Verb) && value.Node is not JsonObject) { _s.Problem(line.Number, $"'{line.Subject} {{ ... }}' needs a map of fields"); return; }
        // Each leaf is checked on its own: a structural leaf is reported and skipped while the
        // others are still stored. Leaves under persona. lose that prefix and go to persona paths.
        foreach (var (path, node) in DramaShorthand.Leaves(line.Verb, value.Node)) { if (Structural(path, node, line.Number, "is structural; use parent, Action, HUD, Canvas, and Draw blocks")) continue;
            if (path.StartsWith("persona.", StringComparison.Ordinal)) EntityPath(entity.PersonaPaths, path["persona.".Length..], node, line.Number, line.Replace);
            else EntityPath(entity.PrefabPaths, path, node, line.Number, line.Replace);
        }
    }
    /// <summary>
    /// A mark becomes a persona or prefab action named mark_&lt;name&gt; that the actor can take
    /// once. Its condition needs the state flag not true, its effect sets the flag true, and it is
    /// never observable.
    /// </summary>
    void Mark(CartridgeScript.Entity entity, DramaLine line) {
        if (line.Replace) { _s.Problem(line.Number, "Override cannot replace a mark"); return; }
        // Exactly two arguments are required: a name, slugged with an empty fallback, and a label
        // that is non-empty after trimming.
        var name = DramaIds.Slug(DramaForms.Str(line.Args), ""); var label = DramaForms.Str(line.Args, 1).Trim();
        if (name.Length == 0 || label.Length == 0 || line.Args.Count != 2) { _s.Problem(line.Number, "mark needs: <name> <label>"); return; }
        // The mark id shares the action namespace, so a later Action block with the same id meets
        // this one as a duplicate.
        var id = "mark_" + name;
        if (entity.Actions.TryGetValue(id, out var prior)) { _s.Problem(line.Number, $"'{entity.Id} mark {name}' is already declared on line {prior.At}"); return; }
        var act = new CartridgeScript.Act { Id = id, At = line.Number };
        // The condition text is built from the mark name, so a mark named lever checks
        // state(actor, 'lever') != true.
        act.Map["verb"] = id; act.Map["label"] = label; act.Map["mark"] = true; act.Map["cond"] = DramaForms.RawExpr("state(actor, '" + name + "') != true"); act.Map["observable"] = DramaForms.RawExpr("false");
        // The effect targets the actor role and writes true to state.<name>, as a literal
        // argument, not a formula.
        act.Effects.Add(new CartridgeScript.EffectNode { Subject = new JsonObject { ["role"] = "actor" }, Verb = "state." + name, Args = { new CartridgeScript.EffectArg { Value = JsonValue.Create(true), Formula = false } }, Line = line.Number });
        entity.Actions[id] = act;
    }
    /// <summary>
    /// Adds a sense under persona senses.&lt;name&gt; holding the sense kind as function, the ask
    /// text and, for pick kinds, the choices as options.
    /// </summary>
    void Sense(CartridgeScript.Entity entity, DramaLine line, string verb) {
        if (!DramaGrammar.SenseVerbs.Contains(verb)) { _s.Problem(line.Number, "unknown sense kind '" + verb + "'"); return; }
        var name = DramaIds.Slug(DramaForms.Str(line.Args), ""); var ask = DramaForms.Str(line.Args, 1).Trim();
        // Pick kinds take a third argument with the choice list; other kinds take exactly two
        // arguments.
        var pick = verb is "sense.pick" or "sense.line_pick";
        if (name.Length == 0 || ask.Length == 0 || line.Args.Count != (pick ? 3 : 2)) { _s.Problem(line.Number, verb + " needs: <name> <ask>" + (pick ? " [choice, ...]" : "")); return; }
        var node = new JsonObject { ["function"] = verb, ["ask"] = ask };
        // Choices must be a list of at least two strings that are not blank; each is trimmed
        // before storing.
        if (pick) { if (line.Args[2].Value is not JsonArray list || list.Count < 2 || list.Any(x => x is not JsonValue v || !v.TryGetValue<string>(out var s) || string.IsNullOrWhiteSpace(s))) { _s.Problem(line.Number, "sense.pick choices must be a list of at least two non-empty strings"); return; } var choices = new JsonArray(); foreach (var choice in list) choices.Add(choice!.GetValue<string>().Trim()); node["options"] = choices; }
        // Sense entries go through EntityPath, so they follow the same conflict and override rules
        // as other persona paths.
        EntityPath(entity.PersonaPaths, "senses." + name, node, line.Number, line.Replace);
    }
    /// <summary>
    /// Sets a plain entity field. An override needs an earlier declaration from a lower layer;
    /// without an override a second declaration is reported.
    /// </summary>
    void EntityField(CartridgeScript.Entity entity, string key, string value, int line, bool replace) {
        var hasPrior = entity.Lines.TryGetValue(key, out var prior);
        if (replace && !hasPrior) { _s.Problem(line, "Override has no declaration named '" + entity.Id + " " + key + "'"); return; }
        if (replace && !CanReplace(line, prior)) return;
        if (!replace && hasPrior) { _s.Problem(line, "'" + entity.Id + " " + key + "' is already declared on line " + prior); return; }
        entity.Fields[key] = value; entity.Lines[key] = line;
    }
    /// <summary>
    /// Stores a value as flattened leaf paths. All leaves are checked before any is written, so one
    /// failing leaf leaves the list unchanged.
    /// </summary>
    void EntityPath(List<CartridgeScript.PathNode> paths, string path, JsonNode? value, int line, bool replace) {
        // A map value yields one leaf per nested field, each with its full part list.
        var leaves = DramaPaths.Flatten(DramaPaths.Parts(path), value);
        // An override must name leaves already declared. A plain declaration conflicts with an
        // equal key or with a key above or below it; example: stats.hp after stats is reported.
        foreach (var (parts, _) in leaves) { var key = DramaPaths.Key(parts); var prior = paths.FirstOrDefault(x => DramaPaths.Key(x.Parts) == key);
            if (replace && prior == null) { _s.Problem(line, "Override has no declaration named '" + DramaPaths.Dotted(parts) + "'"); return; }
            if (replace && !CanReplace(line, prior!.Line)) return;
            // Conflicts are checked against existing paths, so each new leaf must also stand clear
            // of every stored one.
            if (!replace) { var conflict = paths.FirstOrDefault(x => { var y = DramaPaths.Key(x.Parts); return y == key || DramaPaths.Under(y, key) || DramaPaths.Under(key, y); }); if (conflict != null) { _s.Problem(line, $"'{DramaPaths.Dotted(parts)}' conflicts with line {conflict.Line} ('{conflict.Path}')"); return; } }
        }
        // Overridden leaves keep their position in the list, new leaves are appended, and values
        // are deep-cloned so later edits to the parsed line do not reach stored paths.
        foreach (var (parts, node) in leaves) { var key = DramaPaths.Key(parts); var index = paths.FindIndex(x => DramaPaths.Key(x.Parts) == key); var value2 = new CartridgeScript.PathNode { Parts = parts, Value = node?.DeepClone(), Line = line }; if (index < 0) paths.Add(value2); else paths[index] = value2; }
    }
    /// <summary>
    /// Allows a replacement only when the prior line's layer is strictly lower than the current
    /// one; otherwise it reports a problem and returns false.
    /// </summary>
    bool CanReplace(int line, int prior) { if (LayerAt(prior) < _layer) return true; _s.Problem(line, "Override target must be declared in a lower layer"); return false; }
    int LayerAt(int line) => _lineLayers.TryGetValue(line, out var layer) ? layer : 0;
    /// <summary>
    /// Turns the text after Role= into a binding. Plain text goes through DramaForms.Coerce; text
    /// that opens with [ or { is parsed as one structured value.
    /// </summary>
    Role Bind(string text, int line) {
        // Empty text is returned through Coerce as well.
        if (text.Length == 0 || (text[0] != '[' && text[0] != '{')) return new Role(text, DramaForms.Coerce(text));
        // A parse error is reported and the role gets a null value. Text left after the parsed
        // value is reported, but the parsed value is still used.
        var parsed = DramaValues.Parse(text, 0); if (parsed.ErrorAt >= 0) { _s.Problem(line, "role value " + parsed.Error); return new Role(text, null); } if (parsed.End < text.Length) _s.Problem(line, "a role value is one value: write '" + text + "' without spaces");
        return new Role(text, parsed.Value);
    }
    /// <summary>
    /// Expands a top-level Block run. The first argument names the block, and later Role=Entity
    /// arguments become bindings. Blocks must already exist, because lookup happens during Read.
    /// </summary>
    List<DramaLine> ExpandRun(DramaLine line) {
        var name = line.Args.Count > 0 ? DramaIds.Slug(DramaForms.Str(line.Args), "x") : "";
        if (!_s.Blocks.TryGetValue(name, out var body)) { _s.Problem(line.Number, $"no block named '{name}' (blocks must start before they run)"); return new(); }
        var roles = new Dictionary<string, Role>(StringComparer.Ordinal);
        // An argument with no = or an = in first place is reported and skipped; the role name is
        // the text before the first =.
        foreach (var arg in line.Args.Skip(1)) { var text = DramaForms.Str(arg); var split = text.IndexOf('='); if (split > 0) roles[text[..split]] = Bind(text[(split + 1)..], line.Number); else _s.Problem(line.Number, "role arguments look like Role=Entity, got '" + text + "'"); }
        // The active set starts with this block, so the block cannot run itself.
        return Expand(body, roles, new HashSet<string>(StringComparer.Ordinal) { "block:" + name }, 0);
    }
    /// <summary>
    /// Inlines Cue and Block run or goto lines recursively and applies role bindings to every other
    /// line. Beyond depth 32 the lines are dropped without a message.
    /// </summary>
    List<DramaLine> Expand(IReadOnlyList<DramaLine> lines, IReadOnlyDictionary<string, Role> roles, HashSet<string> active, int depth) {
        var output = new List<DramaLine>(); if (depth > 32) return output;
        foreach (var line in lines) {
            // Cue and Block lines reaching here are the stored run and goto lines.
            if (DramaGrammar.Is(line.Subject, "Cue") || DramaGrammar.Is(line.Subject, "Block")) {
                var block = DramaGrammar.Is(line.Subject, "Block");
                // The target id may itself be a role name, so it is substituted before slugging.
                var id = line.Args.Count > 0 ? DramaIds.Slug(Substitute(DramaForms.Str(line.Args), roles), "x") : "";
                // A Cue run inlines that cue's main lines only; its tracks are not included.
                var body = block ? (_s.Blocks.TryGetValue(id, out var found) ? found : null) : _s.Cues.FirstOrDefault(x => x.Id == id)?.Lines;
                if (body == null) { _s.Problem(line.Number, $"no {(block ? "block" : "cue")} named '{id}'"); continue; }
                var key = (block ? "block:" : "cue:") + id;
                // A key already in the active set means nested recursion. The key is removed after
                // expansion, so the same block may run again later in sequence, just not inside
                // itself.
                if (!active.Add(key)) { _s.Problem(line.Number, "cycle: " + key + " is already running"); continue; }
                // Inner bindings start from a copy of the outer ones, so a nested run sees roles
                // it does not rebind.
                var next = new Dictionary<string, Role>(roles, StringComparer.Ordinal);
                // Bound text passes through the outer roles first, so Role=Other hands an outer
                // binding down one level.
                foreach (var arg in line.Args.Skip(1)) { var text = DramaForms.Str(arg); var split = text.IndexOf('='); if (split > 0) next[text[..split]] = Bind(Substitute(text[(split + 1)..], roles), line.Number); else _s.Problem(line.Number, "role arguments look like Role=Entity, got '" + text + "'"); }
                // After a goto the remaining lines of this list are dropped, because control does
                // not come back.
                output.AddRange(Expand(body, next, active, depth + 1)); active.Remove(key); if (DramaGrammar.Is(line.Verb, "goto")) break;
                continue;
            }
            // With no roles the line is kept as it is. Otherwise the subject and arguments are
            // substituted; the verb and raw text stay as written.
            var resolved = roles.Count == 0 ? line : new DramaLine { Number = line.Number, Subject = Substitute(line.Subject, roles), Verb = line.Verb, Text = line.Text, Args = line.Args.Select(x => Substitute(x, roles)).ToList() };
            // Stage ring and row lines are expanded into Stage add lines after substitution, so
            // their maps can use bound roles.
            if (DramaGrammar.Is(resolved.Subject, "stage") && (DramaGrammar.Is(resolved.Verb, "ring") || DramaGrammar.Is(resolved.Verb, "row"))) { output.AddRange(ExpandArray(resolved)); continue; }
            output.Add(resolved);
        }
        return output;
    }
    /// <summary>
    /// Expands one Stage ring or Stage row map into numbered Stage add lines. The usage form is
    /// reported on any malformed input and nothing is produced.
    /// </summary>
    List<DramaLine> ExpandArray(DramaLine line) {
        var ring = DramaGrammar.Is(line.Verb, "ring");
        var form = ring ? "Stage ring { count, prefab, id?, parent?, at?: [x, z], radius?, start?, facing?: center|out|degrees, tn? }" : "Stage row { count, prefab, id?, parent?, at?: [x, z], gap?, angle?, facing?: degrees, tn? }";
        var output = new List<DramaLine>();
        if (line.Args.Count != 1 || line.Args[0].Value is not JsonObject map) { _s.Problem(line.Number, form); return output; }
        var keys = ring ? RingKeys : RowKeys;
        foreach (var key in map) if (!keys.Contains(key.Key, StringComparer.OrdinalIgnoreCase)) { _s.Problem(line.Number, $"unknown key '{key.Key}': " + form); return output; }
        // Count is rounded to the nearest whole number and must lie in 1..64; a missing or
        // non-numeric count becomes 0 and fails.
        var count = Num(map, "count") is double raw ? (int)Math.Round(raw) : 0;
        // Prefab must be a non-empty string; it also becomes the id base when no id is given.
        var prefab = Str(map, "prefab") ?? ""; if (count < 1 || count > 64 || prefab.Length == 0) { _s.Problem(line.Number, "count must be 1..64 and prefab an entity id: " + form); return output; }
        // Entries are named <id>_1, <id>_2 and so on, with the id slugged against the "x"
        // fallback.
        var id = DramaIds.Slug(Str(map, "id") ?? prefab, "x"); double x = 0, z = 0;
        // "at" must be exactly two finite numbers for x and z; otherwise the centre is 0, 0.
        if (map["at"] is JsonArray at) { if (at.Count != 2 || Num(at[0]) is not double ax || Num(at[1]) is not double az) { _s.Problem(line.Number, "at must be [x, z]: " + form); return output; } x = ax; z = az; }
        // A numeric facing wins in both layouts. In a ring, the text out faces away from the
        // centre, and any other text, center included, faces inward.
        var facing = Str(map, "facing") ?? ""; var facingDegrees = Num(map, "facing");
        // Ring: radius defaults to 2 and entry i sits at start + i·360/count degrees. Example:
        // four entries, radius 2, around 0, 0 puts entry 2 at x 2, z 0 facing 270. Row: gap
        // defaults to 1 and angle to 90, with offsets centred, so three entries with gap 2 sit at
        // -2, 0 and 2.
        for (var i = 0; i < count; i++) {
            double px, pz, degrees;
            if (ring) { var radius = Num(map, "radius") ?? 2; var angle = (Num(map, "start") ?? 0) + i * 360.0 / count; var radians = angle * Math.PI / 180; px = x + Math.Sin(radians) * radius; pz = z + Math.Cos(radians) * radius; degrees = facingDegrees ?? (facing == "out" ? angle : angle + 180); }
            else { var gap = Num(map, "gap") ?? 1; var angle = (Num(map, "angle") ?? 90) * Math.PI / 180; var offset = (i - (count - 1) / 2.0) * gap; px = x + Math.Sin(angle) * offset; pz = z + Math.Cos(angle) * offset; degrees = facingDegrees ?? 0; }
            // Rotation is folded into 0..360, so -90 becomes 270. Parent and tn are copied only
            // when present, and y is always 0.
            var entry = new JsonObject { ["id"] = id + "_" + (i + 1), ["prefab"] = prefab }; if (Str(map, "parent") is { } parent) entry["parent"] = parent; entry["pos"] = new JsonArray(DramaForms.Round3(px), 0, DramaForms.Round3(pz)); entry["rot"] = DramaForms.Round3(((degrees % 360) + 360) % 360); if (Num(map, "tn") is { } tn) entry["tn"] = tn;
            // Each entry becomes its own Stage add line carrying the source line number, so
            // problems point back at the ring or row line.
            output.Add(new DramaLine { Number = line.Number, Subject = "Stage", Verb = "add", Args = new List<DramaArg> { new DramaArg(DramaArgKind.Value, "", entry) } });
        }
        return output;
    }
    /// <summary>
    /// Reads a finite number under the key, or null.
    /// </summary>
    static double? Num(JsonObject map, string key) => Num(map[key]);
    /// <summary>
    /// Infinite and NaN values count as missing.
    /// </summary>
    static double? Num(JsonNode? node) => node is JsonValue value && value.TryGetValue<double>(out var number) && double.IsFinite(number) ? number : null;
    /// <summary>
    /// Reads a non-empty string under the key; an empty string counts as missing.
    /// </summary>
    static string? Str(JsonObject map, string key) => map[key] is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 ? text : null;
    /// <summary>
    /// Only a token equal to a role name as a whole is replaced; text that merely contains a role
    /// name is kept.
    /// </summary>
    static string Substitute(string token, IReadOnlyDictionary<string, Role> roles) => roles.TryGetValue(token, out var role) ? role.Text : token;
    /// <summary>
    /// Token arguments substitute their text and value arguments their JSON; other argument kinds
    /// pass through unchanged.
    /// </summary>
    static DramaArg Substitute(DramaArg arg, IReadOnlyDictionary<string, Role> roles) => arg.Kind switch { DramaArgKind.Token => new DramaArg(arg.Kind, Substitute(arg.Text, roles), null), DramaArgKind.Value => new DramaArg(arg.Kind, arg.Text, Substitute(arg.Value, roles)), _ => arg };
    /// <summary>
    /// Returns a substituted deep copy, so bound values and original line arguments never share
    /// nodes.
    /// </summary>
    static JsonNode? Substitute(JsonNode? node, IReadOnlyDictionary<string, Role> roles) {
        switch (node) {
            case JsonArray array: { var copy = new JsonArray(); foreach (var value in array) copy.Add(Substitute(value?.DeepClone(), roles)); return copy; }
            case JsonObject map: { var copy = new JsonObject(); foreach (var pair in map) copy[pair.Key] = Substitute(pair.Value?.DeepClone(), roles); return copy; }
            // A string equal to a role name becomes a clone of the role's value, or JSON null when
            // the binding failed to parse.
            case JsonValue value when value.TryGetValue<string>(out var name) && roles.TryGetValue(name, out var role): return role.Value?.DeepClone();
            default: return node?.DeepClone();
        }
    }
    /// <summary>
    /// Builds the emitted action object and records a path for each emitted field, pointing at its
    /// line or at the action's start line. Formulas get sites of the form owner.actionId.field.
    /// </summary>
    JsonNode ActJson(CartridgeScript.Act act, string owner, string path) {
        var map = new JsonObject(); foreach (var pair in act.Map.ToList()) map[pair.Key] = pair.Value?.DeepClone();
        // Without an "on" field the verb defaults to the display form of the id, and the label to
        // the verb. Example: an action with id open_door and no fields gets both from
        // DramaIds.Display.
        if (map["on"] == null) { if (map["verb"] == null) map["verb"] = DramaIds.Display(act.Id); if (map["label"] == null) map["label"] = map["verb"]!.DeepClone(); }
        var output = new JsonObject { ["id"] = act.Id }; _s.Path(path + ".id", act.At);
        // Only marks carry a boolean mark field, so any JsonValue there marks the output.
        if (map["mark"] is JsonValue) { output["mark"] = true; _s.Path(path + ".mark", act.At); }
        foreach (var key in ActLiterals) if (map[key] != null) { output[key] = map[key]!.DeepClone(); _s.Path(path + "." + key, act.Lines.TryGetValue(key, out var line) ? line : act.At); }
        // Formula fields are compiled into formula objects; cond is written as "if", while its
        // site keeps the key cond.
        foreach (var key in ActFormulas) if (map[key] != null) { var name = key == "cond" ? "if" : key; var site = act.Lines.TryGetValue(key, out var line) ? line : act.At; output[name] = Cel(DramaForms.Source(map[key]), owner + "." + act.Id + "." + key, site); _s.Path(path + "." + name, site); }
        if (map["speak"] is JsonObject speak) { output["speak"] = speak.DeepClone(); _s.Path(path + ".speak", act.Lines.TryGetValue("speak", out var line) ? line : act.At); }
        // Each reacting role gets its own formula at site owner.actionId.role; booleans become the
        // constant formulas 1 or 0 through Reaction.
        if (map["react"] is JsonObject react) { var reactions = new JsonObject(); foreach (var pair in react.ToList()) { var site = act.Lines.TryGetValue("react." + pair.Key, out var line) ? line : act.At; reactions[pair.Key] = Reaction(pair.Value, owner + "." + act.Id + "." + pair.Key, site); _s.Path(path + ".react." + pair.Key, site); } output["react"] = reactions; }
        if (act.Effects.Count > 0) output["effects"] = EffectsJson(act.Effects, owner + "." + act.Id, path);
        return output;
    }

    /// <summary>
    /// Builds effect entries. Literal arguments that contain {{ become templates, formula arguments
    /// become formula objects, and a keyed write's key becomes a formula too.
    /// </summary>
    JsonArray EffectsJson(IReadOnlyList<CartridgeScript.EffectNode> nodes, string site, string path) {
        var output = new JsonArray();
        for (var i = 0; i < nodes.Count; i++) {
            var node = nodes[i]; _s.Path(path + ".effects." + i, node.Line);
            var args = new JsonArray();
            // Argument sites combine the effect index and the argument index, such as
            // owner.act.value.0.1 for the second argument of the first effect.
            for (var j = 0; j < node.Args.Count; j++) { var arg = node.Args[j]; var argSite = site + ".value." + i + "." + j;
                if (arg.Formula) args.Add(Cel(DramaForms.Source(arg.Value), argSite, node.Line));
                else args.Add(arg.Value is JsonValue text && text.TryGetValue<string>(out var source) && source.Contains("{{") ? Template(source, argSite, node.Line) : arg.Value?.DeepClone());
            }
            var entry = new JsonObject { ["subject"] = node.Subject.DeepClone(), ["verb"] = node.Verb, ["args"] = args };
            // The key is stored as raw formula text and is compiled here with its own site.
            if (node.Key != null) entry["key"] = Cel(node.Key, site + ".key." + i, node.Line);
            output.Add(entry);
        }
        return output;
    }
    /// <summary>
    /// A when block becomes its id, a compiled condition and its effects. The condition text is the
    /// expression argument exactly as written.
    /// </summary>
    JsonNode WhenJson(CartridgeScript.WhenNode when, string owner, string path) { var output = new JsonObject { ["id"] = when.Id }; _s.Path(path + ".id", when.At); output["when"] = Cel(when.Cond, owner + "." + when.Id + ".cond", when.At); _s.Path(path + ".when", when.At); output["effects"] = EffectsJson(when.Effects, owner + "." + when.Id, path); return output; }
    /// <summary>
    /// Arc literals are copied and only until is compiled, with site arc.&lt;id&gt;.until.
    /// </summary>
    JsonNode ArcJson(CartridgeScript.ArcNode arc, string path) {
        var output = new JsonObject { ["id"] = arc.Id }; _s.Path(path + ".id", arc.At);
        foreach (var key in ArcLiterals) if (arc.Map[key] != null) { output[key] = arc.Map[key]!.DeepClone(); _s.Path(path + "." + key, arc.Lines.TryGetValue(key, out var line) ? line : arc.At); }
        if (arc.Map["until"] != null) { var site = arc.Lines.TryGetValue("until", out var line) ? line : arc.At; output["until"] = Cel(DramaForms.Source(arc.Map["until"]), "arc." + arc.Id + ".until", site); _s.Path(path + ".until", site); }
        return output;
    }
    /// <summary>
    /// Outcomes copy label and cue. "when" is always compiled, since the Outcome end line has
    /// already reported a missing one.
    /// </summary>
    JsonNode OutcomeJson(CartridgeScript.OutcomeNode outcome, string path) {
        var output = new JsonObject { ["id"] = outcome.Id }; _s.Path(path + ".id", outcome.At);
        foreach (var key in new[] { "label", "cue" }) if (outcome.Map[key] != null) { output[key] = outcome.Map[key]!.DeepClone(); _s.Path(path + "." + key, outcome.Lines.TryGetValue(key, out var line) ? line : outcome.At); }
        { var site = outcome.Lines.TryGetValue("when", out var line) ? line : outcome.At; output["when"] = Cel(DramaForms.Source(outcome.Map["when"]), "outcome." + outcome.Id + ".when", site); _s.Path(path + ".when", site); }
        return output;
    }
    /// <summary>
    /// Pass fields are copied as they are; their validation happens in PassLine and CheckPass.
    /// </summary>
    JsonNode PassJson(CartridgeScript.PassNode pass, string path) {
        var output = new JsonObject { ["id"] = pass.Id }; _s.Path(path + ".id", pass.At);
        foreach (var key in PassLiterals) if (pass.Map[key] != null) {
            output[key] = pass.Map[key]!.DeepClone(); _s.Path(path + "." + key, pass.Lines.TryGetValue(key, out var line) ? line : pass.At);
        }
        return output;
    }
    /// <summary>
    /// Builds a goal: literal fields, compiled formula fields, then steps in order. A do step keeps
    /// action and target, a wait step compiles its expression, and a tell step keeps addressee,
    /// direction and fallback.
    /// </summary>
    JsonNode GoalJson(CartridgeScript.GoalNode goal, string owner, string path) {
        var output = new JsonObject { ["id"] = goal.Id }; _s.Path(path + ".id", goal.At);
        foreach (var key in GoalLiterals) if (goal.Map[key] != null) { output[key] = goal.Map[key]!.DeepClone(); _s.Path(path + "." + key, goal.Lines.TryGetValue(key, out var line) ? line : goal.At); }
        foreach (var key in GoalFormulas) if (goal.Map[key] != null) { var site = goal.Lines.TryGetValue(key, out var line) ? line : goal.At; output[key] = Cel(DramaForms.Source(goal.Map[key]), owner + "." + goal.Id + "." + key, site); _s.Path(path + "." + key, site); }
        // Each wait step's site carries its step index, so two waits in one goal get distinct
        // sites.
        var steps = new JsonArray();
        for (var i = 0; i < goal.Steps.Count; i++) {
            var step = goal.Steps[i]; _s.Path(path + ".steps." + i, step.Line);
            // Steps other than do and wait are tell, the only other kind GoalField creates.
            steps.Add(step.Kind switch {
                "do" => new JsonObject { ["do"] = step.A, ["on"] = step.B },
                "wait" => new JsonObject { ["wait"] = Cel(step.Expr!, owner + "." + goal.Id + ".wait" + i, step.Line) },
                _ => new JsonObject { ["tell"] = step.A, ["direction"] = step.Direction, ["fallback"] = step.Fallback }
            });
        }
        output["steps"] = steps;
        return output;
    }
    /// <summary>
    /// Builds one surface. Repeated row fields collect into a rows list, an authored rows list is
    /// appended entry by entry, formula fields are compiled, other fields are copied, and draws go
    /// under "draw".
    /// </summary>
    JsonNode SurfaceJson(CartridgeScript.SurfaceNode surface) {
        var node = new JsonObject(); var rows = new JsonArray(); var owner = "prefabs." + surface.Owner + "." + surface.Kind;
        foreach (var field in surface.Fields) {
            // A row object with "for" becomes a list row: a compiled for formula plus a text that
            // becomes a template only when it contains {{. Plain rows become a template or a
            // string. Sites count rows, so the third row gets index 2.
            if (field.Key == "row") { var site = surface.Owner + ".hud.row." + rows.Count; if (field.Value is JsonObject each && each["for"] != null) { var text = DramaForms.Source(each["text"]); rows.Add(new JsonObject { ["for"] = FormulaJson(each["for"], site + ".for", field.Line), ["text"] = text.Contains("{{") ? Template(text, site, field.Line) : JsonValue.Create(text) }); } else { var text = DramaForms.Source(field.Value); rows.Add(text.Contains("{{") ? Template(text, site, field.Line) : JsonValue.Create(text)); } _s.Path(owner + ".rows." + (rows.Count - 1), field.Line); continue; }
            // Authored rows join the same list as row lines, in field order.
            if (field.Key == "rows" && field.Value is JsonArray authored) { foreach (var row in authored.ToList()) rows.Add(row?.DeepClone()); _s.Path(owner + ".rows", field.Line); continue; }
            // The "if" field's site ends in cond, matching the naming used for action conditions.
            if (field.Formula) { var suffix = field.Key == "if" ? "cond" : field.Key; node[field.Key] = FormulaJson(field.Value, surface.Owner + "." + surface.Kind + "." + suffix, field.Line); _s.Path(owner + "." + field.Key, field.Line); }
            else { node[field.Key] = field.Value?.DeepClone(); _s.Path(owner + "." + field.Key, field.Line); }
        }
        // Rows are written only when some exist; draws are written as a list in declaration order.
        if (rows.Count > 0) node["rows"] = rows;
        if (surface.Draws.Count > 0) { var draws = new JsonArray(); for (var i = 0; i < surface.Draws.Count; i++) draws.Add(DrawJson(surface, surface.Draws[i], i)); node["draw"] = draws; }
        _s.Path(owner, surface.At);
        return node;
    }
    /// <summary>
    /// Builds one draw: for and if sit on the outer object as formulas, and the other fields go
    /// into a shape object under the draw kind, where template strings are also allowed.
    /// </summary>
    JsonNode DrawJson(CartridgeScript.SurfaceNode surface, CartridgeScript.DrawNode draw, int index) {
        var node = new JsonObject(); var shape = new JsonObject(); var site = "prefabs." + surface.Owner + "." + surface.Kind + ".draw." + index;
        foreach (var field in draw.Fields) { var fieldSite = surface.Owner + ".draw." + field.Key + "." + index; if (field.Key is "for" or "if") node[field.Key] = FormulaJson(field.Value, fieldSite, field.Line); else shape[field.Key] = FormulaJson(field.Value, fieldSite, field.Line, true); _s.Path(site + "." + field.Key, field.Line); }
        node[draw.Kind] = shape; _s.Path(site, draw.At); return node;
    }
    /// <summary>
    /// A top-level list is compiled entry by entry with index-suffixed sites; any other value is
    /// handled as a single leaf.
    /// </summary>
    JsonNode FormulaJson(JsonNode? value, string site, int line, bool templates = false) => value is JsonArray list ? new JsonArray(list.Select((x, i) => FormulaLeaf(x, site + "." + i, line, templates)).Cast<JsonNode?>().ToArray()) : FormulaLeaf(value, site, line, templates);
    /// <summary>
    /// Recurses into lists. Objects holding a string "$expr" become formula objects, template
    /// strings are compiled only when templates are allowed, and everything else is cloned.
    /// </summary>
    JsonNode? FormulaLeaf(JsonNode? value, string site, int line, bool templates) { if (value is JsonArray array) { var output = new JsonArray(); for (var i = 0; i < array.Count; i++) output.Add(FormulaLeaf(array[i], site + "." + i, line, templates)); return output; } if (value is JsonObject map && map["$expr"] is JsonValue expression && expression.TryGetValue<string>(out var source)) return Cel(source, site, line); if (templates && value is JsonValue text && text.TryGetValue<string>(out var source2) && source2.Contains("{{")) return Template(source2, site, line); return value?.DeepClone(); }
    /// <summary>
    /// Records the site's line before returning the formula marker, so every emitted formula can be
    /// traced to its source line.
    /// </summary>
    JsonObject Cel(string source, string site, int line) {
        _s.Site(site, line);
        return new JsonObject { ["$cel"] = source, ["$site"] = site };
    }
    /// <summary>
    /// Same as Cel for template strings: records the site and wraps the source under "$template".
    /// </summary>
    JsonObject Template(string source, string site, int line) {
        _s.Site(site, line);
        return new JsonObject { ["$template"] = source, ["$site"] = site };
    }
    /// <summary>
    /// Used by LowerSources on values already in the cartridge. An existing template keeps its
    /// value and only has its site recorded; a string without {{ stays plain.
    /// </summary>
    JsonNode TemplateSource(JsonNode? value, string site, int line) {
        if (value is JsonObject map && map["$template"] != null) { _s.Site(site, line); return value; }
        // A non-string or a string without {{ is returned unchanged.
        if (value is not JsonValue text || !text.TryGetValue<string>(out var source) || !source.Contains("{{")) return value!;
        return Template(source, site, line);
    }
    /// <summary>
    /// An existing formula object keeps its value and only has its site recorded; anything else is
    /// wrapped into a formula.
    /// </summary>
    JsonNode FormulaSource(JsonNode? value, string site, int line) {
        if (value is JsonObject map && map["$cel"] != null) {
            _s.Site(site, line);
            return value;
        }
        // A string written with an arrow is reported but still compiled, so one mistake does not
        // hide later ones.
        if (value is JsonValue text && text.TryGetValue<string>(out var source) && source.TrimStart().StartsWith("->", StringComparison.Ordinal)) _s.Problem(line, "formula values use '=' instead of '->'");
        return Cel(DramaForms.Source(value), site, line);
    }

    /// <summary>
    /// An action reaction may be a plain boolean, which becomes the constant formula 1 or 0; other
    /// values are compiled as formulas.
    /// </summary>
    JsonNode? Reaction(JsonNode? value, string site, int line) {
        if (value is not JsonValue expression || !expression.TryGetValue<bool>(out var observable)) return FormulaSource(value, site, line);
        return Cel(observable ? "1" : "0", site, line);
    }

    /// <summary>
    /// Runs on the materialized cartridge, so fields set by Game lines or paths are lowered too:
    /// persona prompts and prefab text become templates, face values become formulas, and UI
    /// controls get conditions and bindings.
    /// </summary>
    void LowerSources(JsonObject cart) {
        if (cart["personas"] is JsonObject personas)
            foreach (var pair in personas.ToList()) {
                if (pair.Value is not JsonObject persona || persona["prompt"] == null) continue;
                var promptSite = "personas." + pair.Key + ".prompt";
                // The prompt's line comes from the path recorded in Build, through LineAt.
                persona["prompt"] = TemplateSource(persona["prompt"], pair.Key + ".prompt", LineAt(promptSite));
            }
        // Children are lowered through LowerEntitySources' recursion, so nested prefabs moved by
        // LowerParents are covered.
        if (cart["prefabs"] is JsonObject prefabs)
            foreach (var pair in prefabs.ToList()) LowerEntitySources(pair.Value, pair.Key, "prefabs." + pair.Key);
        // UI controls may be a map keyed by control id or a list, and both shapes are lowered.
        if (cart["ui"] is JsonObject ui) {
            if (ui["controls"] is JsonObject map) foreach (var pair in map.ToList()) {
                if (pair.Value is not JsonObject control) continue; var path = "ui.controls." + pair.Key;
                if (control["if"] != null) control["if"] = FormulaSource(control["if"], pair.Key + ".control.cond", LineAt(path + ".if"));
                if (control["bind"] != null) control["bind"] = TemplateSource(control["bind"], pair.Key + ".control.bind", LineAt(path + ".bind"));
            }
            if (ui["controls"] is JsonArray controls) for (var i = 0; i < controls.Count; i++) {
                if (controls[i] is not JsonObject control) continue;
                // Listed controls use their string id for sites, else control_<index>; their line
                // paths use the list index.
                var id = control["id"] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "control_" + i; var path = "ui.controls." + i;
                if (control["if"] != null) control["if"] = FormulaSource(control["if"], id + ".control.cond", LineAt(path + ".if"));
                if (control["bind"] != null) control["bind"] = TemplateSource(control["bind"], id + ".control.bind", LineAt(path + ".bind"));
            }
        }
    }

    /// <summary>
    /// Lowers one prefab node and its children. Name, voice and desc become templates when they
    /// contain {{, and each face value becomes a formula.
    /// </summary>
    void LowerEntitySources(JsonNode? value, string owner, string path) {
        if (value is not JsonObject entity) return;
        if (entity["name"] != null) entity["name"] = TemplateSource(entity["name"], owner + ".name", LineAt(path + ".name"));
        if (entity["voice"] != null) entity["voice"] = TemplateSource(entity["voice"], owner + ".voice", LineAt(path + ".voice"));
        if (entity["desc"] != null) entity["desc"] = TemplateSource(entity["desc"], owner + ".desc", LineAt(path + ".desc"));
        if (entity["face"] is JsonObject face) foreach (var pair in face.ToList()) face[pair.Key] = FormulaSource(pair.Value, owner + ".face." + pair.Key, LineAt(path + ".face." + pair.Key));
        // Without a children list, recursion stops here.
        if (entity["children"] is not JsonArray children) return;
        for (var i = 0; i < children.Count; i++) if (children[i] is JsonObject child) {
            // A child's sites use its own id, falling back to the parent's owner when it has none.
            var childOwner = child["id"] is JsonValue text && text.TryGetValue<string>(out var id) ? id : owner;
            LowerEntitySources(child, childOwner, path + ".children." + i);
        }
    }
    /// <summary>
    /// Finds the source line for a cartridge path: the exact recorded path wins, else the longest
    /// recorded path that is a dotted prefix of it, else 0. Example: prefabs.guard.face.smile takes
    /// the line of prefabs.guard.face over prefabs.guard.
    /// </summary>
    int LineAt(string path) {
        var line = _s.Paths.TryGetValue(path, out var found) ? found : 0;
        // An exact match sets the best length to the full path, so no shorter prefix can replace
        // it.
        var best = line > 0 ? path.Length : 0;
        foreach (var pair in _s.Paths) {
            var owner = pair.Key;
            // The dot after the owner keeps prefabs.guard from matching prefabs.guardhouse.
            if (path.StartsWith(owner + ".", StringComparison.Ordinal) && owner.Length > best) { line = pair.Value; best = owner.Length; }
        }
        return line;
    }

    /// <summary>
    /// Rejects a repeated field key, except row, which may appear any number of times.
    /// </summary>
    void PutField(List<CartridgeScript.FieldNode> fields, CartridgeScript.FieldNode field, string owner) { var prior = fields.FirstOrDefault(x => x.Key == field.Key && x.Key != "row"); if (prior != null) _s.Problem(field.Line, $"'{owner} {field.Key}' is already declared on line {prior.Line}"); else fields.Add(field); }

    /// <summary>
    /// Reads one Action field line into the action's map and records its line. react and speak have
    /// their own forms; the rest split into formula fields and literal fields, each allowed once.
    /// </summary>
    void ActionField(DramaLine line, CartridgeScript.Act act) {
        var verb = line.Verb.ToLowerInvariant();
        // react <role> [=] <score>: the role must be a known role name, each role reacts once, and
        // the score is kept as raw formula text.
        if (verb == "react") {
            var target = DramaForms.Str(line.Args, 0).ToLowerInvariant();
            if (!DramaGrammar.Roles.Contains(target)) { _s.Problem(line.Number, "Action react needs: <Actor|Target|Object|Observer> [=] <score>"); return; }
            var formula = DramaForms.FormulaExpr(line.Args.Skip(1).ToList(), line.Number, _s.Problem);
            if (formula.Length == 0) { _s.Problem(line.Number, "Action react " + target + " needs a score"); return; }
            var key = "react." + target; if (act.Lines.TryGetValue(key, out var prior)) { _s.Problem(line.Number, $"Action react '{target}' is already declared on line {prior}"); return; }
            if (act.Map["react"] is not JsonObject react) { react = new JsonObject(); act.Map["react"] = react; }
            react[target] = DramaForms.RawExpr(formula); act.Lines[key] = line.Number; return;
        }
        // speak <role|entity> { direction, fallback }: a role name is kept lowercased and anything
        // else is slugged as an entity id.
        if (verb == "speak") {
            var head = DramaForms.Str(line.Args, 0);
            var table = line.Args.Count == 2 ? line.Args[1].Value as JsonObject : null;
            var target = DramaGrammar.Roles.Contains(head.ToLowerInvariant()) ? head.ToLowerInvariant() : DramaIds.Slug(head, "x");
            if (target == "x" || table == null) { _s.Problem(line.Number, "Action speak needs: <role|entity> { direction: \"...\", fallback: \"...\" }"); return; }
            // The fallback line is required, so the act still produces speech when no provider
            // answers.
            var fallback = Text(table, "fallback") ?? ""; if (fallback.Length == 0) { _s.Problem(line.Number, "Action speak needs an authored fallback line — the act must survive with no provider"); return; }
            // Unknown table keys are reported, but the speak entry is still stored.
            foreach (var pair in table) if (pair.Key is not ("direction" or "fallback")) _s.Problem(line.Number, $"Action speak has no field '{pair.Key}' (direction, fallback)");
            if (act.Lines.TryGetValue("speak", out var prior)) { _s.Problem(line.Number, $"Action 'speak' is already declared on line {prior}"); return; }
            act.Map["speak"] = new JsonObject { ["on"] = target, ["direction"] = Text(table, "direction"), ["fallback"] = fallback };
            act.Lines["speak"] = line.Number; return;
        }
        // "if" is stored under cond, so the duplicate check and the map both use that key.
        var formulaNode = verb == "if" || verb == "score" || verb == "observable";
        var literalNode = verb == "label" || verb == "verb" || verb == "on" || verb == "past";
        if (!formulaNode && !literalNode) { _s.Problem(line.Number, "Action has no field '" + line.Verb + "' (label, verb, on, if, score, observable, past, react, speak)"); return; }
        // Each field may be declared once per action; the earlier line is named in the message.
        var key2 = verb == "if" ? "cond" : verb; if (act.Lines.TryGetValue(key2, out var prior2)) { _s.Problem(line.Number, $"Action '{verb}' is already declared on line {prior2}"); return; }
        if (formulaNode) {
            var formula = DramaForms.FormulaExpr(line.Args, line.Number, _s.Problem);
            if (formula.Length == 0) { _s.Problem(line.Number, "Action " + verb + " needs a value"); return; }
            act.Map[key2] = DramaForms.RawExpr(formula);
        } else {
            var value = DramaForms.Value(line, _s.Problem);
            // A literal field needs a value, and an empty string counts as none.
            if (!value.Has || (value.Node is JsonValue empty && empty.TryGetValue<string>(out var text) && text.Length == 0)) { _s.Problem(line.Number, "Action " + verb + " needs a value"); return; }
            act.Map[key2] = value.Node?.DeepClone();
        }
        act.Lines[key2] = line.Number;
    }
    /// <summary>
    /// Turns a non-reserved line inside an Action into an effect. Subject world selects the world,
    /// a role name selects that role, and any other subject selects the entity by slug.
    /// </summary>
    void ActionEffect(DramaLine line, CartridgeScript.Act act) {
        if (line.Args.Count == 0) { _s.Problem(line.Number, line.Subject + " " + line.Verb + " needs at least one argument"); return; }
        var subject = line.Subject.ToLowerInvariant();
        JsonObject selector;
        // The selector object tells the runtime whether the effect targets the world, a role or a
        // named entity.
        if (subject == "world") selector = new JsonObject { ["world"] = true };
        else if (DramaGrammar.Roles.Contains(subject)) selector = new JsonObject { ["role"] = subject };
        else selector = new JsonObject { ["entity"] = DramaIds.Slug(line.Subject, "x") };
        Effect(act.Effects, selector, line.Verb.ToLowerInvariant(), line.Args, line.Number, line.Subject + " " + line.Verb);
    }

    /// <summary>
    /// Parses an effect verb and its arguments. Arguments before the first = token are literals,
    /// and everything after it forms one formula argument. A keyed write like state.votes[actor]
    /// splits into verb state.votes and key actor.
    /// </summary>
    void Effect(List<CartridgeScript.EffectNode> into, JsonObject subject, string verb, IReadOnlyList<DramaArg> raw, int number, string label) {
        string? key = null;
        var index = verb.IndexOf('[');
        // A bracket is only allowed as one state.<name>[<key>] suffix with a non-empty name and
        // key; any other bracketed verb is reported and nothing is added.
        if (index >= 0) {
            if (!verb.StartsWith("state.", StringComparison.Ordinal) || index <= "state.".Length || !verb.EndsWith("]", StringComparison.Ordinal) || verb.IndexOf('[', index + 1) >= 0 || verb.Length - index <= 2) { _s.Problem(number, "a keyed write is state.<name>[<key>] = <value>"); return; }
            key = verb[(index + 1)..^1]; verb = verb[..index];
        }
        // Only a standalone = token splits arguments; an = inside a value or expression does not.
        var split = -1; for (var i = 0; i < raw.Count; i++) if (raw[i] is { Kind: DramaArgKind.Token } token && token.Text == "=") { split = i; break; }
        var args = new List<CartridgeScript.EffectArg>(); foreach (var arg in raw.Take(split < 0 ? raw.Count : split)) args.Add(new CartridgeScript.EffectArg { Value = DramaForms.ArgValue(arg), Formula = false });
        // The formula is everything after the = joined into one expression string.
        if (split >= 0) args.Add(new CartridgeScript.EffectArg { Value = JsonValue.Create(DramaForms.FormulaExpr(raw.Skip(split + 1).ToList(), number, _s.Problem)), Formula = true });
        // An effect needs at least one argument, and a formula after = must not be empty.
        if (args.Count == 0 || (split >= 0 && Empty(args[^1].Value))) { _s.Problem(number, label + " needs a value"); return; }
        // Template markers in literal arguments are reported, since effect values compute through
        // formulas.
        foreach (var arg in args) if (!arg.Formula && arg.Value is JsonValue text && text.TryGetValue<string>(out var value) && value.Contains("{{")) _s.Problem(number, "effect formulas use '=' instead of template markers");
        into.Add(new CartridgeScript.EffectNode { Subject = subject, Verb = verb, Key = key, Args = args, Line = number });
    }

    /// <summary>
    /// Opens a when block: &lt;entity&gt; when &lt;condition&gt; {. It is stored as content inside
    /// a Block, refused in any other frame, and cannot be an override.
    /// </summary>
    void WhenLine(DramaLine line) {
        var open = Inner(); if (open?.Kind == OpenKind.Block) { open.Lines.Add(line); return; } if (open != null) { _s.Problem(line.Number, "when blocks are declared at top level or in a Block"); return; } if (line.Replace) { _s.Problem(line.Number, "Override cannot replace a when block"); return; }
        // The condition must arrive as a single expression argument.
        if (line.Args.Count != 1 || line.Args[0].Kind != DramaArgKind.Expression) { _s.Problem(line.Number, "when needs: <entity> when <condition> {"); return; }
        // Ids are when_0, when_1 and so on per entity, in declaration order.
        var owner = DramaIds.Slug(line.Subject, "x"); var entity = _s.Member(owner, line.Number); var when = new CartridgeScript.WhenNode { Id = "when_" + entity.Whens.Count, Cond = line.Args[0].Text, At = line.Number };
        entity.Whens.Add(when); _stack.Add(new Open { Kind = OpenKind.When, Id = when.Id, Owner = owner, At = line.Number, When = when });
    }

    /// <summary>
    /// Closes the innermost when block, or stores the brace when a Block is open so a later run
    /// replays it.
    /// </summary>
    void WhenClose(DramaLine line) {
        var open = Inner(); if (open?.Kind == OpenKind.Block) { open.Lines.Add(line); return; } if (open?.Kind != OpenKind.When) { _s.Problem(line.Number, "'}' without a when block"); return; }
        // An empty when block is reported at its opening line but still closed and kept.
        if (open.When.Effects.Count == 0) _s.Problem(open.At, "when block needs at least one effect");
        _stack.RemoveAt(_stack.Count - 1);
    }

    /// <summary>
    /// Each line in a when block writes a field on the owning entity, acting through the actor
    /// role, so the subject is the field name and reserved subjects are refused.
    /// </summary>
    void WhenEffect(DramaLine line, CartridgeScript.WhenNode when) {
        if (DramaGrammar.Reserved.Contains(line.Subject)) { _s.Problem(line.Number, "a when effect starts with the field it sets; the owner is implied"); return; }
        // The line's verb word goes back to the front of the arguments, so a line like hp = hp - 1
        // keeps its = token for Effect to split on.
        var raw = new List<DramaArg>(); if (line.Verb.Length > 0) raw.Add(new DramaArg(DramaArgKind.Token, line.Verb, null)); raw.AddRange(line.Args);
        Effect(when.Effects, new JsonObject { ["role"] = "actor" }, line.Subject.ToLowerInvariant(), raw, line.Number, line.Subject);
    }

    /// <summary>
    /// True only for a JSON string of length zero.
    /// </summary>
    static bool Empty(JsonNode? value) => value is JsonValue text && text.TryGetValue<string>(out var source) && source.Length == 0;
    /// <summary>
    /// Reads one HUD or Canvas field. Each kind has its own allowed fields; if and meter are
    /// formulas, row uses RowValue, and everything else is a plain value.
    /// </summary>
    void SurfaceField(DramaLine line, CartridgeScript.SurfaceNode surface) {
        var verb = line.Verb.ToLowerInvariant();
        // HUD and Canvas share only size and if; row, rows, roster and meter belong to HUD, and bg
        // and repeat to Canvas.
        var allowed = surface.Kind == "hud" ? new[] { "anchor", "title", "if", "size", "row", "rows", "roster", "meter" } : new[] { "size", "bg", "repeat", "if" };
        if (!allowed.Contains(verb)) { _s.Problem(line.Number, surface.Kind.ToUpperInvariant() + " has no field '" + line.Verb + "'"); return; }
        // Formula fields are stored with the flag set, so SurfaceJson compiles them.
        var formula = verb == "if" || verb == "meter";
        var value = verb == "row" ? RowValue(line) : formula ? DramaForms.FormulaValue(line.Args, line.Number, _s.Problem) : DramaForms.Value(line, _s.Problem);
        if (!value.Has) { _s.Problem(line.Number, surface.Kind.ToUpperInvariant() + " " + verb + " needs a value"); return; }
        PutField(surface.Fields, new CartridgeScript.FieldNode { Key = verb, Value = value.Node, Line = line.Number, Formula = formula }, surface.Kind.ToUpperInvariant());
    }

    /// <summary>
    /// Reads a HUD row. Without a for token it is a plain value. It accepts for [=] &lt;list&gt;
    /// text &lt;template&gt; and &lt;template&gt; for &lt;list&gt;, and returns an object with text
    /// and for.
    /// </summary>
    Val RowValue(DramaLine line) {
        // Only a token "for" counts, so the word inside a string value does not start a list row.
        var forAt = line.Args.FindIndex(x => x.Kind == DramaArgKind.Token && DramaGrammar.Is(x.Text, "for")); if (forAt < 0) return DramaForms.Value(line, _s.Problem);
        // With for first, the formula runs up to the text token and the template follows it. With
        // for later, the template comes first and the formula follows.
        List<DramaArg> template, formula; if (forAt == 0) { var textAt = line.Args.FindIndex(1, x => x.Kind == DramaArgKind.Token && DramaGrammar.Is(x.Text, "text")); if (textAt < 0) { _s.Problem(line.Number, "HUD row for needs: [=] <list expression> text <template>"); return Val.None; } formula = line.Args.Skip(1).Take(textAt - 1).ToList(); template = line.Args.Skip(textAt + 1).ToList(); }
        else { template = line.Args.Take(forAt).ToList(); formula = line.Args.Skip(forAt + 1).ToList(); }
        // Both parts are required; an empty expression or template is reported.
        var expression = DramaForms.FormulaExpr(formula, line.Number, _s.Problem); if (expression.Length == 0 || template.Count == 0) { _s.Problem(line.Number, "HUD row needs both a template and a for expression"); return Val.None; }
        // A one-argument template keeps its value; several tokens are joined back into one
        // expression string.
        var text = template.Count == 1 ? DramaForms.ArgValue(template[0]) : JsonValue.Create(DramaForms.Expression(template))!;
        return Val.Of(new JsonObject { ["text"] = text, ["for"] = DramaForms.RawExpr(expression) });
    }
    /// <summary>
    /// Reads one Draw field. for and if are allowed on every draw; other fields come from the draw
    /// kind's field list.
    /// </summary>
    void DrawField(DramaLine line, CartridgeScript.DrawNode draw) {
        var verb = line.Verb.ToLowerInvariant(); if (verb != "for" && verb != "if" && !DramaGrammar.DrawFields[draw.Kind].Contains(verb)) { _s.Problem(line.Number, "Draw " + draw.Kind + " has no field '" + line.Verb + "'"); return; }
        // A field is a formula when it is for or if, or when DramaForms.Marker reports one on the
        // first argument.
        var formula = verb == "for" || verb == "if" || DramaForms.Marker(line.Args, 0);
        var value = verb == "for" ? Val.Of(DramaForms.RawExpr(DramaForms.FormulaExpr(line.Args, line.Number, _s.Problem))) : formula ? DramaForms.FormulaValue(line.Args, line.Number, _s.Problem) : DramaForms.Value(line, _s.Problem);
        if (!value.Has) { _s.Problem(line.Number, "Draw " + verb + " needs a value"); return; }
        PutField(draw.Fields, new CartridgeScript.FieldNode { Key = verb, Value = value.Node, Line = line.Number, Formula = formula }, "Draw " + draw.Id);
    }

    /// <summary>
    /// Handles Goal blocks in the same way as Action blocks: stored inside a Block, started at top
    /// level, filled by Goal lines and stored at end.
    /// </summary>
    void GoalLine(DramaLine line, string verb) {
        var open = Inner(); if (open?.Kind == OpenKind.Block) { open.Lines.Add(line); return; }
        if (verb == "start") {
            if (open != null) { _s.Problem(line.Number, "Goal start is allowed at top level or inside a Block"); return; }
            var owner = DramaIds.Slug(DramaForms.Str(line.Args), "x"); var id = DramaIds.Slug(DramaForms.Str(line.Args, 1), "x");
            if (line.Args.Count != 2 || owner == "x" || id == "x") { _s.Problem(line.Number, "Goal start needs: <owner> <id>"); return; }
            var priorExists = _s.Member(owner, line.Number).Goals.TryGetValue(id, out var prior);
            if (line.Replace && !priorExists) { _s.Problem(line.Number, "Override has no Goal '" + id + "' on '" + owner + "'"); return; }
            if (line.Replace && !CanReplace(line.Number, prior!.At)) return;
            if (!line.Replace && priorExists) { _s.Problem(line.Number, "Goal '" + id + "' on '" + owner + "' is already declared on line " + prior!.At); return; }
            _stack.Add(new Open { Kind = OpenKind.Goal, Id = id, Owner = owner, At = line.Number, Goal = new CartridgeScript.GoalNode { Id = id, At = line.Number } });
            return;
        }
        // A goal lacking select or steps is reported, yet still stored under its owner.
        if (verb == "end") {
            if (open?.Kind != OpenKind.Goal) { _s.Problem(line.Number, "Goal end without a matching start"); return; }
            var goal = open.Goal;
            // Goal select and at least one step are required.
            if (goal.Map["select"] == null) _s.Problem(open.At, $"Goal '{goal.Id}' needs: Goal select engine|llm");
            if (goal.Steps.Count == 0) _s.Problem(open.At, $"Goal '{goal.Id}' has no steps (do, wait, tell)");
            // The goal is written into its owner's goals at end, replacing any earlier goal with
            // the same id; override rules were checked at start.
            _s.Member(open.Owner, open.At).Goals[open.Id] = goal;
            _stack.RemoveAt(_stack.Count - 1); return;
        }
        if (open?.Kind != OpenKind.Goal) { _s.Problem(line.Number, "Goal " + verb + " outside a Goal block"); return; }
        GoalField(line, verb, open.Goal);
    }

    /// <summary>
    /// Applies one Goal line. label, select, score, until, if and timeout may appear once each,
    /// while do, wait and tell append steps in order.
    /// </summary>
    void GoalField(DramaLine line, string verb, CartridgeScript.GoalNode goal) {
        switch (verb) {
            case "label": { var value = DramaForms.Value(line, _s.Problem); if (value.Node == null) { _s.Problem(line.Number, "Goal label needs a value"); return; } Once(line, goal, "label", value.Node.DeepClone()); break; }
            case "select": { var head = DramaForms.Str(line.Args, 0).ToLowerInvariant(); if (line.Args.Count != 1 || head is not ("engine" or "llm")) { _s.Problem(line.Number, "Goal select needs: engine or llm"); return; } Once(line, goal, "select", JsonValue.Create(head)); break; }
            case "score": case "until": case "if": { var expression = DramaForms.FormulaExpr(line.Args, line.Number, _s.Problem); if (expression.Length == 0) { _s.Problem(line.Number, "Goal " + verb + " needs an expression"); return; } Once(line, goal, verb, DramaForms.RawExpr(expression)); break; }
            // Timeout must be a single duration that DramaForms.Seconds accepts and that is above
            // zero, such as 20s.
            case "timeout": { if (line.Args.Count != 1 || !DramaForms.Seconds(DramaForms.Str(line.Args), out var seconds) || seconds <= 0) { _s.Problem(line.Number, "Goal timeout needs positive seconds, e.g. 20s"); return; } Once(line, goal, "timeout", JsonValue.Create(seconds)); break; }
            // do <action> on <entity>: exactly three arguments, with the word on in the middle.
            case "do": {
                var action = DramaIds.Slug(DramaForms.Str(line.Args), "x"); var on = DramaForms.Str(line.Args, 1).ToLowerInvariant(); var target = DramaIds.Slug(DramaForms.Str(line.Args, 2), "x");
                if (line.Args.Count != 3 || on != "on" || action == "x" || target == "x") { _s.Problem(line.Number, "Goal do needs: <action> on <entity>"); return; }
                goal.Steps.Add(new() { Kind = "do", A = action, B = target, Line = line.Number }); break; }
            case "wait": { var expression = DramaForms.FormulaExpr(line.Args, line.Number, _s.Problem); if (expression.Length == 0) { _s.Problem(line.Number, "Goal wait needs an expression"); return; } goal.Steps.Add(new() { Kind = "wait", Expr = expression, Line = line.Number }); break; }
            // tell <addressee> { direction, fallback }: a non-empty fallback is required, and
            // unknown table keys are reported without dropping the step.
            case "tell": {
                var target = DramaIds.Slug(DramaForms.Str(line.Args), "x"); var table = line.Args.Count == 2 ? line.Args[1].Value as JsonObject : null;
                if (target == "x" || table == null) { _s.Problem(line.Number, "Goal tell needs: <addressee> { direction: \"...\", fallback: \"...\" }"); return; }
                var direction = Text(table, "direction") ?? ""; var fallback = Text(table, "fallback") ?? ""; if (fallback.Length == 0) { _s.Problem(line.Number, "Goal tell needs an authored fallback line — the act must survive with no provider"); return; }
                foreach (var pair in table) if (pair.Key is not ("direction" or "fallback")) _s.Problem(line.Number, $"Goal tell has no field '{pair.Key}' (direction, fallback)");
                goal.Steps.Add(new() { Kind = "tell", A = target, Direction = direction, Fallback = fallback, Line = line.Number }); break; }
            default: _s.Problem(line.Number, "Goal has no field '" + line.Verb + "' (label, select, if, score, until, timeout, do, wait, tell)"); break;
        }
    }

    /// <summary>
    /// Stores a goal field only the first time; a repeat is reported with the earlier line.
    /// </summary>
    void Once(DramaLine line, CartridgeScript.GoalNode goal, string key, JsonNode value) { if (goal.Lines.TryGetValue(key, out var prior)) { _s.Problem(line.Number, $"Goal '{key}' is already declared on line {prior}"); return; } goal.Map[key] = value; goal.Lines[key] = line.Number; }

    /// <summary>
    /// Handles Outcome blocks: id-only start, when, label and cue fields once each, and the outcome
    /// stored at end.
    /// </summary>
    void OutcomeLine(DramaLine line, string verb) {
        var open = Inner(); if (open?.Kind == OpenKind.Block) { open.Lines.Add(line); return; }
        if (verb == "start") {
            if (open != null) { _s.Problem(line.Number, "Outcome start is allowed at top level or inside a Block"); return; }
            var id = DramaIds.Slug(DramaForms.Str(line.Args), "x"); if (line.Args.Count != 1 || id == "x") { _s.Problem(line.Number, "Outcome start needs: <id>"); return; }
            var prior = _s.Outcomes.TryGetValue(id, out var found);
            if (line.Replace && !prior) { _s.Problem(line.Number, "Override has no Outcome '" + id + "'"); return; }
            if (line.Replace && !CanReplace(line.Number, found!.At)) return;
            if (!line.Replace && prior) { _s.Problem(line.Number, "Outcome '" + id + "' is already declared on line " + found!.At); return; }
            _stack.Add(new Open { Kind = OpenKind.Outcome, Id = id, At = line.Number, Outcome = new CartridgeScript.OutcomeNode { Id = id, At = line.Number } });
            return;
        }
        // Missing when or cue is reported at the start line, but the outcome is still stored.
        if (verb == "end") {
            if (open?.Kind != OpenKind.Outcome) { _s.Problem(line.Number, "Outcome end without a matching start"); return; }
            var outcome = open.Outcome;
            if (outcome.Map["when"] == null) _s.Problem(open.At, $"Outcome '{outcome.Id}' needs: Outcome when <expression>");
            if (outcome.Map["cue"] == null) _s.Problem(open.At, $"Outcome '{outcome.Id}' needs: Outcome cue <id>");
            // Storing by id replaces an earlier outcome, which start allowed only for a valid
            // override.
            _s.Outcomes[open.Id] = outcome; _stack.RemoveAt(_stack.Count - 1);
            return;
        }
        if (open?.Kind != OpenKind.Outcome) { _s.Problem(line.Number, "Outcome " + verb + " outside an Outcome block"); return; }
        switch (verb) {
            case "when": {
                var expression = DramaForms.FormulaExpr(line.Args, line.Number, _s.Problem);
                if (expression.Length == 0) { _s.Problem(line.Number, "Outcome when needs an expression"); return; }
                OutcomeOnce(line, open.Outcome, "when", DramaForms.RawExpr(expression)); break; }
            // Labels must be non-blank text and are stored trimmed.
            case "label": { var value = DramaForms.Value(line, _s.Problem); if (value.Node is not JsonValue text || !text.TryGetValue<string>(out var label) || label.Trim().Length == 0) { _s.Problem(line.Number, "Outcome label needs text"); return; } OutcomeOnce(line, open.Outcome, "label", JsonValue.Create(label.Trim())); break; }
            case "cue": { var id = DramaIds.Slug(DramaForms.Str(line.Args), "x"); if (line.Args.Count != 1 || id == "x") { _s.Problem(line.Number, "Outcome cue needs: <id>"); return; } OutcomeOnce(line, open.Outcome, "cue", JsonValue.Create(id)); break; }
            default: _s.Problem(line.Number, "Outcome has no field '" + line.Verb + "' (label, when, cue)"); break;
        }
    }
    /// <summary>
    /// Stores an outcome field only the first time; a repeat is reported with the earlier line.
    /// </summary>
    void OutcomeOnce(DramaLine line, CartridgeScript.OutcomeNode outcome, string key, JsonNode value) { if (outcome.Lines.TryGetValue(key, out var prior)) { _s.Problem(line.Number, $"Outcome '{key}' is already declared on line {prior}"); return; } outcome.Map[key] = value; outcome.Lines[key] = line.Number; }

    /// <summary>
    /// Handles Arc blocks with the same start, override and end pattern as Outcome; purpose is
    /// required at end.
    /// </summary>
    void ArcLine(DramaLine line, string verb) {
        var open = Inner(); if (open?.Kind == OpenKind.Block) { open.Lines.Add(line); return; }
        if (verb == "start") {
            if (open != null) { _s.Problem(line.Number, "Arc start is allowed at top level or inside a Block"); return; }
            var id = DramaIds.Slug(DramaForms.Str(line.Args), "x"); if (line.Args.Count != 1 || id == "x") { _s.Problem(line.Number, "Arc start needs: <id>"); return; }
            var prior = _s.Arcs.TryGetValue(id, out var found);
            if (line.Replace && !prior) { _s.Problem(line.Number, "Override has no Arc '" + id + "'"); return; }
            if (line.Replace && !CanReplace(line.Number, found!.At)) return;
            if (!line.Replace && prior) { _s.Problem(line.Number, "Arc '" + id + "' is already declared on line " + found!.At); return; }
            _stack.Add(new Open { Kind = OpenKind.Arc, Id = id, At = line.Number, Arc = new CartridgeScript.ArcNode { Id = id, At = line.Number } });
            return;
        }
        // A missing purpose is reported, but the arc is still stored.
        if (verb == "end") {
            if (open?.Kind != OpenKind.Arc) { _s.Problem(line.Number, "Arc end without a matching start"); return; }
            var arc = open.Arc;
            if (arc.Map["purpose"] == null) _s.Problem(open.At, $"Arc '{arc.Id}' needs: Arc purpose \"...\"");
            _s.Arcs[open.Id] = arc; _stack.RemoveAt(_stack.Count - 1);
            return;
        }
        if (open?.Kind != OpenKind.Arc) { _s.Problem(line.Number, "Arc " + verb + " outside an Arc block"); return; }
        ArcField(line, verb, open.Arc);
    }

    /// <summary>
    /// Applies one Arc field. purpose must be prose, cast a non-empty list of entity ids, until a
    /// formula, turns a positive whole number, and next and anchor single ids.
    /// </summary>
    void ArcField(DramaLine line, string verb, CartridgeScript.ArcNode arc) {
        switch (verb) {
            case "purpose": { var value = DramaForms.Value(line, _s.Problem); if (value.Node is not JsonValue text || !text.TryGetValue<string>(out var purpose) || purpose.Trim().Length == 0) { _s.Problem(line.Number, "Arc purpose needs prose"); return; } ArcOnce(line, arc, "purpose", JsonValue.Create(purpose.Trim())); break; }
            case "cast": {
                // Every cast entry must slug to a real id, otherwise the whole field is refused.
                if (line.Args.Count != 1 || line.Args[0].Value is not JsonArray list || list.Count == 0) { _s.Problem(line.Number, "Arc cast needs: [id, ...]"); return; }
                var cast = new JsonArray();
                foreach (var entry in list) { var id = DramaIds.Slug(entry is JsonValue text && text.TryGetValue<string>(out var name) ? name : "", "x"); if (id == "x") { _s.Problem(line.Number, "Arc cast entries must be entity ids"); return; } cast.Add(JsonValue.Create(id)); }
                ArcOnce(line, arc, "cast", cast); break; }
            case "until": { var expression = DramaForms.FormulaExpr(line.Args, line.Number, _s.Problem); if (expression.Length == 0) { _s.Problem(line.Number, "Arc until needs an expression"); return; } ArcOnce(line, arc, "until", DramaForms.RawExpr(expression)); break; }
            // turns rejects fractions and values of zero or less; 3 is accepted and 2.5 is not.
            case "turns": { if (line.Args.Count != 1 || DramaForms.Value(line, _s.Problem).Node is not JsonValue number || !number.TryGetValue<double>(out var turns) || turns <= 0 || turns != Math.Floor(turns)) { _s.Problem(line.Number, "Arc turns needs a positive whole number"); return; } ArcOnce(line, arc, "turns", JsonValue.Create((int)turns)); break; }
            case "next": case "anchor": { var id = DramaIds.Slug(DramaForms.Str(line.Args), "x"); if (line.Args.Count != 1 || id == "x") { _s.Problem(line.Number, "Arc " + verb + " needs: <id>"); return; } ArcOnce(line, arc, verb, JsonValue.Create(id)); break; }
            default: _s.Problem(line.Number, "Arc has no field '" + line.Verb + "' (purpose, cast, until, turns, next, anchor)"); break;
        }
    }
    /// <summary>
    /// Stores an arc field only the first time; a repeat is reported with the earlier line.
    /// </summary>
    void ArcOnce(DramaLine line, CartridgeScript.ArcNode arc, string key, JsonNode value) { if (arc.Lines.TryGetValue(key, out var prior)) { _s.Problem(line.Number, $"Arc '{key}' is already declared on line {prior}"); return; } arc.Map[key] = value; arc.Lines[key] = line.Number; }


    /// <summary>
    /// Handles Pass blocks: start and override as for the other blocks, fields validated one by
    /// one, and mode rules checked at end.
    /// </summary>
    void PassLine(DramaLine line, string verb) {
        var open = Inner();
        if (open?.Kind == OpenKind.Block) { open.Lines.Add(line); return; }
        if (verb == "start") {
            if (open != null) { _s.Problem(line.Number, "Pass start is allowed at top level or inside a Block"); return; }
            var id = DramaIds.Slug(DramaForms.Str(line.Args), "x"); if (line.Args.Count != 1 || id == "x") { _s.Problem(line.Number, "Pass start needs: <id>"); return; }
            var prior = _s.Passes.TryGetValue(id, out var found);
            if (line.Replace && !prior) { _s.Problem(line.Number, "Override has no Pass '" + id + "'"); return; }
            if (line.Replace && !CanReplace(line.Number, found!.At)) return;
            if (!line.Replace && prior) { _s.Problem(line.Number, "Pass '" + id + "' is already declared on line " + found!.At); return; }
            _stack.Add(new Open { Kind = OpenKind.Pass, Id = id, At = line.Number, Pass = new CartridgeScript.PassNode { Id = id, At = line.Number } });
            return;
        }
        // At end the pass needs exactly one mode among roll, assign and author. Roll needs data,
        // context belongs only to author, and cues, construct, data and slots belong only to roll.
        if (verb == "end") {
            if (open?.Kind != OpenKind.Pass) { _s.Problem(line.Number, "Pass end without a matching start"); return; }
            var pass = open.Pass;
            // Counting modes catches both zero and several; a pass with roll and author counts 2
            // and is reported.
            var modes = (pass.Map["roll"] != null ? 1 : 0) + (pass.Map["assign"] != null ? 1 : 0) + (pass.Map["author"] != null ? 1 : 0);
            if (modes != 1) _s.Problem(open.At, $"Pass '{pass.Id}' needs exactly one of: Pass roll <config>, Pass assign <config>, Pass author <brief>");
            if (pass.Map["roll"] != null && pass.Map["data"] == null) _s.Problem(open.At, $"Pass '{pass.Id}' needs: Pass data <entity data path>");
            // Context is refused for roll and assign passes.
            if ((pass.Map["roll"] != null || pass.Map["assign"] != null) && pass.Map["context"] != null) _s.Problem(open.At, "Pass context belongs to an author pass");
            // Roll-only fields are rejected when the pass does not roll.
            if (pass.Map["roll"] == null) {
                if (pass.Map["cues"] != null || pass.Map["construct"] != null || pass.Map["data"] != null || pass.Map["slots"] != null) _s.Problem(open.At, "Pass cues, Pass construct, Pass data, and Pass slots belong to a roll pass");
            }
            _s.Passes[open.Id] = pass; _stack.RemoveAt(_stack.Count - 1);
            return;
        }
        if (open?.Kind != OpenKind.Pass) { _s.Problem(line.Number, "Pass " + verb + " outside a Pass block"); return; }
        switch (verb) {
            // roll { pool, take, extras }: pool a non-blank path, take a whole number of at least
            // 1, extras a list of non-blank role names.
            case "roll": {
                var raw = DramaForms.Value(line, _s.Problem);
                if (raw.Node is not JsonObject map) { _s.Problem(line.Number, "Pass roll needs: { pool: <data path>, take: <count> }"); return; }
                foreach (var pair in map) if (pair.Key is not ("pool" or "take" or "extras")) { _s.Problem(line.Number, "Pass roll has no field '" + pair.Key + "' (pool, take, extras)"); return; }
                if (map["pool"] is not JsonValue pool || !pool.TryGetValue<string>(out var pool2) || pool2.Trim().Length == 0) { _s.Problem(line.Number, "Pass roll pool needs a data path"); return; }
                if (map["take"] is not JsonValue take || !take.TryGetValue<double>(out var take2) || take2 < 1 || take2 != Math.Floor(take2)) { _s.Problem(line.Number, "Pass roll take needs a positive count"); return; }
                var extras = map["extras"];
                // Extras must be a list, and every entry must be a non-blank string.
                if (extras != null && (extras is not JsonArray values || values.Any(v => v is not JsonValue tag || !tag.TryGetValue<string>(out var text) || text.Trim().Length == 0))) { _s.Problem(line.Number, "Pass roll extras needs a list of role names"); return; }
                PassOnce(line, open.Pass, "roll", map.DeepClone()); break;
            }
            case "assign": {
                var raw = DramaForms.Value(line, _s.Problem);
                if (raw.Node is not JsonObject map) { _s.Problem(line.Number, "Pass assign needs: { members: <data path>, profiles: <data path> }"); return; }
                foreach (var pair in map) if (pair.Key is not ("members" or "profiles" or "required")) { _s.Problem(line.Number, "Pass assign has no field '" + pair.Key + "' (members, profiles, required)"); return; }
                // members and profiles are both required non-blank paths; required is an optional
                // non-blank path.
                foreach (var key in new[] { "members", "profiles" }) if (map[key] is not JsonValue value || !value.TryGetValue<string>(out var text) || text.Trim().Length == 0) { _s.Problem(line.Number, "Pass assign " + key + " needs a data path"); return; }
                var required = map["required"];
                if (required != null && (required is not JsonValue value2 || !value2.TryGetValue<string>(out var text2) || text2.Trim().Length == 0)) { _s.Problem(line.Number, "Pass assign required needs an entity data path"); return; }
                PassOnce(line, open.Pass, "assign", map.DeepClone()); break;
            }
            case "author": { var value = DramaForms.Value(line, _s.Problem); if (value.Node is not JsonValue text || !text.TryGetValue<string>(out var brief) || brief.Trim().Length == 0) { _s.Problem(line.Number, "Pass author needs a brief"); return; } PassOnce(line, open.Pass, "author", JsonValue.Create(brief.Trim())); break; }
            case "context": {
                var value = DramaForms.Value(line, _s.Problem);
                // Context may be one string or a list of strings; a single string is wrapped into
                // a list.
                var list = value.Node is JsonArray array ? array : value.Node is JsonValue text && text.TryGetValue<string>(out var file) ? new JsonArray { JsonValue.Create(file) } : null;
                if (list is null || list.Count == 0 || list.Any(x => x is not JsonValue tag || !tag.TryGetValue<string>(out var text) || text.Trim().Length == 0)) { _s.Problem(line.Number, "Pass context needs a list of bundle files"); return; }
                PassOnce(line, open.Pass, "context", list.DeepClone()); break;
            }
            case "construct": {
                var id = DramaIds.Slug(DramaForms.Str(line.Args), "x");
                if (line.Args.Count != 1 || id == "x") { _s.Problem(line.Number, "Pass construct needs: <id>"); return; }
                PassOnce(line, open.Pass, verb, JsonValue.Create(id)); break;
            }
            // cues { <cue>: { each: <block>, once: <block> } }: cue and block names are slugged,
            // and any other role key is refused.
            case "cues": {
                var raw = DramaForms.Value(line, _s.Problem);
                if (raw.Node is not JsonObject request || request.Count == 0) { _s.Problem(line.Number, "Pass cues needs: { <cue>: { each: <block>, once: <block> }, ... }"); return; }
                var cues = new JsonObject();
                foreach (var pair in request) {
                    if (pair.Value is not JsonObject roles || roles.Count == 0 || roles.Any(x => x.Key is not ("each" or "once") || x.Value is not JsonValue name || !name.TryGetValue<string>(out var text) || text.Trim().Length == 0)) { _s.Problem(line.Number, "Pass cues needs: { <cue>: { each: <block>, once: <block> }, ... }"); return; }
                    // Block names are slugged here, so CheckPass looks them up by slug.
                    var block = new JsonObject(); foreach (var role in roles) block[role.Key] = DramaIds.Slug(role.Value!.GetValue<string>(), "x");
                    cues[DramaIds.Slug(pair.Key, "x")] = block;
                }
                PassOnce(line, open.Pass, "cues", cues); break;
            }
            case "label": { var value = DramaForms.Value(line, _s.Problem); if (value.Node is not JsonValue text || !text.TryGetValue<string>(out var label) || label.Trim().Length == 0) { _s.Problem(line.Number, "Pass label needs text"); return; } PassOnce(line, open.Pass, "label", JsonValue.Create(label.Trim())); break; }
            case "slots": {
                var data = DramaForms.Value(line, _s.Problem);
                // A bare list becomes the single group Slot; a map gives one list of seat names
                // per role, and every list must be non-empty.
                JsonObject? names = data.Node is JsonArray list ? new JsonObject { ["Slot"] = list.DeepClone() } : data.Node as JsonObject;
                if (names == null || names.Count == 0 || names.Any(x => x.Value is not JsonArray values || values.Count == 0 || values.Any(v => v is not JsonValue text || !text.TryGetValue<string>(out var seat) || seat.Trim().Length == 0))) { _s.Problem(line.Number, "Pass slots needs a list of names, one per drawn seat, or a map of role name to such a list"); return; }
                PassOnce(line, open.Pass, "slots", names.DeepClone()); break;
            }
            case "data": { var path = DramaForms.Str(line.Args, 0).Trim(); if (line.Args.Count != 1 || path.Length == 0) { _s.Problem(line.Number, "Pass data needs: <entity>.data.<field>"); return; } PassOnce(line, open.Pass, "data", JsonValue.Create(path)); break; }
            default: _s.Problem(line.Number, "Pass has no field '" + line.Verb + "' (roll, assign, author, context, construct, cues, data, slots, label)"); break;
        }
    }
    /// <summary>
    /// Checks a pass against the finished script: named blocks and cues must exist, data paths must
    /// name known entities, and a roll needs enough persona entities in its pool and enough slot
    /// names.
    /// </summary>
    void CheckPass(CartridgeScript.PassNode pass) {
        // A construct pass must name a declared Block.
        if (pass.Map["construct"] is JsonValue callee && callee.TryGetValue<string>(out var block) && !_s.Blocks.ContainsKey(block)) _s.Problem(Where("construct"), $"Pass '{pass.Id}' runs unknown block '{block}'");
        if (pass.Map["cues"] is JsonObject cues) foreach (var request in cues) {
            if (_s.Cues.All(x => x.Id != request.Key)) _s.Problem(Where("cues"), $"Pass '{pass.Id}' fills unknown cue '{request.Key}'");
            foreach (var role in request.Value!.AsObject()) if (!_s.Blocks.ContainsKey(role.Value!.GetValue<string>())) _s.Problem(Where("cues"), $"Pass '{pass.Id}' runs unknown block '{role.Value.GetValue<string>()}'");
        }
        // The data path must have the form <entity>.data.<field> with no empty part, and the
        // entity must exist.
        if (pass.Map["data"] is JsonValue source && source.TryGetValue<string>(out var path)) {
            var parts = DramaPaths.Parts(path);
            if (parts.Count < 3 || parts[1] != "data" || parts.Any(x => x.Length == 0)) _s.Problem(Where("data"), "Pass data needs: <entity>.data.<field>");
            else if (!_s.Cast.ContainsKey(parts[0])) _s.Problem(Where("data"), $"Pass data names unknown entity '{parts[0]}'");
        }
        // Roll checks use the values already validated by PassLine, so pool and take are present.
        if (pass.Map["roll"] is JsonObject roll) {
            var line = Where("roll");
            var pool = roll["pool"]!.GetValue<string>();
            if (!pool.StartsWith("data.", StringComparison.Ordinal)) _s.Problem(line, "Pass roll pool needs a data path such as data.jury");
            // An entity counts toward the pool when it has a persona and a prefab path at the pool
            // path or under it.
            var available = _s.Cast.Values.Count(x => HasPersona(x) && x.PrefabPaths.Any(p => p.Path == pool || p.Path.StartsWith(pool + ".", StringComparison.Ordinal)));
            var take = (int)roll["take"]!.GetValue<double>();
            // Needed seats are take plus one per extra; example: take 3 with one extra needs 4
            // pool entities.
            var needed = take + ((roll["extras"] as JsonArray)?.Count ?? 0);
            if (available < needed) _s.Problem(line, $"Pass '{pass.Id}' draws {needed} from pool '{pool}', which has {available}");
            // Each slot group must name at least take seats.
            if (pass.Map["slots"] is JsonObject slotMap) foreach (var group in slotMap) if (group.Value!.AsArray().Count < take) _s.Problem(Where("slots"), $"Pass '{pass.Id}' takes {take} but declares {group.Value.AsArray().Count} {group.Key} slots");
        }
        // Only assign passes go on to the members, profiles and required checks.
        if (pass.Map["assign"] is not JsonObject assign) return;
        var assignLine = Where("assign");
        var members = DramaPaths.Parts(assign["members"]!.GetValue<string>());
        if (members.Count < 3 || members[1] != "data" || members.Any(x => x.Length == 0)) _s.Problem(assignLine, "Pass assign members needs an entity data path");
        else if (!_s.Cast.ContainsKey(members[0])) _s.Problem(assignLine, $"Pass assign members names unknown entity '{members[0]}'");
        var profiles = DramaPaths.Parts(assign["profiles"]!.GetValue<string>());
        // profiles must start with data and have at least two non-empty parts, such as
        // data.social.
        if (profiles.Count < 2 || profiles[0] != "data" || profiles.Any(x => x.Length == 0)) _s.Problem(assignLine, "Pass assign profiles needs a data path such as data.social");
        // required is optional, and when present it must be an entity data path naming a known
        // entity.
        if (assign["required"] is not JsonValue required) return;
        var statePath = DramaPaths.Parts(required.GetValue<string>());
        if (statePath.Count < 3 || statePath[1] != "data" || statePath.Any(x => x.Length == 0)) { _s.Problem(assignLine, "Pass assign required needs an entity data path"); return; }
        if (!_s.Cast.ContainsKey(statePath[0])) _s.Problem(assignLine, $"Pass assign required names unknown entity '{statePath[0]}'");
        // Problems point at the line of the offending field, or at the pass start when that field
        // has no recorded line.
        int Where(string key) => pass.Lines.TryGetValue(key, out var at) ? at : pass.At;
    }


    /// <summary>
    /// Stores a pass field only the first time; a repeat is reported with the earlier line.
    /// </summary>
    void PassOnce(DramaLine line, CartridgeScript.PassNode pass, string key, JsonNode value) {
        if (pass.Lines.TryGetValue(key, out var prior)) { _s.Problem(line.Number, $"Pass '{key}' is already declared on line {prior}"); return; }
        pass.Map[key] = value; pass.Lines[key] = line.Number;
    }
}
