using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SceneMaker;
using TalkyLlm;
using World;

namespace GameRunner;

/// <summary>
/// The NPC-dialogue flow. Typed lines go to the TARGET NPC: it may answer AND it may act,
/// which is a <see cref="DialogueSession.DraftResponseAsync"/> -> <see cref="DialogueSession.DecideAsync"/>
/// chain. The two model calls are separable -- the host may run DecideAsync after its typing
/// animation -- and <see cref="DialogueSession.RespondAsync"/> is the convenience that runs them
/// back to back.
///
/// Engine-agnostic: given a World and a model factory, all logic is testable headlessly; the
/// visual layer just types out what these methods produce.
/// </summary>
public sealed class DialogueSession
{
    private readonly Func<string, ITalkyDialogue> _dialogue;
    private readonly Func<string, ITalkyDialogue> _decision;
    private readonly Func<string, ITalkyDialogue>? _sense;
    private readonly World.World _world;
    private readonly EventLog _events;
    private readonly Overhear _overhear;
    private readonly IReadOnlyDictionary<string, ActionSpec> _builtins;
    private readonly LlmConfig? _llm;

    /// <summary>
    /// Reports a problem to the player, e.g. a sense turn whose asks stayed unanswered after
    /// repair. No-op if unregistered.
    /// </summary>
    public Action<string>? Notice;

    /// <summary>
    /// Uses the one dialogue factory for both the dialog and decision phases, and runs no sense
    /// model.
    /// </summary>
    public DialogueSession(
        World.World world,
        Func<string, ITalkyDialogue> dialogue,
        Overhear? overhear = null,
        EventLog? events = null,
        IReadOnlyDictionary<string, ActionSpec>? builtins = null,
        LlmConfig? llm = null)
        : this(world, dialogue, dialogue, overhear, events, builtins, llm, null) {}

    public DialogueSession(
        World.World world,
        Func<string, ITalkyDialogue> dialogue,
        Func<string, ITalkyDialogue> decision,
        Overhear? overhear = null,
        EventLog? events = null,
        IReadOnlyDictionary<string, ActionSpec>? builtins = null,
        LlmConfig? llm = null,
        Func<string, ITalkyDialogue>? sense = null)
    {
        _dialogue = dialogue;
        _decision = decision;
        _sense = sense;
        _world = world;
        _events = events ?? new EventLog();
        // With no policy given, an event is heard by whoever Perception.Earshot finds within 12 of
        // the speaker.
        _overhear = overhear ?? new Overhear((w, s, l) => Perception.Earshot(w, s, l, 12d));
        _builtins = builtins ?? new Dictionary<string, ActionSpec>();
        _llm = llm;
    }

    /// <summary>The game's memory: every say/touch/walk/arrive that ever happened.</summary>
    public EventLog Events => _events;

    /// <summary>rendered content per (speaker, phase): a request that re-renders identically carries
    /// the cached flag; an edited transcript is a miss</summary>
    private readonly Dictionary<string, string> _rendered = new(StringComparer.Ordinal);

    /// <summary>
    /// Shared, never mutated: committed when a persona has rules but no asks, so the turn still
    /// records a sense event.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SceneValue> EmptyReadings = new Dictionary<string, SceneValue>();

    /// <summary>
    /// Falls back to the id "player" when the world has no player entity, so recording and
    /// CanTalkTo still work.
    /// </summary>
    private string PlayerId => _world.Player?.Id ?? "player";

    public bool CanTalkTo(Entity e)
    {
        // Anyone with a mind, except yourself, can be addressed. Builders and bushes can't.
        return e.Mind != null && e.Id != PlayerId;
    }

    /// <summary>
    /// Record what the player said to an NPC -- with the overhear policy stamped on it. `heard` is
    /// the audience callers already resolved; without it the overhear policy decides.
    /// </summary>
    public WorldEvent RememberUser(string targetId, string line, IReadOnlyCollection<string>? heard = null)
    {
        var h = heard ?? _overhear(_world, PlayerId, targetId);
        return _events.Add(PlayerId, "Say", EventRoles.Object(targetId), line, h);
    }

