/*
 * Lists every scripted formula a game manifest carries, pairing each source string with a Site
 * that locates it, the ScopeProfile of variables it may read, and the CEL type it should produce.
 * All walks personas, global actions, prefab definitions and their imported model metadata,
 * controls, cues, outcomes and arc entries, and delegates nested structures to lazy iterator
 * helpers that recurse through children, maps and lists. Every formula is built through Expr,
 * which carries an expected type, or Text, which marks a template expecting a string. Null sources
 * become empty strings rather than being dropped, so a goal with no until condition still yields a
 * formula at its site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cel;
using SceneMaker;
using World;

namespace GameRunner;

public static class Formulas {
    /// <summary>
    /// Type shorthands for the profiles below: identifiers are strings, and references are left
    /// dynamic.
    /// </summary>
    static readonly CelType Id = CelType.String;
    static readonly CelType Num = CelType.Number;
    static readonly CelType Ref = CelType.Dyn;

    /// <summary>
    /// Besides non-reaction action conditions, this scope also serves every action score, goal
    /// conditions and waits, outcomes and arc entries.
    /// </summary>
    public static readonly ScopeProfile Chosen = Profile("action",
        ("actor", Id), ("target", Id), ("object", Id));
    /// <summary>
    /// Used for a reaction's condition and its effect templates in place of Chosen.
    /// </summary>
    public static readonly ScopeProfile Listener = Profile("listener",
        ("actor", Id), ("cause", Ref), ("state", Ref));
    public static readonly ScopeProfile WhenScope = Profile("when",
        ("actor", Id), ("cause", Ref), ("sense", Ref), ("state", Ref));
    public static readonly ScopeProfile Observation = Profile("observation",
        ("actor", Id), ("observer", Id), ("target", Id), ("object", Id));
    public static readonly ScopeProfile Face = Profile("face",
        ("actor", Id), ("player", Id));
    public static readonly ScopeProfile Field = Profile("field",
        ("data", Ref), ("name", Id), ("self", Ref));
    public static readonly ScopeProfile Description = Profile("desc",
        ("data", Ref), ("looker", Ref), ("name", Id), ("self", Ref), ("state", Ref));
    public static readonly ScopeProfile Prompt = Profile("prompt",
        ("cause", Ref), ("data", Ref), ("name", Id), ("self", Ref), ("sense", Ref), ("state", Ref));
    /// <summary>
    /// Declares no variables; rows and draw commands that iterate get it and i through Iterating.
    /// </summary>
    public static readonly ScopeProfile Panel = Profile("hud");
    public static readonly ScopeProfile Surface = Profile("canvas",
        ("actor", Ref), ("player", Id));
    public static readonly ScopeProfile Control = Profile("control",
        ("actor", Id), ("target", Id), ("object", Id), ("value", Id));
    /// <summary>
    /// Scope for speech directions, both an action's say and a goal's tell steps.
    /// </summary>
    public static readonly ScopeProfile Directed = Profile("direction",
        ("actor", Id), ("cause", Ref), ("data", Ref), ("name", Id),
        ("self", Ref), ("sense", Ref), ("state", Ref), ("target", Id));

    /// <summary>Every scope the validator knows about.</summary>
    public static IReadOnlyList<ScopeProfile> Profiles { get; } = new[] {
        Chosen, Listener, WhenScope, Observation, Face, Field,
        Description, Prompt, Panel, Surface, Control, Directed,
    };

    /// <summary>
    /// The scope a row or draw command runs in: the panel's rows and draw list
    /// see the same variables plus <c>it</c>/<c>i</c> bound by their stepper.
    /// </summary>
    public static ScopeProfile Iterating(ScopeProfile scope) =>
        scope.With(scope.Name + " item", ("it", CelType.Dyn), ("i", Num));

    /// <summary>
    /// Every formula of every game value, in a deterministic order.
    /// </summary>
    public static IEnumerable<Formula> All(GameManifest game) {
        // Dictionary-backed collections are sorted by ordinal key so the output order does not
        // depend on dictionary enumeration order.
        foreach (var kv in game.Personas.OrderBy(k => k.Key, StringComparer.Ordinal)) {
            // Unlike other fields, an empty prompt is skipped entirely; the persona key is passed
            // as the sense owner.
            if (kv.Value.Prompt.Length > 0)
                yield return Text(new Site(kv.Key, "prompt", "", -1), kv.Value.Prompt,
                    Prompt, kv.Key);
            // Persona actions, goals and whens are all owned by the persona key.
            foreach (var f in Actions(kv.Key, kv.Value.Actions)) yield return f;
            foreach (var g in kv.Value.Goals)
                foreach (var f in Goal(kv.Key, g)) yield return f;
            foreach (var w in kv.Value.Whens)
                foreach (var f in When(kv.Key, w)) yield return f;
        }
        // Global actions get an empty owner.
        foreach (var kv in game.Actions.OrderBy(k => k.Key, StringComparer.Ordinal))
            foreach (var f in One("", kv.Value)) yield return f;
        // Each prefab yields its entity formulas for the whole child tree first, then its asset
        // descriptions, since both helpers recurse into children independently.
        foreach (var def in game.Prefabs.Defs.OrderBy(k => k.Key, StringComparer.Ordinal)) {
            foreach (var f in Entity(def.Value)) yield return f;
            foreach (var f in AssetMetadata(game, def.Value)) yield return f;
        }
        // Controls, cues, outcomes and arc entries are taken in their stored order with no
        // sorting.
        foreach (var c in game.Controls) {
            // Each control yields a boolean condition and a bind template, even when either is
            // empty.
            yield return Expr(new Site(c.Id, "control", "cond", -1), c.Cond, Control, CelType.Bool);
            yield return Text(new Site(c.Id, "control", "bind", -1), c.Bind, Control);
        }
        foreach (var cue in game.Cues.Values) foreach (var f in Cue(cue)) yield return f;
        // Outcome and arc sites use a fixed owner word and put the entry id in the kind position.
        foreach (var o in game.Outcomes)
            yield return Expr(new Site("outcome", o.Id, "when", -1), o.When, Chosen, CelType.Bool);
        foreach (var a in game.Arc)
            yield return Expr(new Site("arc", a.Id, "until", -1), a.Until, Chosen, CelType.Bool);
    }

    /// <summary>
    /// Every formula a cue carries, each at its own line site. Text is a
    /// template leaf, everything else a whole formula.
    /// </summary>
    static IEnumerable<Formula> Cue(CueScript cue) {
        // Materialised so the line index can be counted alongside the walk.
        var lines = CueLines.All(cue).ToList();
        // Every name the cue binds becomes a dynamic variable; ToDictionary throws if Bindings
        // repeats a name.
        var names = CueLines.Bindings(cue).ToDictionary(n => n,
            _ => CelType.Dyn, StringComparer.Ordinal);
        var scope = new ScopeProfile("cue " + cue.Id, names, false);
        // Line counter shared by every leaf of one line, so all formulas of the third line carry
        // index 2.
        int at = 0;
        foreach (var line in lines) {
            foreach (var f in Sources(line.SayValue, new Site(cue.Id, "cue", "say", at), scope))
                yield return f;
            foreach (var f in Sources(line.AddValue, new Site(cue.Id, "cue", "add", at), scope)) yield return f;
            foreach (var f in Sources(line.RemoveValue, new Site(cue.Id, "cue", "remove", at), scope))
                yield return f;
            // Only lines with an await contribute an input formula.
            if (line.Await != null)
                foreach (var f in Sources(line.Await.Input, new Site(cue.Id, "cue", "await", at), scope)) yield return f;
            foreach (var f in Sources(line.PlayValue, new Site(cue.Id, "cue", "play", at), scope)) yield return f;
            foreach (var f in Sources(line.MountCueValue,
                new Site(cue.Id, "cue", "mount", at), scope)) yield return f;
            // Plain sets and the sets of each direct both use the field name as the site field and
            // the same line index.
            foreach (var s in line.Sets)
                foreach (var f in Sources(s.Value, new Site(cue.Id, "cue", s.Field, at), scope)) yield return f;
            foreach (var d in line.Directs)
                foreach (var s in d.Sets)
                    foreach (var f in Sources(s.Value, new Site(cue.Id, "cue", s.Field, at), scope)) yield return f;
            // Advanced once per line, after all of that line's leaves.
            ++at;
        }
    }

    /// <summary>
    /// The `$cel` and `$template` leaves of a cue value. Array leaves name
    /// their element index.
    /// </summary>
    static IEnumerable<Formula> Sources(SceneValue value, Site site, ScopeProfile scope) {
        // A missing value contributes nothing.
        if (value == null) yield break;
        if (value.Kind == SceneValueKind.Map) {
            // A string $cel wins over $template and ends descent, so any sibling keys in that map
            // are ignored.
            if (value.AsMap.TryGetValue("$cel", out var cel)
                && cel.Kind == SceneValueKind.String) {
                yield return Expr(site, cel.AsString, scope, CelType.Dyn);
                yield break;
            }
            // If $cel is present but not a string, a string $template is tried next, and failing
            // that the map is walked like any other.
            if (value.AsMap.TryGetValue("$template", out var tpl)
                && tpl.Kind == SceneValueKind.String) {
                yield return Text(site, tpl.AsString, scope);
                yield break;
            }
            // Other maps recurse with each key appended to the site.
            foreach (var kv in value.AsMap)
                foreach (var f in Sources(kv.Value, site.Leaf(kv.Key), scope)) yield return f;
        } else if (value.Kind == SceneValueKind.List) {
            // List elements are addressed by their index as text, so the second element of a list
            // gets leaf "1"; strings and other scalars yield nothing.
            for (int i = 0; i < value.AsList.Count; ++i)
                foreach (var f in Sources(value.AsList[i], site.Leaf(i.ToString()), scope)) yield return f;
        }
    }

    /// <summary>
    /// Shared by persona and entity action lists; each spec expands through One under the given
    /// owner.
    /// </summary>
    static IEnumerable<Formula> Actions(string owner, IReadOnlyList<ActionSpec> actions) {
        foreach (var spec in actions)
            foreach (var f in One(owner, spec)) yield return f;
    }

    /// <summary>An entity's declared formula fields: action rows, face and hud leaves.</summary>
    static IEnumerable<Formula> Entity(EntityDef def) {
        // The actions component is parsed into specs and owned by the entity id.
        if (def.Components.TryGetValue("actions", out var acts))
            foreach (var f in Actions(def.Id, ActionJson.List(acts))) yield return f;
        // Name and voice are templates in the Field scope, while desc gets the Description scope
        // with looker and state.
        if (def.Components.TryGetValue("name", out var name))
            yield return Text(new Site(def.Id, "name", ""),
                ScriptSource.Text(name), Field);
        if (def.Components.TryGetValue("voice", out var voice))
            yield return Text(new Site(def.Id, "voice", ""),
                ScriptSource.Text(voice), Field);
        if (def.Components.TryGetValue("desc", out var desc))
            yield return Text(new Site(def.Id, "desc", ""),
                ScriptSource.Text(desc), Description);
        // Each face key becomes its own numeric expression in the Face scope; a non-map face is
        // ignored.
        if (def.Components.TryGetValue("face", out var face)
            && face.Kind == SceneValueKind.Map)
            foreach (var kv in face.AsMap)
                yield return Expr(new Site(def.Id, "face", kv.Key), ScriptSource.Text(kv.Value), Face, CelType.Number);
        // Hud and canvas are read only when they are maps.
        if (def.Components.TryGetValue("hud", out var hud)
            && hud.Kind == SceneValueKind.Map)
            foreach (var f in Hud(def.Id, hud.AsMap)) yield return f;
        if (def.Components.TryGetValue("canvas", out var canvas)
            && canvas.Kind == SceneValueKind.Map)
            foreach (var f in Surfaces(def.Id, canvas.AsMap)) yield return f;
        // Children are walked depth-first after the parent's own fields.
        foreach (var child in def.Children)
            foreach (var f in Entity(child)) yield return f;
    }

    /// <summary>Imported glTF metadata owned by the prefab that references the entry.</summary>
    static IEnumerable<Formula> AssetMetadata(GameManifest game, EntityDef def) {
        // Entities without geometry get an empty entry and skip the lookup.
        string entry = def.Geometry == null ? "" : SceneCompiler.ModelAsset(def.Geometry);
        // The null-conditional chain turns a missing model into null, which fails the == true
        // test, so only a model whose root extras hold desc yields a formula.
        if (entry.Length > 0 && game.Imported.Model(entry)?.RootExtras
            .TryGetValue("desc", out string desc) == true)
            yield return Text(new Site(def.Id, "asset", "desc"), desc, Description);
        foreach (var child in def.Children)
            foreach (var f in AssetMetadata(game, child)) yield return f;
    }

    /// <summary>
    /// The condition and every effect template pass the owner as sense owner.
    /// </summary>
    static IEnumerable<Formula> When(string owner, WhenSpec w) {
        yield return Expr(new Site(owner, w.Id, "cond"), w.Cond, WhenScope, CelType.Bool, owner);
        // Value sites carry both the effect index and the argument index, so argument 0 of effect
        // 1 sits at value 1, 0.
        for (int i = 0; i < w.Effects.Count; ++i) {
            for (int v = 0; v < w.Effects[i].Args.Count; ++v)
                yield return Text(new Site(owner, w.Id, "value", i, v),
                    ScriptSource.Template(w.Effects[i].Args[v]), WhenScope, owner);
            // A key template is emitted only when the effect has one.
            if (w.Effects[i].Key != null)
                yield return Text(new Site(owner, w.Id, "key", i),
                    ScriptSource.Template(w.Effects[i].Key), WhenScope, owner);
        }
    }

    static IEnumerable<Formula> Goal(string owner, GoalSpec g) {
        // All three are emitted even when absent, as empty sources.
        yield return Expr(new Site(owner, g.Id, "if"), g.If, Chosen, CelType.Bool);
        yield return Expr(new Site(owner, g.Id, "score"), g.Score, Chosen, CelType.Number);
        yield return Expr(new Site(owner, g.Id, "until"), g.Until, Chosen, CelType.Bool);
        for (int i = 0; i < g.Steps.Count; ++i) {
            // Wait steps fold the step index into the field name, giving wait2 for the third step,
            // while tell steps pass it as an index.
            if (g.Steps[i] is WaitStep wait)
                yield return Expr(new Site(owner, g.Id, "wait" + i), wait.Cond, Chosen, CelType.Bool);
            if (g.Steps[i] is TellStep tell)
                yield return Text(new Site(owner, g.Id, "tell", i), tell.Speech.Direction, Directed, owner);
        }
    }

    static IEnumerable<Formula> One(string owner, ActionSpec a) {
        // Reactions read the listener variables for their condition and effect templates.
        var scope = a.IsReaction ? Listener : Chosen;
        yield return Expr(new Site(owner, a.Id, "cond"), a.Cond, scope, CelType.Bool);
        // The score always uses Chosen, even for reactions.
        yield return Expr(new Site(owner, a.Id, "score"), a.Score, Chosen, CelType.Number);
        yield return Expr(new Site(owner, a.Id, "observable"), a.Observable, Observation, CelType.Bool);
        // One numeric reaction rule per role in Subject.Roles, evaluated from the observer's side.
        foreach (var role in Subject.Roles)
            yield return Expr(new Site(owner, a.Id, role), a.React.Rule(role), Observation, CelType.Number);
        if (a.Say != null)
            yield return Text(new Site(owner, a.Id, "speak"), a.Say.Direction, Directed, owner);
        // Effect templates here carry no sense owner.
        for (int i = 0; i < a.Effects.Count; ++i) {
            for (int v = 0; v < a.Effects[i].Args.Count; ++v)
                yield return Text(new Site(owner, a.Id, "value", i, v),
                    ScriptSource.Template(a.Effects[i].Args[v]), scope);
            if (a.Effects[i].Key != null)
                yield return Text(new Site(owner, a.Id, "key", i),
                    ScriptSource.Template(a.Effects[i].Key), scope);
        }
    }

    /// <summary>
    /// The `hud` value's formula leaves against the `hud` scope: the panel's
    /// `if` and `meter` conditions, every plain-text row, and the draw list.
    /// </summary>
    static IEnumerable<Formula> Hud(string owner, IReadOnlyDictionary<string, SceneValue> m) {
        // The if and meter leaves are always emitted, empty when missing; the meter sees it and i.
        yield return Expr(new Site(owner, "hud", "cond"), Str(m, "if"), Panel, CelType.Bool);
        yield return Expr(new Site(owner, "hud", "meter"), Str(m, "meter"), Iterating(Panel), CelType.Number);
        // Rows are read only from a list; map rows and non-map rows are handled separately.
        if (m.TryGetValue("rows", out var rows) && rows.Kind == SceneValueKind.List)
            for (int i = 0; i < rows.AsList.Count; ++i) {
                var row = rows.AsList[i];
                var site = new Site(owner, "hud", "row", i);
                // A bare string or wrapped source row is plain text in the panel scope.
                if (row.Kind == SceneValueKind.String || IsSource(row)) {
                    yield return Text(site, ScriptSource.Text(row), Panel);
                } else if (row.Kind == SceneValueKind.Map) {
                    // `for` names a list whose items the text reads as `it`.
                    string iterated = Str(row.AsMap, "for");
                    // The for list is emitted even when empty, at a for leaf under the row site.
                    yield return Expr(site.Leaf("for"), iterated, Panel, CelType.List);
                    // The text sees it and i only when the row actually iterates.
                    yield return Text(site, Str(row.AsMap, "text"),
                        iterated.Length > 0 ? Iterating(Panel) : Panel);
                }
            }
        // The hud draw list runs in the plain panel scope; Draw adds iteration per command.
        foreach (var f in Draw(owner, m, Panel)) yield return f;
    }

    /// <summary>A screen canvas: its overlay condition and draw list, if one is declared.</summary>
    static IEnumerable<Formula> Surfaces(string owner, IReadOnlyDictionary<string, SceneValue> m) {
        // The overlay condition is always emitted, empty when missing.
        yield return Expr(new Site(owner, "canvas", "cond"), Str(m, "if"), Surface, CelType.Bool);
        foreach (var f in Draw(owner, m, Surface)) yield return f;
    }

    /// <summary>
    /// Every formula of a screen draw list: each `for` is a list, each `if`
    /// a boolean, text arguments are templates, boolean arguments booleans,
    /// and every other argument leaf a number, one per flattened slot.
    /// </summary>
    static IEnumerable<Formula> Draw(string owner,
        IReadOnlyDictionary<string, SceneValue> m, ScopeProfile scope) {
        // No draw key means no formulas.
        if (!m.TryGetValue("draw", out var draw)) yield break;
        // Each parsed command is numbered by its position in the list.
        var ops = DrawOps.Parse(draw);
        for (int o = 0; o < ops.Count; ++o) {
            var op = ops[o];
            var site = new Site(owner, "draw", "", o);
            // Only the command's if and arguments see it and i; the for list itself is evaluated
            // in the outer scope.
            var inner = op.For == null ? scope : Iterating(scope);
            // Missing for and if are emitted as empty sources.
            yield return Expr(site.Leaf("for"), op.For ?? "", scope, CelType.List);
            yield return Expr(site.Leaf("if"), op.If ?? "", inner, CelType.Bool);
            foreach (var arg in op.Args) {
                if (DrawOps.IsText(arg.Key))
                    yield return Text(site.Leaf(arg.Key), ScriptSource.Text(arg.Value), inner);
                else if (DrawOps.IsBool(arg.Key))
                    yield return Expr(site.Leaf(arg.Key), ScriptSource.Text(arg.Value), inner, CelType.Bool);
                else {
                    // Slots number the flattened numeric leaves, so an argument shaped [a, [b, c]]
                    // yields slots 0, 1 and 2.
                    int slot = 0;
                    foreach (string n in Numbers(arg.Value))
                        yield return Expr(site.Leaf(arg.Key, slot++), n, inner, CelType.Number);
                }
            }
        }
    }

    /// <summary>The number leaves of an argument in flattening order.</summary>
    static IEnumerable<string> Numbers(SceneValue v) {
        // Strings and wrapped sources yield their text, lists flatten depth-first, and any other
        // kind yields nothing.
        if (v.Kind == SceneValueKind.String || IsSource(v)) yield return ScriptSource.Text(v);
        else if (v.Kind == SceneValueKind.List)
            foreach (var e in v.AsList) foreach (var n in Numbers(e)) yield return n;
    }

    /// <summary>
    /// A whole expression checked against the given type; a null source becomes empty.
    /// </summary>
    static Formula Expr(Site site, string source, ScopeProfile scope, CelType expect,
        string senseOwner = "") =>
        new(site, source ?? "", scope, expect, false, senseOwner);

    /// <summary>
    /// A template leaf, always expected to produce a string.
    /// </summary>
    static Formula Text(Site site, string source, ScopeProfile scope,
        string senseOwner = "") =>
        new(site, source ?? "", scope, CelType.String, true, senseOwner);

    /// <summary>A map field's source text, or empty.</summary>
    static string Str(IReadOnlyDictionary<string, SceneValue> m, string key) =>
        m.TryGetValue(key, out var v) ? ScriptSource.Text(v) : "";

    /// <summary>Whether a value is wrapped source rather than plain text.</summary>
    static bool IsSource(SceneValue v) => v.Kind == SceneValueKind.Map
        && (v.AsMap.ContainsKey("$cel") || v.AsMap.ContainsKey("$template"));

    /// <summary>Builds an immutable scope profile from literal member types.</summary>
    static ScopeProfile Profile(string name, params (string, CelType)[] vars) =>
        new(name, vars.ToDictionary(v => v.Item1, v => v.Item2, StringComparer.Ordinal), false);
}
