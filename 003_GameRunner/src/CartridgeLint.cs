/*
 * Lints a game cartridge and reports each problem against the file and path it lives in. Run
 * parses the document, loads it into a GameManifest while a JsonAudit records key-level issues,
 * and then adds semantic findings; a parse or load failure stops the run with a single file-level
 * finding, because every later stage needs the manifest. Check runs only the semantic pass on a
 * manifest that has already loaded. Semantics spawns each prefab and each cue-added instance into
 * its own throwaway world, collects the ids, verbs, canvases and body assets found there into a
 * shared Ctx, and checks chart lines, personas, actions, effects, outcomes and arc cards against
 * them. It then appends the findings of CardChecks, AssetLandmarks, UiImageAssets and Doctor,
 * which plays the boot cue and tests whether the stage can be walked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SceneMaker;
using SceneMaker.Geometry;
using SceneMaker.Parsing;
using World;

namespace GameRunner;

/// What `lint` reports, against the file the problem lives in and where
/// that file sits in its own pack (`path` empty for a file-level fault).
public static class CartridgeLint
{
    /// <summary>The semantic checks over a manifest that already loaded:
    /// the chart and the prefabs say nothing about the ids, verbs, and
    /// effects that decide whether the game completes.</summary>
    public static IReadOnlyList<LintFinding> Check(GameManifest manifest)
    {
        // Only FormatException and SceneException become a finding, with empty file and path and
        // the exception's message; any other exception propagates to the caller. When the walk
        // throws, none of the findings it had already gathered are returned, only that one
        // message.
        try { return Semantics.Check(manifest); }
        catch (Exception ex) when (ex is FormatException or SceneException)
        {
            return new[] { new LintFinding("", "", ex.Message, 0) };
        }
    }

    /// Every problem in one cartridge document — shape faults and
    /// semantic faults — against the file it lives in. Loading reports
    /// parse and schema faults one at a time; this collects them all, and
    /// says unknown phrases are typos the way the loader does, so the
    /// authoring tools and the loader never disagree about a document.
    public static IReadOnlyList<LintFinding> Run(
        string doc,
        string file,
        string fallbackId,
        Func<string, Stream?>? assets = null,
        string? sourceMap = null
    )
    {
        // Findings build up in the order of the stages: the parse fault, the load fault, audit
        // issues, then semantic findings.
        List<LintFinding> findings = new();
        // Done is the single exit. Every return, including the early ones after a parse or load
        // failure, passes the list through CartridgeSourceMap.Apply for this file, so early faults
        // are mapped the same way as late ones.
        IReadOnlyList<LintFinding> Done() =>
            CartridgeSourceMap.Apply(sourceMap, file, findings);
        JsonObject root;
        try
        {
            // Nodes.Parse reports malformed text as a FormatException. Nothing further can be
            // checked without a root object, so the run ends with that one finding.
            root = Nodes.Parse(doc);
        }
        catch (FormatException ex)
        {
            findings.Add(new LintFinding(file, "", ex.Message, 0));
            return Done();
        }
        using JsonAudit audit = JsonAudit.Begin();
        // The root's "shell" key is handed to the audit before the loader runs; how it is recorded
        // is decided inside JsonAudit.
        audit.Key(root, "shell");
        GameManifest manifest;
        try
        {
            // A load failure also ends the run. Sweep and the semantic pass both need the loaded
            // manifest, so a document that fails to load reports only the loader's first fault.
            manifest = CartridgeJson.Load(root, fallbackId, assets);
        }
        catch (Exception ex) when (ex is FormatException or SceneException)
        {
            findings.Add(new LintFinding(file, "", ex.Message, 0));
            return Done();
        }
        // The sweep runs only after a successful load, and each issue it records becomes a finding
        // at the issue's own JSON path inside this file.
        audit.Sweep(root);
        foreach (JsonIssue issue in audit.Issues)
            findings.Add(new LintFinding(file, issue.Path, issue.Message, 0));
        try
        {
            // Semantic findings carry an empty file, which Done's source-map step can attribute. A
            // throw inside the walk is reported as one file-level finding instead of ending the
            // run.
            findings.AddRange(Semantics.Check(manifest));
        }
        catch (Exception ex) when (ex is FormatException or SceneException)
        {
            findings.Add(new LintFinding(file, "", ex.Message, 0));
        }
        return Done();
    }

    /// <summary>
    /// Cartridge-independent authoring conventions. These are warnings, not
    /// parse rules: the game can load, but it will misread an author's CEL or
    /// leave an NPC responding to its own identical wording.
    /// </summary>
    static class Semantics
    {
        /// <summary>
        /// Built-in event names compared without case, so `on: Enter` and `on: enter` both count as
        /// a built-in event when Action checks a reaction.
        /// </summary>
        static readonly HashSet<string> EventVerbNames = new(EventVerbs.All(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds every lookup set first (ids, verbs, canvases, bodies), because the per-line and
        /// per-entity checks consult them. Only after that does it walk the content and append the
        /// other checkers' findings.
        /// </summary>
        public static List<LintFinding> Check(GameManifest game)
        {
            var findings = new List<LintFinding>();
            // Each manifest problem is expected to read "path: message" with a colon and then
            // exactly one separator character. For example, "cues.intro: empty line" becomes path
            // "cues.intro" and message "empty line".
            foreach (string problem in game.Problems)
            {
                int split = problem.IndexOf(':');
                findings.Add(new LintFinding("", problem[..split], problem[(split + 2)..], 0));
            }
            // Every line in the chart, tagged by where it lives.
            var lines = new List<(string Path, CueLine Line)>();
            // Gathers every cue line once, so the add-probe loop, the movable-field scan and the
            // final Line checks all walk the same list under "cues.<id>".
            foreach (CueScript cue in game.Cues.Values)
                foreach (CueLine line in CueLines.All(cue))
                    lines.Add(($"cues.{cue.Id}", line));
            // Ids the chart can name mid-run: the player, the prefab ids
            // the chart brings in, and every entity any prefab's stock
            // holds (a cue retargets a record by the inner id).
            var ids = new HashSet<string>(StringComparer.Ordinal) { "player" };
            // Each probe world is kept with its prefab or instance name. It is reused later for
            // verbs, canvases, bodies, entity checks and the entity path names in findings.
            var prefabWorlds = new List<(string Prefab, World.World World)>();
            foreach (string id in game.Prefabs.Defs.Keys)
            {
                // A fresh world per prefab keeps one prefab's stock from colliding with another's.
                // Every entity the spawn creates, both the prefab itself and any stock it holds,
                // becomes a name the chart may use.
                var probe = new World.World { Prefabs = game.Prefabs, Programs = game.Programs, Personas = game.Personas };
                probe.Spawn(new SpawnRecord(id, null, "", null, null, null, ""), holdPlayer: true);
                prefabWorlds.Add((id, probe));
                foreach (Entity entity in probe.Entities) ids.Add(entity.Id);
            }
            // A cue can also mint a prefab instance by id (`add:` the
            // record); probe that spawn too so its stock is a named id.
            foreach ((string path, CueLine line) in lines)
            {
                // An add line contributes its own id even when its prefab is unknown, so later
                // lines naming that id are not also reported. The unknown prefab itself is
                // reported once, by Line.
                if (line.Add is { } add)
                {
                    ids.Add(add.Id);
                    // A cue add whose prefab is unknown still names its id, but it gets no probe;
                    // Line reports the missing prefab. An instance already probed (an add with no
                    // id of its own is its prefab's) is not probed twice.
                    string instance = add.Id is { Length: > 0 } ? add.Id : add.Prefab;
                    // Built-in prefabs are probed even though they are absent from Defs. The Any
                    // test keeps two adds with the same instance name from spawning twice.
                    if ((game.Prefabs.Defs.ContainsKey(add.Prefab) || PrefabInstancer.IsBuiltin(add.Prefab))
                        && !prefabWorlds.Any(p => p.Prefab == instance))
                    {
                        var probe = new World.World { Prefabs = game.Prefabs, Programs = game.Programs, Personas = game.Personas };
                        probe.Spawn(new SpawnRecord(add.Prefab, add.Id, "", add.Pos, add.Rot, add.Tn, ""), holdPlayer: true);
                        prefabWorlds.Add((instance, probe));
                        foreach (Entity entity in probe.Entities) ids.Add(entity.Id);
                    }
                }
                // A rendered await that names its result with `as` makes that name a usable id for
                // later lines.
                if (line.Await is { } renderedRequest && renderedRequest.As?.Length > 0)
                    ids.Add(renderedRequest.As);
            }
            // Verbs a cue can name: every action verb declared anywhere.
            var verbs = new HashSet<string>(game.Actions.Keys, StringComparer.OrdinalIgnoreCase);
            foreach ((_, World.World probe) in prefabWorlds)
                foreach (Entity entity in probe.Entities)
                    foreach (ActionSpec action in PersonaSystem.Actions(probe, entity))
                        if (action.On.Length == 0 && action.Verb.Length > 0)
                            verbs.Add(action.Verb);
            // This world is left empty and is not one of the probes; Ctx.Script diagnoses every
            // script against it.
            var world = new World.World();
            // Every finding raised through ctx.Bad lands in the same list with an empty file, next
            // to the ones added directly.
            var ctx = new Ctx(game, ids, verbs, world,
                (path, message) => findings.Add(new LintFinding("", path, message, 0)));
            // Canvases the prefab stock declares: a material texture that
            // names a canvas must name one of these.
            var canvases = prefabWorlds.SelectMany(x => Canvas.Defs(x.World)).Select(x => x.Id)
                .ToHashSet(StringComparer.Ordinal);
            // Top-level materials are checked under "materials.<id>"; inline materials on prefab
            // definitions and all their descendants are checked by the recursion below.
            foreach (var (id, material) in game.Prefabs.Materials)
                CheckMaterial($"materials.{id}", material);
            foreach (EntityDef def in game.Prefabs.Defs.Values)
                CheckMaterials(def);
            // The body asset each probed entity wears, so a direction's
            // clip, morph, and socket names can be checked against its rig.
            foreach ((_, World.World probe) in prefabWorlds)
                foreach (Entity entity in probe.Entities)
                    if (entity.Body.Length > 0)
                        ctx.Bodies[entity.Id] = entity.Body;
            // The boot cue is required outright. The other entry points below are checked only
            // when they are non-empty.
            if (!game.Cues.ContainsKey(game.Boot))
                findings.Add(new LintFinding("", "boot", $"no cue named '{game.Boot}'", 0));
            if (game.Start.Length > 0 && !game.Cues.ContainsKey(game.Start))
                findings.Add(new LintFinding("", "start", $"no cue named '{game.Start}'", 0));
            if (game.Overture.Length > 0 && !game.Cues.ContainsKey(game.Overture))
                findings.Add(new LintFinding("", "overture", $"no cue named '{game.Overture}'", 0));
            if (game.Skip.Length > 0 && !game.Cues.ContainsKey(game.Skip))
                findings.Add(new LintFinding("", "skip", $"no cue named '{game.Skip}'", 0));
            if (game.Attract.Length > 0 && !game.Cues.ContainsKey(game.Attract))
                findings.Add(new LintFinding("", "attract", $"no cue named '{game.Attract}'", 0));
            if (game.Menu.Length > 0 && !game.Cues.ContainsKey(game.Menu))
                findings.Add(new LintFinding("", "menu", $"no cue named '{game.Menu}'", 0));
            // Twenty-four tags pass; twenty-five or more are reported once with the actual count.
            if (game.Tags.Count > 24)
                ctx.Bad("tags",
                    $"declares {game.Tags.Count} tags; the ceiling is 24");
            // Within an id the instantiation order is authored content: a
            // persona, a brain, or a face a journey may name must be one the
            // prefab actually carries. Lintted up front, naming the entity,
            // instead of throwing into the journey.
            foreach ((string prefab, World.World probe) in prefabWorlds)
                foreach (Entity entity in probe.Entities)
                    Entity(ctx, probe, $"prefabs.{prefab}{(entity.Id == prefab ? "" : $".{entity.Id}")}", entity);
            // Every model an LLM task lists must be a provider/model id;
            // each bad id is reported once, whichever task lists it.
            var badModels = new HashSet<string>(StringComparer.Ordinal);
            foreach (LlmTaskConfig task in game.Llm.Tasks.Values)
                CheckModels($"llm.tasks.{task.Id}.models", task.Models);
            foreach (string brain in game.Llm.BrainNames)
            {
                // An empty brain name stands for the default "npc" task. Every named brain maps
                // through LlmTaskIds.BrainTask, and each of its three phases' model lists is
                // checked.
                string task = brain.Length == 0 ? "npc" : LlmTaskIds.BrainTask(brain);
                CheckModels($"llm.tasks.{task}.dialog.models", game.Llm.Brain(brain, NpcPhase.Dialog).Models);
                CheckModels($"llm.tasks.{task}.decision.models", game.Llm.Brain(brain, NpcPhase.Decision).Models);
                CheckModels($"llm.tasks.{task}.sense.models", game.Llm.Brain(brain, NpcPhase.Sense).Models);
            }
            // Voices are trimmed and then tested for an inner space. "calm narrator" is flagged as
            // a phrase, while a single token passes.
            if (game.Llm.Tts is { } tts)
                foreach (string voice in tts.Voices)
                    if (voice.Trim().Contains(' '))
                        findings.Add(new LintFinding("", "llm.tasks.tts.voices",
                            $"'{voice}' is a phrase; the pool lists voice ids", 0));
            // Built-in actions get the same checks as entity actions: a known `on` verb, no score
            // on a reaction, and valid effects.
            foreach (ActionSpec action in game.Actions.Values)
                Action(ctx, $"actions.builtins.{action.Verb}", action);
            // A persona's when-effects are named by the when's index in the list, matching how the
            // source map records them.
            foreach (var (id, persona) in game.Personas)
                for (int w = 0; w < persona.Whens.Count; w++)
                    foreach (Direction direction in persona.Whens[w].Effects)
                        Effect(ctx, $"personas.{id}.whens.{w}.effects", direction);
            // The prologue plays passes in order and declares no "next"
            // link: every code must be a pass the run actually has.
            var passes = new HashSet<string>(game.Passes.Select(x => x.Id), StringComparer.Ordinal);
            foreach (string code in game.Prologue)
                if (!passes.Contains(code))
                    findings.Add(new LintFinding("", "prologue", $"no pass named '{code}'", 0));
            foreach (PassDef pass in game.Passes)
                if (pass.Assign is not null)
                    foreach (string fault in ProfileAssignments.Faults(game, pass.Assign, pass.Id))
                        findings.Add(new LintFinding("", $"passes.{pass.Id}.assign", fault, 0));
            // The movable-field set is built only when outcomes or arc cards exist, since only
            // their conditions are checked against it.
            if (game.Outcomes.Count > 0 || game.Arc.Count > 0)
            {
                // Lintted the way conditions are: a declared effect or
                // cue direction somewhere must be able to write the
                // field, or the condition reads a constant.
                var movable = new HashSet<string>(StringComparer.Ordinal);
                // Turns a written path into a "head:name" key, but only for state and emotion
                // heads with text before the dot. "state.trust" becomes "state:trust" and
                // "emotion.joy.level" becomes "emotion:joy.level"; "mood.x" or ".x" adds nothing.
                void Movable(string field)
                {
                    int dot = field.IndexOf('.');
                    if (dot > 0 && field[..dot] is "state" or "emotion")
                        movable.Add(field[..dot] + ":" + field[(dot + 1)..]);
                }
                void CollectEffects(IEnumerable<ActionSpec> specs)
                {
                    foreach (ActionSpec action in specs)
                        foreach (Direction direction in action.Effects)
                            Movable(direction.Path);
                }
                // Writers are gathered from built-in actions, persona actions and when-effects,
                // probed entity actions, and cue sets, both a line's own and those in its directs.
                CollectEffects(game.Actions.Values);
                foreach (Persona persona in game.Personas.Values)
                {
                    CollectEffects(persona.Actions);
                    foreach (WhenSpec when in persona.Whens)
                        foreach (Direction direction in when.Effects)
                            Movable(direction.Path);
                }
                foreach ((_, World.World probe) in prefabWorlds)
                    foreach (Entity entity in probe.Entities)
                        CollectEffects(entity.Actions);
                foreach (CueScript cue in game.Cues.Values)
                    foreach (CueLine cueLine in CueLines.All(cue))
                    {
                        foreach (CueSet set in cueLine.Sets) Movable(set.Field);
                        foreach (CueDirect direct in cueLine.Directs)
                            foreach (CueSet set in direct.Sets) Movable(set.Field);
                    }
                // Duplicate ids are found in list order, so the second and any later copies are
                // the ones reported.
                var outcomeIds = new HashSet<string>(StringComparer.Ordinal);
                // Outcomes and arc cards are named by their place in the list, as the cartridge's
                // source map records them.
                for (int i = 0; i < game.Outcomes.Count; i++)
                {
                    OutcomeDef outcome = game.Outcomes[i];
                    string at = $"outcomes.{i}";
                    if (!outcomeIds.Add(outcome.Id))
                        ctx.Bad.Invoke(at, $"duplicate outcome id '{outcome.Id}'");
                    // Every outcome must name an existing cue; an empty cue name is reported too,
                    // because it is not a key in Cues.
                    if (!game.Cues.ContainsKey(outcome.Cue))
                        ctx.Bad.Invoke($"{at}.cue", $"no cue named '{outcome.Cue}'");
                    // Any state or emotion that the when condition reads must appear in the
                    // movable set.
                    CheckStateRefs($"{at}.when", outcome.When, " — nothing can reach this outcome");
                }
                // Cards close onto each other in declaration order, one
                // forward chain: a next must name the following card, and
                // cast/anchor/until get the same fail-fast faults the
                // outcomes have — an unvalidated until is what would
                // otherwise strand an arc at runtime.
                var cardIds = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < game.Arc.Count; i++)
                {
                    ArcCard card = game.Arc[i];
                    string at = $"arc.{i}";
                    // Duplicate card ids are reported at the later index. Cast members must be
                    // known entity ids.
                    if (!cardIds.Add(card.Id))
                        ctx.Bad.Invoke(at, $"duplicate arc card id '{card.Id}'");
                    foreach (string personaId in card.Cast)
                        ctx.Id($"{at}.cast", personaId);
                    // With cards [a, b, c], a.next "b" passes and a.next "c" fails. The last card
                    // fails on any non-empty next, because nothing follows it.
                    if (card.Next.Length > 0
                        && (i + 1 >= game.Arc.Count || game.Arc[i + 1].Id != card.Next))
                        ctx.Bad.Invoke($"{at}.next",
                            "next must name the following card (declaration order is play order)");
                    if (card.Anchor.Length > 0 && !game.Cues.ContainsKey(card.Anchor))
                        ctx.Bad.Invoke($"{at}.anchor", $"no cue named '{card.Anchor}'");
                    // An until condition that reads only fields nothing writes can never close the
                    // card.
                    CheckStateRefs($"{at}.until", card.Until, " — nothing can close this scene");
                }
                /// Every state/emotion reference in a dramatic condition
                /// must be reachable: declared or cue-directed somewhere,
                /// or it reads a constant and the trigger can never fire.
                void CheckStateRefs(string at, string source, string ending)
                {
                    // Matches calls such as state('guard', 'alert'). The key pairs the function
                    // name with the field in group 3, "state:alert", and ignores the entity in
                    // group 2, so a write to that field on any entity satisfies it. Calls with
                    // double quotes or no quotes are not matched and not checked.
                    foreach (Match m in Regex.Matches(source,
                        @"(state|emotion)\(\s*'([^']+)'\s*,\s*'([^']+)'\s*\)"))
                    {
                        string key = m.Groups[1].Value + ":" + m.Groups[3].Value;
                        if (!movable.Contains(key))
                            ctx.Bad.Invoke(at,
                                $"{m.Value} is never written by any action effect or cue direction" + ending);
                    }
                }
            }
            // Every line: its scripts, the ids it names, the cues it
            // hands off to, and the directions it gives.
            foreach ((string at, CueLine line) in lines)
                Line(ctx, at, line);
            // The independent checkers append in a fixed order after the semantic findings; none
            // of them reads the ids or verbs built above.
            findings.AddRange(CardChecks.Check(game));
            findings.AddRange(AssetLandmarks.Check(game));
            findings.AddRange(UiImageAssets.Check(game));
            findings.AddRange(Doctor.Check(game));
            return findings;

            // A texture that names a canvas must name one the stock declares.
            void CheckMaterial(string at, MaterialDef material)
            {
                // TextureSource yields null for a texture that names no canvas. A canvas name
                // containing "{{" is skipped because its final name is not yet fixed.
                string? source = Canvas.TextureSource(material.Texture);
                if (source is not null && !Templated(source) && !canvases.Contains(source))
                    ctx.Bad(at + ".texture", $"no canvas named '{source}'");
            }
            // Recurses through children so that inline materials at any depth of a prefab are
            // checked under the prefab's own id.
            void CheckMaterials(EntityDef def)
            {
                if (def.Material?.Inline is { } m)
                    CheckMaterial($"prefabs.{def.Id}.material", m);
                foreach (EntityDef child in def.Children) CheckMaterials(child);
            }
            void CheckModels(string at, IReadOnlyList<string> models)
            {
                // A model is reported only when it fails ModelId and has not been reported before
                // anywhere in this pass.
                foreach (string model in models)
                    if (!ModelId(model) && badModels.Add(model))
                        ctx.Bad(at, $"'{model}' is not a provider/model id");
            }
        }
        /// <summary>
        /// Requires at most 200 characters, a slash that is neither first nor last, and no
        /// whitespace, control characters or DEL. "p/m" passes; "/m", "p/" and "p /m" fail. Only
        /// the first slash is tested, so "p/m/" passes.
        /// </summary>
        static bool ModelId(string value)
        {
            int slash = value.IndexOf('/');
            return value.Length <= 200 && slash > 0 && slash < value.Length - 1 &&
                !value.Any(c => c <= ' ' || c == 127);
        }
        /// <summary>
        /// Any "{{" marks a value as templated. Every check skips such values because their text is
        /// substituted later.
        /// </summary>
        static bool Templated(string s) => s.Contains("{{", StringComparison.Ordinal);
        /// <summary>
        /// Checks one probed entity against the world it was spawned in, so persona, actions and
        /// goals resolve the way that prefab's stock would.
        /// </summary>
        static void Entity(Ctx ctx, World.World world, string at, Entity e)
        {
            // A mind whose persona does not resolve is reported by the persona name written on the
            // mind.
            Persona? persona = PersonaSystem.Get(world, e);
            if (e.Mind is not null && persona is null)
                ctx.Bad.Invoke($"{at}.persona", $"unknown persona '{e.Mind.Persona}'");
            // The finding is placed on the persona rather than the entity, and names the task id
            // the brain would need.
            if (persona is not null &&
                persona.Brain is { Length: > 0 } brain && !ctx.Game.Llm.HasBrain(persona.Brain))
                ctx.Bad.Invoke($"personas.{persona.Id}.brain",
                    $"unknown brain '{persona.Brain}' (no llm.tasks.{LlmTaskIds.BrainTask(persona.Brain)})");
            // Only a multi-word voice is treated as a description to match. A single-token voice
            // is never checked here.
            string voice = e.Voice.Trim();
            if (voice is { Length: > 0 } && voice.Contains(' '))
            {
                // The roster is the first TTS model when one is configured, otherwise a fixed
                // default. A description passes if any voice in that roster scores non-zero
                // against its query tags.
                string roster = ctx.Game.Llm.Tts?.Models.Count > 0
                    ? ctx.Game.Llm.Tts.Models[0] : "tts/kokoro";
                IReadOnlyList<string> tags = World.Voices.Query(voice);
                bool answered = World.Voices.Roster(roster)
                    .Any(v => World.Voices.Score(tags, v) != 0);
                if (!answered)
                    ctx.Bad.Invoke($"{at}.voice",
                        $"'{voice}' matches no voice in the {roster} roster");
            }
            // A pose is checked only when the entity has a body whose rig loads; RigOf returning
            // null means the check is skipped, not failed.
            if (e.Pose.Length > 0 && e.Body.Length > 0 &&
                RigOf(ctx, e.Body) is { } rig && rig.Clip(e.Pose) is null)
                ctx.Bad.Invoke($"{at}.pose",
                    $"'{e.Body}' carries no clip '{e.Pose}'");
            // A support anchor needs a posture from Postures and a collidable entity. The entity's
            // own collider is what the anchor requires as a surface.
            if (Anchors.IsSupport(e.Anchor))
            {
                string supportPose = e.Anchor!.Pose;
                if (!Postures.Has(supportPose))
                    ctx.Bad.Invoke($"{at}.anchor.pose",
                        $"pose '{supportPose}' is not a supported posture ({string.Join(", ", Postures.Ids)})");
                if (!e.Collidable)
                    ctx.Bad.Invoke($"{at}.collider",
                        "supported posture anchors require a collider surface");
            }
            // Facing and watch targets go through Ctx.Id, so an empty or templated target passes.
            if (e.Anchor is { } anchor)
            {
                ctx.Id($"{at}.anchor.facing", anchor.FacingTarget);
                ctx.Id($"{at}.anchor.watch", anchor.WatchTarget);
            }
            if (e.Watch is { } watch)
                ctx.Id($"{at}.watch", watch.Target);
            // Action paths use the action's id, or its verb when it has no id.
            foreach (ActionSpec action in PersonaSystem.Actions(world, e))
                Action(ctx, $"{at}.actions.{(action.Id.Length > 0 ? action.Id : action.Verb)}", action);
            // Goal paths sit under the persona id, or under the entity id when the entity has no
            // persona.
            foreach (GoalSpec goal in PersonaSystem.Goals(world, e))
                Goal(ctx, world, $"personas.{persona?.Id ?? e.Id}.goals.{goal.Id}", goal);
        }
        /// <summary>
        /// Steps are named by index. Only do and tell steps are checked; any other step kind passes
        /// untouched.
        /// </summary>
        static void Goal(Ctx ctx, World.World world, string at, GoalSpec g)
        {
            for (int i = 0; i < g.Steps.Count; i++)
            {
                string s = $"{at}.steps.{i}";
                switch (g.Steps[i])
                {
                    case DoStep d:
                        // The target is id-checked against all known ids, but the action lookup
                        // only happens when the target exists in this same probe world.
                        ctx.Id($"{s}.on", d.Target);
                        if (world.Get(d.Target) is { } actor)
                        {
                            // The step's action is matched by action id, not verb. A missing
                            // action and a reaction action are each reported at ".do".
                            ActionSpec? act = PersonaSystem.Actions(world, actor).FirstOrDefault(a => a.Id == d.Action);
                            if (act is null)
                                ctx.Bad.Invoke($"{s}.do", $"'{d.Target}' has no action '{d.Action}'");
                            else if (act.IsReaction)
                                ctx.Bad.Invoke($"{s}.do", "a reaction (on:) cannot be a goal step");
                        }
                        break;
                    case TellStep t:
                        // The addressee "actor" is exempt; every other addressee must be a known
                        // id.
                        if (t.Speech.Addressee != "actor")
                            ctx.Id($"{s}.tell", t.Speech.Addressee);
                        break;
                }
            }
        }
        /// <summary>
        /// An `on` passes when it is empty, "*", a built-in event (case-insensitive) or an authored
        /// verb. Score only matters for non-reactions, so a scored reaction is flagged.
        /// </summary>
        static void Action(Ctx ctx, string at, ActionSpec a)
        {
            if (a.On.Length > 0 && a.On != "*"
                && !EventVerbNames.Contains(a.On) && !ctx.Verbs.Contains(a.On))
                ctx.Bad.Invoke($"{at}.on",
                    $"unknown event verb '{a.On}' (not a built-in event or an authored action verb)");
            if (a.Score.Length > 0 && a.On.Length > 0)
                ctx.Bad.Invoke($"{at}.score", "a reaction (on:) is never chosen by score");
            foreach (Direction d in a.Effects) Effect(ctx, $"{at}.effects", d);
        }
        static void Effect(Ctx ctx, string at, Direction d)
        {
            // The path gains the text the direction was written as, so findings point at the exact
            // entry.
            at = $"{at}.{d.Wrote}";
            // A direction that failed to parse, or whose field is invalid for its subject kind, is
            // reported once and then skipped.
            if (d.Error is { } broken) { ctx.Bad.Invoke(at, broken); return; }
            if (Effects.DiagnoseField(d.Subject.IsWorld, d.Path) is { } field)
            { ctx.Bad.Invoke(at, field); return; }
            // Subject directions are value-checked. A role subject passes an empty subject to
            // Value, so its rig checks in Body do nothing.
            if (!d.Subject.IsWorld)
            {
                // A role subject is resolved at run time; a named subject
                // must be a known id.
                if (!d.Subject.IsRole) ctx.Id(at, d.Subject.Name);
                Value(ctx, at, d.Path, d.Args.Select(v => ScriptSource.Template(v)).ToList(),
                    d.Subject.IsRole ? "" : d.Subject.Name);
                return;
            }
            // World directions check each argument that is not templated. A cue argument must name
            // a cue, and an add argument must parse into a prefab found in Defs.
            foreach (SceneValue argument in d.Args)
            {
                string text = ScriptSource.Template(argument);
                if (Templated(text)) continue;
                if (d.Field == "cue" && text.Length > 0 && !ctx.Game.Cues.ContainsKey(text))
                    ctx.Bad.Invoke(at, $"no cue named '{text}'");
                if (d.Field == "add" && SpawnRecord.Parse(text).Prefab is { Length: > 0 } prefab
                    && !ctx.Game.Prefabs.Defs.ContainsKey(prefab))
                    ctx.Bad.Invoke(at, $"no prefab named '{prefab}'");
            }
        }
        /// The values a direction writes: ids must be known, switches
        /// must take their own words, and an emotion needs a level.
        static void Value(Ctx ctx, string at, string dotted, IReadOnlyList<string> values, string subject = "")
        {
            // Only the first segment selects the rule: "emotion.joy" and "emotion" both take the
            // emotion branch. Body runs first on every call.
            string head = dotted.Split('.')[0];
            Body(ctx, at, dotted, values, subject);
            // Emotion values are checked only when none of them is templated. A blank first value,
            // "none" or "stop" passes; anything else must be readable by Feelings.TryRead.
            // Emotions always return here and never reach the id switch below.
            if (head == "emotion" && values.Count > 0 && values.All(v => !Templated(v)))
            {
                string level = values[0].Trim();
                if (level.Length > 0
                    && !level.Equals("none", StringComparison.OrdinalIgnoreCase)
                    && !level.Equals("stop", StringComparison.OrdinalIgnoreCase)
                    && !Feelings.TryRead(values, out float _, out double _))
                    ctx.Bad.Invoke(at, "emotion needs a finite level and optional positive duration seconds");
                return;
            }
            // Each value is trimmed. Blank, templated, "none" and "stop" values are skipped for
            // every head.
            foreach (string raw in values)
            {
                string value = raw.Trim();
                if (value.Length == 0 || Templated(value)
                    || value.Equals("none", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("stop", StringComparison.OrdinalIgnoreCase))
                    continue;
                switch (head)
                {
                    case "watch":
                    case "support":
                        ctx.Id(at, value);
                        break;
                    // An integer turn value passes without an id check; any other text must be a
                    // known id.
                    case "turn":
                        if (!int.TryParse(value, out _))
                            ctx.Id(at, value);
                        break;
                    case "seek":
                        // A seek may name any known id or the word "roam".
                        ctx.Id(at, value, "roam");
                        break;
                    case "business":
                        // Business accepts on, off, true or false in any case; anything else is
                        // reported with the value received.
                        if (!value.Equals("on", StringComparison.OrdinalIgnoreCase)
                            && !value.Equals("off", StringComparison.OrdinalIgnoreCase)
                            && !value.Equals("true", StringComparison.OrdinalIgnoreCase)
                            && !value.Equals("false", StringComparison.OrdinalIgnoreCase))
                            ctx.Bad.Invoke(at, $"business takes on/off, got '{value}'");
                        break;
                    // Heads not listed here take any value.
                    case "controller":
                        if (!value.Equals("player", StringComparison.OrdinalIgnoreCase)
                            && !value.Equals("ai", StringComparison.OrdinalIgnoreCase))
                            ctx.Bad.Invoke(at, $"controller takes player/ai, got '{value}'");
                        break;
                }
            }
        }
        /// One chart line: every id it names must be real, every cue it
        /// hands off to must exist, and its scripts and directions must
        /// read.
        static void Line(Ctx ctx, string at, CueLine line)
        {
            // Each id on a line may also be one of Subject.Roles, since roles resolve at run time.
            ctx.Id(at, line.Actor, Subject.Roles);
            ctx.Script(at, line.Say);
            // Unlike an effect's add argument, a line's add accepts built-in prefabs as well as
            // defined ones.
            if (line.Add is { } add && !ctx.Game.Prefabs.Defs.ContainsKey(add.Prefab)
                && !PrefabInstancer.IsBuiltin(add.Prefab))
                ctx.Bad.Invoke(at, $"no prefab named '{add.Prefab}'");
            if (line.Add is { } spawn)
                ctx.Id(at, spawn.Support, Subject.Roles);
            ctx.Id(at, line.Remove, Subject.Roles);
            // Cut also accepts "player", shoot also accepts "wide", and follow also accepts
            // "stop", in addition to roles and known ids.
            if (line.HasCut)
                ctx.Id(at, line.Cut, Subject.Roles.Append("player").ToArray());
            if (line.HasShoot)
                ctx.Id(at, line.Shoot, Subject.Roles.Append("wide").ToArray());
            if (line.HasHandoff && !ctx.Game.Cues.ContainsKey(line.HandoffCue))
                ctx.Bad.Invoke(at, $"no handoff cue named '{line.HandoffCue}'");
            // The hold must be above zero and at most 30 seconds: 30 gives 1800 and passes, 30.5
            // gives 1830 and fails, and 0 fails.
            if (line.HasHandoff && (line.HandoffHold <= 0f || line.HandoffHold * 60f > 1800f))
                ctx.Bad.Invoke(at, "handoff hold must be between 0 and 30 seconds");
            // The label length is counted in UTF-16 characters: 1 to 80 passes.
            if (line.HasHandoff && (line.HandoffLabel.Length == 0 || line.HandoffLabel.Length > 80))
                ctx.Bad.Invoke(at, "handoff label needs 1 to 80 characters");
            ctx.Id(at, line.ArriveActor, Subject.Roles);
            ctx.Id(at, line.ArriveTarget, Subject.Roles);
            // The recovery cue is checked only when it is named.
            if (line.ArriveElse.Length > 0 && !ctx.Game.Cues.ContainsKey(line.ArriveElse))
                ctx.Bad.Invoke(at, $"no arrival recovery cue named '{line.ArriveElse}'");
            if (line.HasShot)
            {
                ctx.Id(at, line.ShotFrom, Subject.Roles);
                ctx.Id(at, line.ShotTo, Subject.Roles);
            }
            if (line.HasFollow)
            {
                string[] extra = Subject.Roles.Append("stop").ToArray();
                ctx.Id(at, line.FollowTarget, extra);
                foreach (string target in line.FollowTargets)
                    ctx.Id(at, target, extra);
            }
            // Stopping an effect needs only an instance id. Starting one with an id needs a known
            // visual effect and a host entity.
            if (line.VisualEffectStop)
            {
                if (line.VisualEffectId.Length == 0)
                    ctx.Bad.Invoke(at, "effect stop needs an instance id");
            }
            else if (line.VisualEffectId.Length > 0)
            {
                if (!ctx.Game.Vfx.ContainsKey(line.VisualEffect))
                    ctx.Bad.Invoke(at, $"no visual effect named '{line.VisualEffect}'");
                // The host is the text before the last dot: "guard.hand" gives "guard", and
                // "guard" stays "guard". A leading dot (index 0) leaves the whole string as the
                // host.
                int dot = line.VisualEffectAt.LastIndexOf('.');
                string host = dot > 0 ? line.VisualEffectAt[..dot] : line.VisualEffectAt;
                ctx.Id(at, host, Subject.Roles);
            }
            ctx.Script(at, line.CineText);
            // The actor's own sets are checked under its name. Directs without an actor are
            // world-level and reported under ".stage".
            Directions(ctx, $"{at}.{line.Actor}", line.Sets, line.Actor);
            foreach (CueDirect direct in line.Directs)
            {
                if (direct.Actor.Length == 0)
                    Directions(ctx, $"{at}.stage", direct.Sets, "", true);
                else
                {
                    ctx.Id(at, direct.Actor, Subject.Roles);
                    Directions(ctx, $"{at}.{direct.Actor}", direct.Sets, direct.Actor);
                }
            }
        }
        /// <summary>
        /// Each set first needs a field valid for the subject kind. A CEL value is skipped
        /// entirely; plain text is diagnosed as a script, and for non-world subjects it is also
        /// value-checked.
        /// </summary>
        static void Directions(Ctx ctx, string at, IEnumerable<CueSet> sets, string actor = "", bool world = false)
        {
            foreach (CueSet set in sets)
            {
                if (Effects.DiagnoseField(world, set.Field) is { } problem)
                {
                    ctx.Bad.Invoke(at, problem);
                    continue;
                }
                if (ScriptSource.TryCel(set.Value, out _)) continue;
                string text = ScriptSource.Text(set.Value);
                ctx.Script($"{at}.{set.Field}", text);
                if (!world)
                    Value(ctx, $"{at}.{set.Field}", set.Field, new[] { text }, actor);
            }
        }
        /// A direction aimed at a body must name clips, morphs, and
        /// sockets its rig carries.
        static void Body(Ctx ctx, string at, string dotted, IReadOnlyList<string> values, string subject)
        {
            // Rig checks run only for a subject with a body recorded from the probes and a rig
            // that loads; otherwise nothing is reported.
            if (subject.Length == 0 || !ctx.Bodies.TryGetValue(subject, out string? asset)) return;
            if (RigOf(ctx, asset) is not { } rig) return;
            string[] parts = dotted.Split('.');
            string head = parts[0];
            switch (head)
            {
                case "gesture":
                case "pose":
                case "doing":
                    // Gesture, pose and doing values all name clips. A clip the rig lacks is
                    // reported per value, and blank, templated, "none" and "stop" values are
                    // skipped.
                    foreach (string raw in values)
                    {
                        string clip = raw.Trim();
                        if (clip.Length == 0 || Templated(clip)
                            || clip.Equals("none", StringComparison.OrdinalIgnoreCase)
                            || clip.Equals("stop", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (rig.Clip(clip) is null)
                            ctx.Bad.Invoke(at, $"'{asset}' carries no clip '{clip}' for {head}; the body will hold idle");
                    }
                    break;
                case "emotion":
                    // Only emotion names listed in Rigs.Emotions are checked against the mesh's
                    // morphs; other second segments pass.
                    if (parts.Length > 1 && Array.IndexOf(Rigs.Emotions, parts[1]) >= 0
                        && rig.Mesh.Morph(parts[1]) is null)
                        ctx.Bad.Invoke(at, $"'{asset}' carries no morph '{parts[1]}'; the face will not show it");
                    break;
                case "attach":
                    // A single value is split on spaces, while several values are used as given.
                    // In both cases the second word is the socket, so "cup hand_r" checks
                    // "hand_r".
                    string[] words = values.Count == 1
                        ? values[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        : values.ToArray();
                    if (words.Length >= 2)
                    {
                        string socket = words[1].Trim();
                        // A socket passes if the rig declares it or if a probed rig point of that
                        // name exists.
                        if (socket.Length > 0 && !Templated(socket) && rig.Socket(socket) is null
                            && Rigs.Point(Rigs.Probe(rig), socket) is null)
                            ctx.Bad.Invoke(at, $"'{asset}' carries no socket '{socket}'");
                    }
                    break;
            }
        }
        static Rigged? RigOf(Ctx ctx, string asset)
        {
            // A missing model loader, a null model or a SceneException all yield null, which makes
            // every caller skip its rig check.
            try { return ctx.Game.Prefabs.Models?.Invoke(asset)?.Rig; }
            catch (SceneException) { return null; }
        }
        /// Ids the chart may finally name: the prefabs, their stock, and
        /// everything a cue mints. Seeded before any cue is consulted.
        sealed class Ctx
        {
            /// <summary>
            /// Holds the lookups built by Check and the sink for findings. The id and verb sets are
            /// the same instances Check filled, not copies.
            /// </summary>
            public Ctx(GameManifest game, HashSet<string> ids, HashSet<string> verbs,
                World.World world, Action<string, string> bad)
            { Game = game; Ids = ids; Verbs = verbs; World = world; Bad = bad; }
            public GameManifest Game { get; }
            public HashSet<string> Ids { get; }
            public HashSet<string> Verbs { get; }
            public World.World World { get; }
            public Action<string, string> Bad { get; }
            /// The body asset each probed entity wears, by entity id.
            public Dictionary<string, string> Bodies { get; } = new(StringComparer.Ordinal);
            public void Script(string at, string script)
            {
                // Scripts are diagnosed against the empty world passed in, not a probe, so a
                // diagnosis cannot depend on any prefab's stock.
                if (global::World.Scripting.Diagnose(World, script) is { } problem) Bad.Invoke(at, problem);
            }
            public void Id(string at, string value, params string[] extra)
            {
                // Empty or templated values always pass. Known ids are compared ordinally, and
                // extras must match exactly.
                if (value.Length == 0 || Templated(value)) return;
                if (!Ids.Contains(value) && !extra.Contains(value))
                    Bad.Invoke(at, $"unknown entity id '{value}'");
            }
        }
    }

    /// Every "every game checks" authoring shape the generic schema and
    /// semantic walks cannot answer. These rules are deliberately
    /// cartridge-independent: a stock name is a convention any author
    /// could trip, not a fact about one pack. Findings carry no file.
    static class CardChecks
    {
        /// The readable shape of an ask: a short field the model returns
        /// only `{"value": …}` for. Longer asks ask two things at once
        /// and stop separating true from false.
        const int AskWordCeiling = 20;
        /// <summary>
        /// Captures the quoted text of sense("…") or sense.name('…') calls written inline. For
        /// example, sense("the door is open") yields "the door is open".
        /// </summary>
        static readonly Regex DirectAsk =
            new Regex(@"sense(?:\.\w+)?\s*\(\s*[""']([^""']+)[""']", RegexOptions.Compiled);

        /// <summary>
        /// Works persona by persona: declared senses first, then inline asks in the prompt and when
        /// conditions, then listener rules on each when.
        /// </summary>
        public static List<LintFinding> Check(GameManifest game)
        {
            var findings = new List<LintFinding>();
            foreach ((string personaId, Persona persona) in game.Personas)
            {
                string at = $"personas.{personaId}";
                var wordings = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach ((string name, SenseAsk sense) in persona.Senses)
                {
                    if (name == "seq")
                        findings.Add(new LintFinding("", $"{at}.senses.seq",
                            "'seq' is the engine's judged-line read (sense.seq); name the sense something else", 0));
                    // The first sense declared with a given wording keeps the entry, so a later
                    // duplicate wording points back to the first name.
                    if (!wordings.ContainsKey(Normalize(sense.Ask)))
                        wordings[Normalize(sense.Ask)] = name;
                    Ask(findings, $"{at}.senses.{name}", sense.Ask);
                }
                var walked = new List<(string Site, string Text)>
                {
                    ($"{at}.prompt", persona.Prompt),
                };
                for (int i = 0; i < persona.Whens.Count; i++)
                    walked.Add(($"{at}.whens.{i}", persona.Whens[i].Cond));
                // Inline asks are held to the same word and circularity rules. An inline ask whose
                // wording matches a declared sense also gets a finding pointing at that sense.
                foreach ((string site, string text) in walked)
                    foreach (Match m in DirectAsk.Matches(text))
                    {
                        string ask = m.Groups[1].Value;
                        Ask(findings, site, ask);
                        if (wordings.TryGetValue(Normalize(ask), out string? name))
                            findings.Add(new LintFinding("", site,
                                $"this ask is declared as sense '{name}'; read sense.{name} instead", 0));
                    }
                for (int i = 0; i < persona.Whens.Count; i++)
                    When(findings, $"{at}.whens.{i}", persona.Whens[i]);
            }
            return findings;
        }
        /// <summary>
        /// Two asks are the same after trimming and lower-casing: "  Is He Armed " matches "is he
        /// armed".
        /// </summary>
        static string Normalize(string ask) => ask.Trim().ToLowerInvariant();
        static void Ask(List<LintFinding> findings, string site, string ask)
        {
            // A null separator splits on any whitespace. Twenty words pass and twenty-one are
            // reported with the count.
            int words = ask.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            if (words > AskWordCeiling)
                findings.Add(new LintFinding("", site,
                    $"sense ask is {words} words; ask one proposition of about fifteen words and compose the condition in CEL", 0));
            string lower = ask.ToLowerInvariant();
            // Substring tests catch word forms such as persuade, persuaded and convincing, in any
            // case.
            if (lower.Contains("persuad") || lower.Contains("convinc"))
                findings.Add(new LintFinding("", site,
                    "circular sense ask: name the observable behavior, not the response it should cause", 0));
        }
        static void When(List<LintFinding> findings, string at, WhenSpec when)
        {
            // Only space characters are removed before matching, so "cause.actor != actor" and
            // "cause.actor!=actor" read alike.
            string cond = when.Cond.Replace(" ", "");
            bool excludes = cond.Contains("cause.actor!=actor") || cond.Contains("actor!=cause.actor");
            bool attributes = false;
            foreach (Direction d in when.Effects)
                foreach (SceneValue argument in d.Args)
                {
                    // Only CEL arguments are inspected; plain-text arguments cannot attribute a
                    // cause or write an unclamped state.
                    if (!ScriptSource.TryCel(argument, out string? cel) || cel is null) continue;
                    if (cel.Contains("cause.actor")) attributes = true;
                    if (d.Field == "state" && d.Sub is { Length: > 0 } name && Unclamped(cel, name))
                        findings.Add(new LintFinding("", $"{at}.effects.{d.Wrote}",
                            $"state.{name} accumulates without bound; clamp the write with min, max, or clamp", 0));
                }
            // If any effect refers to cause.actor but the condition lacks the owner exclusion in
            // either order, one finding goes on the when.
            if (attributes && !excludes)
                findings.Add(new LintFinding("", at,
                    "a listener that attributes its cause excludes its owner; add cause.actor != actor to the condition", 0));
            // A listener closes over its OWNER's own line, and that line
            // was never judged where it was spoken: a judged sense there
            // would be one committed on a world that has moved. The
            // reaction model is all-local — owner state deltas and
            // incoming events; durable change is recorded from what a
            // persona already does under its own motives.
            if ((cond.Contains("cause.actor==actor") || cond.Contains("actor==cause.actor")) && cond.Contains("sense."))
                findings.Add(new LintFinding("", at,
                    "a listener cannot read senses about its owner's own line; a mind judges only the line it answers, so write the owner's own act from its action or from state it set when it spoke", 0));
        }
        /// <summary>
        /// True when the CEL mentions state.&lt;name&gt;, has no min(, max( or clamp( anywhere, and
        /// places + or - right beside the reference once spaces are removed. "state.anger + 1" is
        /// flagged, "min(state.anger + 1, 10)" is not, and "state.anger * 2" is not.
        /// </summary>
        static bool Unclamped(string cel, string name)
        {
            string escaped = $@"state\.{Regex.Escape(name)}\b";
            if (!Regex.IsMatch(cel, $@"\b{escaped}")) return false;
            if (cel.Contains("min(") || cel.Contains("max(") || cel.Contains("clamp(")) return false;
            string compact = cel.Replace(" ", "");
            return Regex.IsMatch(compact, $@"{escaped}[+\-]")
                || Regex.IsMatch(compact, $@"[+\-]{escaped}");
        }
    }

    /// Authored asset landmarks make nominally valid models unusable:
    /// named nodes duplicate, roomless bounds are invisible to scene
    /// composition, unsupported support postures reach no renderer, and
    /// heldable grips can pierce a hand or be picked from meters away.
    static class AssetLandmarks
    {
        /// <summary>
        /// Without a model loader there is nothing to inspect. Each distinct model asset is loaded
        /// once; assets that throw SceneException or load as null are skipped silently.
        /// </summary>
        public static List<LintFinding> Check(GameManifest game)
        {
            var findings = new List<LintFinding>();
            if (game.Prefabs.Models is null) return findings;
            foreach (string asset in Assets(game))
            {
                GltfModel? model;
                try { model = game.Prefabs.Models(asset); }
                catch (SceneException) { continue; }
                if (model is null) continue;
                LandmarkSet set = LandmarkSet.Read(model);
                // Each duplicated landmark name is reported once per asset.
                foreach (string name in set.Duplicates())
                    findings.Add(new LintFinding("", $"assets.{asset}",
                        $"'{asset}' states landmark '{name}' more than once; a play naming it cannot be resolved to one node", 0));
                Standards(asset, model, set, findings);
            }
            return findings;
        }
        static void Standards(string asset, GltfModel model, LandmarkSet set,
            List<LintFinding> findings)
        {
            // The standards apply only to assets that carry walk, seat or grip landmarks; any
            // other model is left alone.
            bool room = set.Of(LandmarkKind.Walk).Count > 0;
            bool furniture = set.Of(LandmarkKind.Seat).Count > 0;
            bool pickupable = set.Of(LandmarkKind.Grip).Count > 0;
            if (!room && !furniture && !pickupable) return;
            string at = $"assets.{asset}";
            if (model.RootCount != 1)
                findings.Add(new LintFinding("", at,
                    $"'{asset}' has {model.RootCount} root nodes; room, furniture, and pickupable assets need one root", 0));
            if (!model.RootExtras.ContainsKey("desc"))
                findings.Add(new LintFinding("", at,
                    $"'{asset}' needs extras.desc on its root", 0));
            // A room needs at least one collider landmark. Every walk and collider landmark also
            // needs mesh bounds.
            if (room && set.Of(LandmarkKind.Collider).Count == 0)
                findings.Add(new LintFinding("", at,
                    $"room asset '{asset}' needs col_* boundaries around its walk_* floor", 0));
            foreach (Landmark landmark in set.Of(LandmarkKind.Walk))
                if (landmark.Bounds is null)
                    findings.Add(new LintFinding("", at,
                        $"'{landmark.Node}' needs a floor mesh whose bounds define walkable space", 0));
            foreach (Landmark landmark in set.Of(LandmarkKind.Collider))
                if (landmark.Bounds is null)
                    findings.Add(new LintFinding("", at,
                        $"'{landmark.Node}' needs a boundary mesh whose bounds block movement", 0));
            foreach (Landmark landmark in set.Of(LandmarkKind.Seat))
            {
                // A seat without a pose text is treated as "seated", which must itself be a
                // supported posture.
                string pose = landmark.Text("pose", "seated");
                if (!Postures.Has(pose))
                    findings.Add(new LintFinding("", at,
                        $"'{landmark.Node}' asks for unsupported posture '{pose}'", 0));
                if (landmark.Bounds is null)
                    findings.Add(new LintFinding("", at,
                        $"'{landmark.Node}' needs a support mesh; its top face carries the body", 0));
            }
            if (!pickupable) return;
            // Pickupables need exactly one grip, and their largest visual extent on any axis must
            // be at most 0.5 m.
            if (set.Of(LandmarkKind.Grip).Count != 1)
                findings.Add(new LintFinding("", at,
                    $"pickupable asset '{asset}' needs exactly one grip node", 0));
            if (VisualBounds(model) is { } visual)
            {
                Vec3 extent = visual.Max - visual.Min;
                if (Math.Max(extent.X, Math.Max(extent.Y, extent.Z)) > 0.5)
                    findings.Add(new LintFinding("", at,
                        $"pickupable asset '{asset}' is larger than 0.5 m", 0));
            }
        }
        /// <summary>
        /// Unions the bounds of renderable parts that have vertices. The first part seeds min and
        /// max so that the origin is not pulled in; null when no part qualifies, which skips the
        /// size check.
        /// </summary>
        static Bounds3? VisualBounds(GltfModel model)
        {
            bool found = false;
            Vec3 min = Vec3.Zero, max = Vec3.Zero;
            foreach (GltfPart part in model.Parts)
            {
                if (!Landmarks.IsRenderable(part.Name) || part.Mesh.Vertices.Count == 0) continue;
                Bounds3 b = part.Mesh.Bounds;
                min = found ? Vec3.Min(min, b.Min) : b.Min;
                max = found ? Vec3.Max(max, b.Max) : b.Max;
                found = true;
            }
            return found ? new Bounds3(min, max) : null;
        }
        static IEnumerable<string> Assets(GameManifest game)
        {
            // An ordinal sorted set gives one entry per asset, however many prefabs use it, and
            // keeps findings in name order.
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (EntityDef definition in game.Prefabs.Defs.Values) Walk(definition, names);
            return names;
        }
        static void Walk(EntityDef def, SortedSet<string> names)
        {
            string model = SceneCompiler.ModelAsset(def.Geometry);
            if (model.Length > 0) names.Add(model);
            foreach (EntityDef child in def.Children) Walk(child, names);
        }
    }

    /// A portrait or wordmark section must name an actual decodable
    /// asset, not merely nonblank text.
    static class UiImageAssets
    {
        /// <summary>
        /// Nothing is checked when imported assets are unavailable. Otherwise every portrait in the
        /// prefab tree and a non-empty wordmark are checked.
        /// </summary>
        public static List<LintFinding> Check(GameManifest game)
        {
            var findings = new List<LintFinding>();
            if (!game.Imported.Available) return findings;
            foreach (EntityDef definition in game.Prefabs.Defs.Values) Walk(game, definition, findings);
            if (game.Ui.Wordmark.Length > 0)
                CheckPattern(game, "ui.wordmark", game.Ui.Wordmark, findings);
            return findings;
        }
        static void Walk(GameManifest game, EntityDef def, List<LintFinding> findings)
        {
            string portrait = PortraitAssets.From(def);
            if (portrait.Length > 0)
                CheckPattern(game, $"prefabs.{def.Id}.portrait", portrait, findings);
            foreach (EntityDef child in def.Children) Walk(game, child, findings);
        }
        static void CheckPattern(
            GameManifest game, string path, string pattern, List<LintFinding> findings)
        {
            // A pattern can expand to several candidate names. Only the required one must exist;
            // other missing candidates are silent, but any candidate that opens must decode.
            string required = PortraitAssets.Required(pattern);
            foreach (string name in PortraitAssets.Names(pattern))
            {
                Stream? stream;
                // Open failures of the listed exception types are reported and that candidate is
                // skipped; other exception types propagate.
                try { stream = game.Imported.Open(name); }
                catch (Exception ex) when (
                    ex is IOException or ArgumentException or InvalidOperationException or SceneException)
                {
                    Bad(findings, path, $"image asset '{name}' cannot be read: {ex.Message}");
                    continue;
                }
                if (stream is null)
                {
                    if (name == required) Bad(findings, path, $"image asset '{name}' is missing");
                    continue;
                }
                // The stream is disposed after decoding whether or not decoding throws.
                using (stream)
                {
                    try { UiImageDecoder.Read(stream); }
                    catch (Exception ex) when (
                        ex is IOException or ArgumentException or InvalidOperationException)
                    { Bad(findings, path, $"image asset '{name}' is not a readable image: {ex.Message}"); }
                }
            }
        }
        static void Bad(List<LintFinding> findings, string path, string message) =>
            findings.Add(new LintFinding("", path, message, 0));
    }

    /// Plays the boot cue to rest, then walks the stage from the player's
    /// start: the stage must have a nav grid, the player must stand free,
    /// and every free seat must be reachable.
    static class Doctor
    {
        /// A pack that never boots, or whose stage is roomless, has no
        /// authored space to cross — the findings that matter are above.
        public static List<LintFinding> Check(GameManifest game)
        {
            // The checks stop at the first failure that makes the rest meaningless: no boot cue,
            // no player, an empty grid or a boxed-in start.
            var findings = new List<LintFinding>();
            if (!game.Cues.TryGetValue(game.Boot, out CueScript? boot)) return findings;
            var world = new World.World
            { Prefabs = game.Prefabs, Programs = game.Programs, Personas = game.Personas };
            var journal = new EventLog();
            // The boot cue is ticked with a one-hour step until it reports done or 10000 ticks
            // pass, so waits and timed lines in the boot cue finish quickly.
            var director = new Director(boot, null, null, null);
            for (int i = 0; i < 10000 && !director.Done; i++)
                director.Tick(world, journal, 3600f, null);
            if (world.Player is not { } player) return findings;
            // The grid is built at the player's height with the game's cell size, so only floor at
            // that level counts.
            Grid grid = Grid.Build(world, game.Grid.Cell, player.Position.Y);
            if (!grid.Any) { findings.Add(new LintFinding("", "stage",
                "no collidable stage: the nav grid is empty and nobody can move", 0)); return findings; }
            // Start cells are the free cells in the 3x3 block around the player's cell, the
            // player's own cell included.
            var starts = FreeAround(grid, grid.CellOf(world.WorldPosition(player))).ToList();
            if (starts.Count == 0)
            { findings.Add(new LintFinding("", "stage.player",
                "the player starts inside scenery: no free nav cell within a step", 0)); return findings; }
            var reachable = Flood(grid, starts);
            // The reach is 0.5 m in cells, rounded up: a 0.25 cell gives 2 and a 0.3 cell gives 2.
            // The approach cell must lie within reach + 1 cells (Chebyshev distance) of the seat's
            // cell.
            var reach = (int)Math.Ceiling(0.5 / grid.Cell);
            foreach (Entity seat in world.Entities)
            {
                // Hidden entities, entities without a support anchor, and seats some entity
                // already has as its support target are skipped.
                if (seat.Hidden || !Anchors.IsSupport(seat.Anchor)
                    || world.Entities.Any(o => o.Support?.Target == seat.Id)) continue;
                // The approach cell must be reachable and within reach of
                // the seat's own cell.
                (int, int) goal = grid.Nearest(Anchors.ApproachPosition(world, seat, player.Position.Y));
                (int, int) c = grid.CellOf(world.WorldPosition(seat));
                // A seat is reported when its approach cell is unreachable from the start or lies
                // too far from the seat.
                if (!reachable.Contains(goal)
                    || Math.Max(Math.Abs(goal.Item1 - c.Item1), Math.Abs(goal.Item2 - c.Item2)) > reach + 1)
                    findings.Add(new LintFinding("", $"stage.{seat.Id}",
                        $"seat '{seat.Id}' cannot be approached from the player's start; the cell a sitter would walk to is boxed in or its room is severed", 0));
            }
            return findings;
        }
        /// <summary>
        /// Only free cells are returned, so a player on a blocked cell can still start from a free
        /// neighbour.
        /// </summary>
        static List<(int X, int Z)> FreeAround(Grid grid, (int X, int Z) cell)
        {
            var start = new List<(int, int)>();
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (grid.Free(cell.X + dx, cell.Z + dz)) start.Add((cell.X + dx, cell.Z + dz));
            return start;
        }
        /// The cells a person standing in one of the seeds walks to — the
        /// same eight-neighbour rule the mover itself uses.
        static HashSet<(int, int)> Flood(Grid grid, List<(int X, int Z)> seeds)
        {
            // Breadth-first fill: seeds count as reached, and each step to any of the eight
            // neighbours must pass grid.CanStep from the current cell. The set of visited cells is
            // the reachable area.
            var seen = new HashSet<(int, int)>(seeds);
            var frontier = new Queue<(int, int)>(seeds);
            while (frontier.Count > 0)
            {
                (int x, int z) = frontier.Dequeue();
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        if (seen.Contains((x + dx, z + dz)) || !grid.CanStep(x, z, dx, dz)) continue;
                        seen.Add((x + dx, z + dz));
                        frontier.Enqueue((x + dx, z + dz));
                    }
            }
            return seen;
        }
    }
}