    /// <summary>
    /// Phase 1: draft the TARGET NPC's reply to the incoming event. With `update` set, the reply
    /// streams: the callback receives the cumulative text.
    /// </summary>
    public async Task<DialogueDraft> DraftResponseAsync(World.World world, Entity target, WorldEvent incoming,
        CancellationToken ct = default, Action<string>? update = null)
        => await DraftAsync(world, target, incoming, ct, update, "", "").ConfigureAwait(false);

    /// <summary>A reaction turn's draft, with the addressee and direction frames of the turn.</summary>
    public async Task<DialogueDraft> DraftReactionAsync(World.World world, Entity target, WorldEvent cause,
        CancellationToken ct = default, Action<string>? update = null, string addressee = "", string direction = "")
        => await DraftAsync(world, target, cause, ct, update, addressee, direction).ConfigureAwait(false);

    private async Task<DialogueDraft> DraftAsync(World.World world, Entity target, WorldEvent cause,
        CancellationToken ct, Action<string>? update, string addressee = "", string direction = "")
    {
        // A target without a persona uses the empty brain name, which still selects a model and
        // instructions.
        var brain = PersonaSystem.Get(world, target)?.Brain ?? "";
        // The sense turn runs FIRST, so this very turn's dialog/decision are authored with what the
        // brain just saw.
        await SenseAsync(world, target, cause, brain, ct).ConfigureAwait(false);
        // The context is built after the sense commit, so the prompt already includes this turn's
        // readings.
        var ctx = Context(world, target, cause, addressee, direction);
        var dialogPrompt = NpcPromptRenderer.RenderDialogChat(ctx, Instructions(brain, NpcPhase.Dialog));
        var d = _dialogue(brain);
        var req = Cache(target.Id, NpcPhase.Dialog, dialogPrompt);
        // Streams only when a callback is given and the model supports it; otherwise the reply
        // arrives whole.
        var raw = update != null && d is ITalkyStreamingDialogue s
            ? await s.RespondStreamingAsync(req, (text, _) => { update(text); return Task.CompletedTask; }, ct).ConfigureAwait(false)
            : await d.RespondAsync(req, ct).ConfigureAwait(false);
        var dialog = NpcReaction.ParseDialog(raw);
        // The decision prompt embeds the parsed dialog, so the decision is authored against
        // exactly the line drafted here.
        var decisionPrompt = NpcPromptRenderer.RenderDecisionChat(ctx, dialog, Instructions(brain, NpcPhase.Decision));
        return new DialogueDraft(target.Id, brain, cause.Seq, dialog, ctx, dialogPrompt, decisionPrompt);
    }

    /// <summary>runs the target's authored sense turn and commits the readings as a world event
    /// before anything else this turn authors. A group whose reply misses asks is asked once more for
    /// only the missing ones; asks still unanswered after that repair commit nothing and are reported
    /// through <see cref="Notice"/>. A failed model call commits nothing.</summary>
    private async Task SenseAsync(World.World world, Entity target, WorldEvent cause, string brain, CancellationToken ct)
    {
        var persona = PersonaSystem.Get(world, target);
        if (persona == null) return;
        var asks = world.Programs.Sense(persona.Id).Asks;
        // Only when there are neither asks NOR rules is there nothing to run.
        if (asks.Count == 0 && persona.Whens.Count == 0) return;
        // Nothing to ask: commit the empty readings without a model call.
        if (asks.Count == 0)
        {
            Senses.Commit(world, _events, target, EmptyReadings, Effects.CauseFields(cause));
            return;
        }
        // Without a sense model the asks are skipped entirely and nothing is committed, unlike the
        // empty-asks case.
        if (_sense == null) return;
        // An empty actor means no speaker, so the overhear policy is asked about the target alone.
        var speaker = cause.Actor.Length == 0 ? null : cause.Actor;
        var sctx = NpcTurn.Transcript(world, target, _events, new[] { cause }, 0, _overhear(world, target.Id, speaker));
        var sprompt = Instructions(brain, NpcPhase.Sense);
        var model = _sense(brain);
        try
        {
            var all = new Dictionary<string, SceneValue>(StringComparer.Ordinal);
            // Each scope is asked in its own call; readings from all groups collect in one map and
            // commit together.
            foreach (var group in asks.GroupBy(x => x.Type.Scope))
            {
                var groupAsks = group.ToArray();
                IReadOnlyList<string> missing;
                var raw = await model.RespondAsync(NpcPromptRenderer.RenderSenseChat(sctx, groupAsks, sprompt), ct).ConfigureAwait(false);
                foreach (var kv in Senses.ParsePartial(raw, groupAsks, id => Senses.Who(world, id), out missing))
                    all[kv.Key] = kv.Value;
                // one in-turn repair of a malformed reply: ask only what is missing
                if (missing.Count > 0)
                {
                    // Replies are matched to asks by key, so only keys the parse reported missing
                    // are re-asked.
                    var missingKeys = missing.ToHashSet(StringComparer.Ordinal);
                    var remaining = groupAsks.Where(x => missingKeys.Contains(x.Key)).ToArray();
                    raw = await model.RespondAsync(NpcPromptRenderer.RenderSenseChat(sctx, remaining, sprompt), ct).ConfigureAwait(false);
                    foreach (var kv in Senses.ParsePartial(raw, remaining, id => Senses.Who(world, id), out missing))
                        all[kv.Key] = kv.Value;
                }
                // One group still missing asks after repair aborts the whole turn: readings from
                // earlier groups are dropped, not committed.
                if (missing.Count > 0)
                {
                    // The count is against all asks of the turn, e.g. "2 of 5" when one group of 3
                    // left 2 unanswered.
                    Notice?.Invoke($"{target.Id} read nothing: the classifier left {missing.Count} of {asks.Count} asks unanswered after repair ({string.Join("; ", missing)})");
                    return;
                }
            }
            Senses.Commit(world, _events, target, all, Effects.CauseFields(cause));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // a sense call that failed outright commits no event -- the brain reads as it did before
            // the turn existed.
        }
    }

    /// <summary>
    /// Phase 2: decide its actions, given its draft -- one call on the decision model.
    /// </summary>
    public async Task<NpcReaction> DecideAsync(DialogueDraft draft, CancellationToken ct = default)
    {
        var d = _decision(draft.Brain);
        // Shares the per-(speaker, phase) cache with DraftAsync, so an unchanged system prompt is
        // flagged cached.
        var reply = await d.RespondAsync(Cache(draft.Target, NpcPhase.Decision, draft.DecisionPrompt), ct).ConfigureAwait(false);
        return NpcReaction.ParseDecision(reply, draft.Dialog);
    }

    /// <summary>
    /// Package a reaction with the action list it was drafted against, for the host to commit at
    /// its own moment (CommitReaction).
    /// </summary>
    public DialogueReply Reply(DialogueDraft draft, NpcReaction reaction)
        => new(reaction, draft.Context.Candidates);

    /// <summary>
    /// Reconcile a draft with the world it was authored against: null when the cause is not in the
    /// log, the target is gone or mindless, the brain changed, or the prompts no longer render
    /// identically (stale -- regenerate); otherwise a copy carrying the freshly built context.
    /// </summary>
    public DialogueDraft? Refresh(World.World world, DialogueDraft draft)
    {
        // The draft stores the cause as an index into the event log, so an index outside it cannot
        // be resolved.
        if (draft.Cause < 0 || draft.Cause >= _events.Events.Count) return null;
        var entity = world.Get(draft.Target);
        if (entity == null || entity.Mind == null) return null;
        var brain = PersonaSystem.Get(world, entity)?.Brain ?? "";
        // Brain names compare case-insensitively, so a change of case alone does not stale a
        // draft.
        if (!string.Equals(brain, draft.Brain, StringComparison.OrdinalIgnoreCase)) return null;
        var cause = _events.Events[draft.Cause];
        var ctx = Context(world, entity, cause, draft.Context.Addressee, draft.Context.Direction);
        var dialogPrompt = NpcPromptRenderer.RenderDialogChat(ctx, Instructions(draft.Brain, NpcPhase.Dialog));
        var decisionPrompt = NpcPromptRenderer.RenderDecisionChat(ctx, draft.Dialog, Instructions(draft.Brain, NpcPhase.Decision));
        // Any difference in role or content of either prompt means the world moved since drafting,
        // so the caller regenerates.
        return Same(dialogPrompt, draft.DialogPrompt) && Same(decisionPrompt, draft.DecisionPrompt)
            ? new DialogueDraft(draft.Target, draft.Brain, draft.Cause, draft.Dialog, ctx, dialogPrompt, decisionPrompt)
            : null;
    }

    private NpcTurnContext Context(World.World world, Entity target, WorldEvent cause, string addressee = "", string direction = "")
    {
        var speaker = cause.Actor.Length == 0 ? null : cause.Actor;
        return NpcTurn.Build(world, target, _events, new[] { cause }, 0, _builtins,
            _overhear(world, target.Id, speaker), addressee, direction);
    }

    private string Instructions(string brain, NpcPhase phase)
        => _llm?.Brain(brain, phase).Instructions ?? "";

    private IReadOnlyList<TalkyMessage> Cache(string speakerId, NpcPhase phase, IReadOnlyList<TalkyMessage> msgs)
    {
        // The NUL separator keeps phase and speaker id from running together into a colliding key.
        var key = phase + "\0" + speakerId;
        // Only the first message's content is compared; it is taken as the system prompt and any
        // second message is not tracked.
        var unchanged = _rendered.TryGetValue(key, out var previous) && previous == msgs[0].Content;
        // Stored even on a miss, so the next identical render counts as unchanged.
        _rendered[key] = msgs[0].Content;
        // Assumes at least two messages and forwards only the first two.
        return [msgs[0].Cached(unchanged), msgs[1]];
    }

    /// <summary>
    /// Pure text identity of two prompts: same count, and every message with the same role and content.
    /// </summary>
    private static bool Same(IReadOnlyList<TalkyMessage> a, IReadOnlyList<TalkyMessage> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i].Role != b[i].Role || a[i].Content != b[i].Content) return false;
        return true;
    }

    /// <summary>Draft and decide back to back, packaged as a reply.</summary>
    public async Task<DialogueReply> RespondAsync(World.World world, Entity target, WorldEvent incoming, CancellationToken ct = default)
    {
        var draft = await DraftResponseAsync(world, target, incoming, ct).ConfigureAwait(false);
        var reaction = await DecideAsync(draft, ct).ConfigureAwait(false);
        return Reply(draft, reaction);
    }

    /// <summary>Record an action the player performed, observed by whoever the action's rules say.</summary>
    public WorldEvent RememberPlayerAction(ActionSpec spec, string verb, string targetId, string? objectId = null, string value = "")
    {
        // Throws when the player is missing, since observers are computed from the player entity.
        var player = _world.Get(PlayerId) ?? throw new InvalidOperationException("Missing player.");
        var target = EventRoles.TargetObject(targetId, objectId);
        return _events.Add(PlayerId, verb, target, value, ActionEvents.Observers(_world, player, spec, target));
    }

    /// <summary>Performs an action through the same path as a chosen option.</summary>
    public WorldEvent PerformAction(Entity actor, ActionSpec spec, Entity obj)
        => ActionExec.Perform(_world, _events, actor, spec, obj);

    /// <summary>The game's log rendered for a dialogue history list: "Aldric -> you: ...",
    /// thoughts, and other verbs; internal events and moves are left out.</summary>
    public IReadOnlyList<(string Text, bool Speech)> History()
    {
        var lines = new List<(string Text, bool Speech)>();
        foreach (var e in _events.Events)
        {
            // Moves are dropped here, though other verbs still render with the generic form below.
            if (EventVerbs.IsInternal(e.Verb) || e.Verb == "Move") continue;
            var actor = Name(e.Actor);
            var target = e.Target == null ? null : Name(e.Target);
            var obj = e.Object == null ? null : Name(e.Object);
            string text;
            switch (e.Verb)
            {
                case "Say":
                    // A "by" role marks an interrupted line, shown with who cut it off.
                    var by = e.Role("by");
                    text = by != null
                        ? actor + " -> " + obj + ": " + e.Value + " (cut off by " + Name(by) + ")"
                        : actor + " -> " + obj + ": " + e.Value;
                    break;
                case "Thought":
                    text = actor + " (thinks): " + e.Value;
                    break;
                // Forms: "A verb T to O", "A verb T", "A verb", or "A verb to O" depending on
                // which roles are present.
                default:
                    text = target != null && obj != null ? actor + " " + e.Verb + " " + target + " to " + obj
                        : target != null ? actor + " " + e.Verb + " " + target
                        : obj == null ? actor + " " + e.Verb
                        : actor + " " + e.Verb + " to " + obj;
                    break;
            }
            // The flag marks speech lines so the list can style them apart from actions and
            // thoughts.
            lines.Add((text, e.Verb == "Say"));
        }
        return lines;
    }

    private string Name(string id)
    {
        var name = _world.Get(id)?.Name;
        // Entities that are gone or unnamed show their raw id.
        return string.IsNullOrEmpty(name) ? id : name;
    }

    /// <summary>Record an NPC's spoken line, addressed to the listener if there is one.</summary>
    public WorldEvent? RememberDialog(string targetId, string? listenerId, string dialog)
    {
        // An empty line records nothing and returns null; an unknown speaker likewise.
        if (_world.Get(targetId) == null || dialog.Length == 0) return null;
        // An empty listener id is treated as no listener, so the line is addressed to nobody.
        return Say(targetId, string.IsNullOrEmpty(listenerId) ? null : listenerId, dialog);
    }

    /// <summary>Record the NPC's private thought from its decision, heard only by itself.</summary>
    public void RememberDecision(string targetId, DialogueReply reply)
    {
        if (_world.Get(targetId) == null) return;
        // Thoughts are heard only by the thinker, keeping them out of other characters'
        // transcripts.
        if (reply.Reaction.Thought.Length > 0)
            _events.Add(targetId, "Thought", EventRoles.None, reply.Reaction.Thought, new[] { targetId });
    }

    /// <summary>Carries out the reaction's chosen actions; a number the draft's snapshot does not
    /// know is ignored.</summary>
    public void CommitReaction(string targetId, DialogueReply reply)
    {
        var entity = _world.Get(targetId);
        if (entity == null) return;
        ApplyActions(entity, reply);
    }

    private WorldEvent Say(string speaker, string? listener, string text)
        => _events.Add(speaker, "Say", EventRoles.Object(listener), text, _overhear(_world, speaker, listener));

    /// <summary>Each chosen number once: a goal is adopted when eligible, otherwise the action is
    /// performed unless it is a speaking action.</summary>
    private void ApplyActions(Entity actor, DialogueReply reply)
    {
        // A number chosen twice is applied only once.
        var done = new HashSet<int>();
        foreach (var number in reply.Reaction.Actions)
        {
            if (!done.Add(number)) continue;
            // Numbers are resolved against the candidates the draft was built with, not the
            // current world; unknown numbers are skipped.
            var candidate = reply.Candidates.FirstOrDefault(c => c.Number == number);
            if (candidate == null || candidate.Target == null) continue;
            // A goal candidate is adopted only when still eligible, and is never performed as an
            // action.
            if (candidate.Goal is { } goal)
            {
                if (GoalRunner.Eligible(_world, actor, goal))
                    GoalRunner.Adopt(_world, actor, goal, _events);
            }
            else if (!ActionExec.Speaks(_world, actor, candidate.Spec, candidate.Target, null))
            {
                ActionExec.Perform(_world, _events, actor, candidate.Spec, candidate.Target, candidate.Object, null);
            }
        }
    }
}
