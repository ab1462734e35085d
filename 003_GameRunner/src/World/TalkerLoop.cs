using System.Collections.Concurrent;
using System.Globalization;
using Cel;
using GameRunner;
using SceneMaker;
using TalkyLlm;

namespace World;

/// <summary>
/// The heart of play, ticked once a frame. It directs cues (the queued one, or one primed by the
/// host), hands the player's typed lines to the minds they are said to, and runs the minds' turns
/// one at a time: each turn senses, drafts its line, says it, then decides and commits what it
/// does. After every line and action it lets the minds that noticed react: their reactions with
/// no line take effect at once, and the one mind with most reason to answer (whom it was said to,
/// else the action's reaction scores, else now and then a bystander) is given the next turn, up
/// to the brain's chain budget of turns without the player. It also pursues goals, fires the
/// first ending whose condition holds, stirs a quiet room on the game's pulse, classifies lines
/// against the game's tags, and stages speech as bubbles, logging each line's end.
/// </summary>
public sealed class TalkerLoop
{
    /// <summary>Seconds a turn's model calls may take before the turn gives up.</summary>
    public const double DefaultPatience = 45;

    /// <summary>How far a line is heard.</summary>
    private const double Hearing = 12;

    /// <summary>The entity whose state carries the story's tags.</summary>
    private const string Story = "story";

    /// <summary>How often a bystander joins an exchange addressed to someone else.</summary>
    private const double ChimeChance = 0.25;

    private readonly GameManifest _game;
    private readonly TalkyGameServices _talky;
    private readonly double _patience;
    private readonly ICueTaskRunner? _tasks;
    private readonly SceneTagger? _tagger;
    private readonly Queue<Job> _directed = new();
    private readonly ConcurrentQueue<(string Speaker, IReadOnlyCollection<string>? Tags)> _tagged = new();
    private Director? _director;
    private Job? _job;
    private int _chain;
    private int _tagging;
    private int _tagCursor;
    private int _pulse;
    private int _bursts;
    private double _intentAt;
    private double _turnEndedAt;

    public TalkerLoop(GameManifest game, TalkyGameServices talky, World world, DialogueSession session, double patience = DefaultPatience,
        ICueTaskRunner? tasks = null, RuntimeContent? content = null)
    {
        _game = game;
        _talky = talky;
        _patience = patience;
        _tasks = tasks;
        Content = content ?? new RuntimeContent(game);
        World = world;
        Session = session;
        if (game.Tags.Count > 0 && talky.Llm != null)
            _tagger = new SceneTagger(talky.Llm, game.Llm.Tag, game.Tags, talky.Billing.OnActivated, talky.Billing.Refresh);
        Attach(world, session, 0);
    }

    /// <summary>Who hears a line: the speaker, whom it is said to, and every person within
    /// earshot.</summary>
    public static IReadOnlyCollection<string> Overhear(World world, string speaker, string? listener) =>
        Perception.Earshot(world, speaker, listener, Hearing);

    /// <summary>Reports a problem with a turn or a cue to the host's log.</summary>
    public Action<string>? Notice { get; set; }
    /// <summary>Tells the player something in the UI.</summary>
    public Action<string>? PlayerNotice { get; set; }
    /// <summary>How a staged line's voice is getting on, which the bubble's reveal follows.</summary>
    public Func<int, SpeechPlayback>? Playback { get; set; }
    /// <summary>Stops the voice of a line the player broke into.</summary>
    public Action<int>? Hush { get; set; }
    /// <summary>Told each cue as it starts.</summary>
    public Action<CueScript>? CueStarted { get; set; }

    public World World { get; private set; }
    public DialogueSession Session { get; private set; }
    public RuntimeContent Content { get; }
    public SpeechFeed Feed { get; } = new();
    public TurnOutcomes Outcomes { get; } = new();
    /// <summary>Ticks played; the recording's clock.</summary>
    public int Turn { get; private set; }
    /// <summary>Turns the minds have taken.</summary>
    public int Deliberations { get; private set; }
    /// <summary>The most turns the minds may take; 0 for no limit.</summary>
    public int TurnBudget { get; set; }

    /// <summary>A turn is running or waiting to run.</summary>
    public bool Busy => _job != null || _directed.Count > 0;
    /// <summary>A mind is drafting its line.</summary>
    public bool Thinking => _job is { Drafted: null };
    public string ThinkingTarget => Thinking ? _job!.Mind.Id : "";
    /// <summary>Speech is still owed a bubble.</summary>
    public bool Uttering => Feed.Prepared.Count > 0;
    public bool Directing => _director != null;
    /// <summary>The cue waits on a host task.</summary>
    public bool AwaitingTasks => _director?.Awaiting == true;
    /// <summary>A line is being classified against the game's tags.</summary>
    public bool Tagging => _tagging > 0;
    /// <summary>The mind the player is talking with, or empty.</summary>
    public string Engagement { get; private set; } = "";

    /// <summary>What play is in the middle of: the cue being directed and the turn being taken,
    /// or null when neither.</summary>
    public Continuation? Continuation => _director == null && _job == null ? null : new Continuation
    {
        Cue = _director?.Script.Id ?? "",
        Turns = _job == null ? [] : [new TurnRequest(_job.Mind.Id, _job.Cause.Seq, _job.Cause.Actor)],
    };

    /// <summary>Whom the player's next line goes to; null with no player.</summary>
    public SpeechTarget? Speech() => World.Player == null ? null : new SpeechTarget(World.Get(Engagement));

    /// <summary>Binds the loop to a world and its session at a recording tick, dropping whatever
    /// it was doing; speech already in the log is not staged again.</summary>
    public void Attach(World world, DialogueSession session, int tick)
    {
        Stop();
        World = world;
        Session = session;
        Turn = tick;
        _tagCursor = session.Events.Events.Count;
        _intentAt = _turnEndedAt = world.Time;
        _pulse = 0;
        Feed.Configure(_game.Dialogue, Perception.Voice(world));
        Feed.Reset(session.Events.Events.Count);
    }

    /// <summary>Picks up what a recording was in the middle of: its cue is queued again and its
    /// turns are asked again. False when there is nothing to pick up.</summary>
    public bool Restore(Continuation? continuation)
    {
        if (continuation == null) return false;
        var restored = false;
        if (continuation.Cue.Length > 0 && Content.TryCue(continuation.Cue, out _))
        {
            World.QueueCue(continuation.Cue);
            restored = true;
        }
        foreach (var turn in continuation.Turns.Where(t => World.Get(t.Id)?.Mind != null && t.Seq < Session.Events.Events.Count))
        {
            World.PendingTurns.Add(turn);
            restored = true;
        }
        return restored;
    }

    /// <summary>
    /// The player says a line to <paramref name="listener"/> (with none, to the engaged NPC, if
    /// any, else to nobody). It cuts off speech
    /// still being shown, is heard by whoever is in earshot, and asks the listener, when it has a
    /// mind, to answer. False when there is nothing to say, the player has no say now, or the story
    /// is over.
    /// </summary>
    public bool Submit(string line, string listener)
    {
        var text = line.Trim();
        if (text.Length == 0 || World.InteractionCaptured || World.Outcome.Length > 0) return false;
        CancelPending();
        ResetChain();
        NotePlayerIntent();
        foreach (var cut in Feed.Interrupt())
        {
            Hush?.Invoke(cut.Stamp);
            Session.Events.Add(cut.Seq >= 0 && cut.Seq < Session.Events.Events.Count ? Session.Events.Events[cut.Seq].Actor : "",
                "Speech End", EventRoles.None, cut.Seq.ToString(CultureInfo.InvariantCulture), Array.Empty<string>());
        }
        var to = World.Get(string.IsNullOrEmpty(listener) ? Engagement : listener);
        var said = Session.RememberUser(to?.Id ?? "", text);
        if (to != null && Session.CanTalkTo(to))
        {
            World.RequestTurn(to, said.Seq, said.Actor);
            Engagement = to.Id;
        }
        StartReaction(said, null);
        return true;
    }

    /// <summary>
    /// Lets whoever noticed an event react to it. Each mind that observed it runs its reactions
    /// to the event's verb whose condition holds: one without a line takes effect at once; one
    /// with a line makes the mind a candidate to answer (its effects, if any, take effect once the
    /// line is said). The mind the event was aimed at answers
    /// first, else the one the action's reaction scores favour, else now and then a bystander;
    /// on a tie, whoever has held the floor least recently. Nothing answers once the chain of
    /// turns without the player has spent its budget.
    /// </summary>
    public void StartReaction(WorldEvent cause, ActionSpec? spec)
    {
        var player = World.Player?.Id ?? "";
        if (cause.Actor != player && _chain >= _game.Llm.Npc.ChainBudget) return;
        var fields = Effects.CauseFields(cause);
        var causeActor = World.Get(cause.Actor);
        var candidates = new List<(Entity Mind, ActionSpec Reaction, double Score, bool Aimed, IReadOnlyDictionary<string, CelValue> Scope)>();
        foreach (var mind in cause.Observers.Select(World.Get).OfType<Entity>().Where(e => e.Mind != null && e.Id != cause.Actor && e.Id != player).ToList())
        {
            var scope = new Dictionary<string, CelValue>(StringComparer.Ordinal)
            {
                ["actor"] = Scripting.Id(mind.Id),
                ["cause"] = Effects.Cause(fields),
                ["state"] = Scripting.ToCel(SceneValue.Map(mind.State)),
            };
            var aimed = cause.Object == mind.Id || cause.Target == mind.Id;
            var score = spec == null ? 0 : React(spec, cause, mind, aimed);
            foreach (var reaction in PersonaSystem.Actions(World, mind).Where(a => a.IsReaction && (a.On == cause.Verb || a.On == "*")))
            {
                if (!Scripting.Cond(World, reaction.Cond, scope, new Site(mind.Id, reaction.Id, "cond"))) continue;
                if (reaction.Say == null) ActionExec.Perform(World, Session.Events, mind, reaction, causeActor ?? mind, null, null, scope);
                else candidates.Add((mind, reaction, score, aimed, scope));
            }
        }
        var pick = candidates
            .Where(c => c.Aimed || c.Score > 0 || cause.Object == null || Draw(cause.Seq, c.Mind.Id) < ChimeChance)
            .OrderByDescending(c => c.Aimed).ThenByDescending(c => c.Score)
            .ThenBy(c => World.Clocks.FloorSeq(c.Mind.Id)).ThenBy(c => c.Mind.Id, StringComparer.Ordinal)
            .FirstOrDefault();
        if (pick.Mind == null || Asked(pick.Mind.Id, cause.Seq)) return;
        if (cause.Actor != player) _chain++;
        var addressee = ActionExec.Addressee(World, pick.Reaction.Say!, pick.Mind, causeActor, null);
        // A reaction with effects of its own takes effect once its line is said.
        var acting = pick.Reaction.Effects.Count > 0 && causeActor != null;
        _directed.Enqueue(new Job(pick.Mind, cause, addressee?.Id ?? "", Direction(pick.Mind, pick.Reaction.Say!, cause, addressee),
            acting ? pick.Reaction : null, acting ? causeActor : null, null, "", true) { Scope = acting ? pick.Scope : null });
    }

    /// <summary>Gives a mind a turn answering an event.</summary>
    public void BeginReaction(Entity mind, WorldEvent cause) =>
        _directed.Enqueue(new Job(mind, cause, cause.Actor != mind.Id ? cause.Actor : "", "", null, null, null, "", true));

    /// <summary>The player acted: the minds may answer for a full chain again.</summary>
    public void ResetChain() => _chain = 0;

    /// <summary>The player is doing something, so the room is not idle.</summary>
    public void NotePlayerIntent()
    {
        _intentAt = World.Time;
        _bursts = 0;
    }

    /// <summary>Directs a cue from now, in place of any cue being directed.</summary>
    public void PrimeCue(string cue)
    {
        _director?.Cancel();
        _director = null;
        World.QueueCue("");
        Start(cue, null);
    }

    /// <summary>Plays the rest of the cue being directed at once and clears its speech.</summary>
    public void SkipCue()
    {
        if (_director == null) return;
        for (var i = 0; i < 10000 && !_director.Done; i++) _director.Tick(World, Session.Events, 3600f, _tasks);
        _director = null;
        Feed.Cut();
    }

    /// <summary>Stops everything: the turns, the cue, the speech.</summary>
    public void Stop()
    {
        CancelPending();
        _director?.Cancel();
        _director = null;
        Engagement = "";
        Feed.Reset(Session.Events.Events.Count);
    }

    /// <summary>Drops the turn being taken and every turn waiting.</summary>
    public void CancelPending()
    {
        _job?.Cancel.Cancel();
        _job = null;
        _directed.Clear();
        World.PendingTurns.Clear();
    }

    /// <summary>
    /// One frame: the clock moves on by <paramref name="dt"/> seconds; the cue is directed; an
    /// ending whose condition holds fires; goals move on; the current turn moves on, or the next
    /// one starts; the pulse may stir a quiet room; <paramref name="act"/> runs (the host's
    /// movement); speech is staged and each finished line's end logged.
    /// </summary>
    public void Tick(float dt, Action? act)
    {
        var events = Session.Events;
        Turn++;
        World.Turn = Turn;
        World.Time += dt;
        if (_director == null && !Busy && World.PendingCue.Length > 0)
        {
            var (cue, bindings) = (World.PendingCue, World.PendingBindings);
            World.QueueCue("");
            Start(cue, bindings);
        }
        if (_director != null)
        {
            _director.Tick(World, events, dt, _tasks);
            if (_director.Done) _director = null;
        }
        if (OutcomeRules.Tick(_game.Outcomes, World, events) != null) CancelPending();
        if (_director == null && World.Outcome.Length == 0)
            foreach (var done in GoalRunner.Tick(World, events, Speak))
                StartReaction(done, null);
        Turns();
        Pulse();
        act?.Invoke();
        Tag(events);
        Feed.Player = Perception.Voice(World);
        Feed.Scan(events.Events);
        Feed.Advance(dt, Playback);
        foreach (var ended in Feed.TakeEnded())
            events.Add(ended.Speaker, "Speech End", EventRoles.None, ended.Seq.ToString(CultureInfo.InvariantCulture), Array.Empty<string>());
        foreach (var e in World.Entities) e.Speaking = Feed.Speaking(e.Id);
        if (World.Get(Engagement) is not { } engaged || World.Player is not { } player || !Perception.Aware(World, player, engaged, Hearing))
            Engagement = "";
    }

    private void Start(string cue, IReadOnlyDictionary<string, SceneValue>? bindings)
    {
        if (!Content.TryCue(cue, out var script))
        {
            Notice?.Invoke($"no cue '{cue}'");
            return;
        }
        _director = new Director(script, _game.Dialogue, id => VfxLibrary.DurationTicks(_game.Vfx, id), bindings);
        CueStarted?.Invoke(script);
    }

    /// <summary>Moves the current turn on, or starts the next: a directed one first, then the
    /// turns the world asked for. Turns wait while a cue is directed, and end with the story or
    /// the turn budget.</summary>
    private void Turns()
    {
        if (_job != null)
        {
            Advance(_job);
            return;
        }
        if (_director != null) return;
        if (World.Outcome.Length > 0 || TurnBudget > 0 && Deliberations >= TurnBudget)
        {
            _directed.Clear();
            World.PendingTurns.Clear();
            return;
        }
        while (_job == null && _directed.TryDequeue(out var next)) Begin(next);
        while (_job == null && World.PendingTurns.Count > 0)
        {
            var request = World.PendingTurns[0];
            World.PendingTurns.RemoveAt(0);
            if (World.Get(request.Id) is { Mind: not null } mind && request.Seq >= 0 && request.Seq < Session.Events.Events.Count)
            {
                var cause = Session.Events.Events[request.Seq];
                Begin(new Job(mind, cause, request.Speaker != mind.Id ? request.Speaker : "", "", null, null, null, "", true));
            }
        }
    }

    private void Begin(Job job)
    {
        if (World.Get(job.Mind.Id) == null) return;
        Deliberations++;
        Outcomes.Attempted++;
        _job = job;
        job.Cancel.CancelAfter(TimeSpan.FromSeconds(_patience));
        if (job.Cause.Actor == World.Player?.Id) Engagement = job.Mind.Id;
        job.Draft = Session.DraftReactionAsync(World, job.Mind, job.Cause, job.Cancel.Token, null, job.Addressee, job.Direction);
    }

    private void Advance(Job job)
    {
        var events = Session.Events;
        if (job.Drafted == null)
        {
            if (!job.Draft!.IsCompleted) return;
            if (!job.Draft.IsCompletedSuccessfully)
            {
                var error = job.Draft.Exception?.GetBaseException();
                if (error is FormatException && job.Tries++ == 0)
                {
                    Outcomes.DialogRetried++;
                    job.Draft = Session.DraftReactionAsync(World, job.Mind, job.Cause, job.Cancel.Token, null, job.Addressee, job.Direction);
                    return;
                }
                if (job.Draft.IsCanceled) Outcomes.DialogTimedOut++;
                else Outcomes.DialogFailed++;
                Failed(job.Mind, error);
                if (job.Fallback.Length > 0) Said(job, Session.RememberDialog(job.Mind.Id, Listener(job), job.Fallback), job.Fallback);
                End(job);
                return;
            }
            job.Drafted = job.Draft.Result;
            var line = job.Drafted.Dialog.Length > 0 ? job.Drafted.Dialog : job.Fallback;
            if (job.Drafted.Dialog.Length > 0) Outcomes.Spoken++;
            else Outcomes.Silent++;
            Said(job, line.Length > 0 ? Session.RememberDialog(job.Mind.Id, Listener(job), line) : null, line);
            if (!job.Decides)
            {
                End(job);
                return;
            }
            job.Decision = Session.DecideAsync(job.Drafted, job.Cancel.Token);
        }
        if (!job.Decision!.IsCompleted) return;
        if (job.Decision.IsCompletedSuccessfully)
        {
            var reply = Session.Reply(job.Drafted, job.Decision.Result);
            var from = events.Events.Count;
            Session.RememberDecision(job.Mind.Id, reply);
            Session.CommitReaction(job.Mind.Id, reply);
            var chosen = reply.Reaction.Actions.Distinct().Select(n => reply.Candidates.FirstOrDefault(c => c.Number == n)).OfType<ActionCandidate>().ToList();
            foreach (var e in events.Events.Skip(from).Where(e => e.Actor == job.Mind.Id).ToList())
                if (chosen.FirstOrDefault(c => (c.Spec.Verb.Length > 0 ? c.Spec.Verb : c.Spec.Id) == e.Verb) is { } acted)
                    StartReaction(e, acted.Spec);
            foreach (var c in chosen.Where(c => c.Goal == null && c.Target != null && ActionExec.Speaks(World, job.Mind, c.Spec, c.Target!, c.Object)))
            {
                var to = ActionExec.Addressee(World, c.Spec.Say!, job.Mind, c.Target, c.Object);
                _directed.Enqueue(new Job(job.Mind, job.Say ?? job.Cause, to?.Id ?? "", Direction(job.Mind, c.Spec.Say!, job.Cause, to),
                    c.Spec, c.Target, c.Object, c.Spec.Say!.Fallback, false));
            }
        }
        else
        {
            if (job.Decision.IsCanceled) Outcomes.DecisionTimedOut++;
            else Outcomes.DecisionFailed++;
            Failed(job.Mind, job.Decision.Exception?.GetBaseException());
        }
        if (job.Say != null) StartReaction(job.Say, null);
        End(job);
    }

    /// <summary>The turn's line is said: a spoken action is performed with it.</summary>
    private void Said(Job job, WorldEvent? say, string line)
    {
        job.Say = say;
        if (say != null && World.Player != null && say.Object == World.Player.Id) Engagement = job.Mind.Id;
        if (job.Speaking != null && job.Target != null && World.Get(job.Target.Id) != null)
        {
            var acted = job.Scope == null ? ActionExec.Perform(World, Session.Events, job.Mind, job.Speaking, job.Target, job.Object, line)
                : ActionExec.Perform(World, Session.Events, job.Mind, job.Speaking, job.Target, job.Object, line, job.Scope);
            StartReaction(acted, job.Speaking);
        }
        if (!job.Decides && say != null) StartReaction(say, null);
    }

    private void End(Job job)
    {
        _job = null;
        _turnEndedAt = World.Time;
    }

    /// <summary>Whom the turn's line is said to: its addressee, else whoever it answers.</summary>
    private string? Listener(Job job) =>
        job.Addressee.Length > 0 ? job.Addressee : job.Cause.Actor.Length > 0 && job.Cause.Actor != job.Mind.Id ? job.Cause.Actor : null;

    /// <summary>A failed model call is reported; one refused for want of credit tells billing.</summary>
    private void Failed(Entity mind, Exception? error)
    {
        for (var e = error; e != null; e = e.InnerException)
            if (e is TalkyDialogueException { Code: "payment_required" } or TalkyLlmException { StatusCode: 402 })
            {
                _talky.Billing.MarkCreditLow();
                break;
            }
        Notice?.Invoke($"{mind.Id} could not take its turn: {error?.Message ?? "cancelled"}");
    }

    /// <summary>A goal's tell step, or its spoken action on <paramref name="to"/>, becomes a turn
    /// saying it, answering the last thing the mind witnessed.</summary>
    private void Speak(Entity mind, Speech speech, Entity? to, ActionSpec? action)
    {
        var events = Session.Events.Events;
        var cause = events.LastOrDefault(e => !EventVerbs.IsInternal(e.Verb) && (e.Actor == mind.Id || e.Observers.Contains(mind.Id)))
            ?? events.LastOrDefault();
        if (cause == null) return;
        var addressee = action == null ? to : ActionExec.Addressee(World, speech, mind, to, null);
        _directed.Enqueue(new Job(mind, cause, addressee?.Id ?? "", Direction(mind, speech, cause, addressee), action, to, null, speech.Fallback, false));
    }

    /// <summary>A line's direction rendered for the mind: it may read the mind, its state and
    /// senses, the event it answers and whom it speaks to.</summary>
    private string Direction(Entity mind, Speech speech, WorldEvent cause, Entity? to)
    {
        if (!speech.Direction.Contains("{{", StringComparison.Ordinal)) return speech.Direction;
        var scope = new Dictionary<string, CelValue>(StringComparer.Ordinal)
        {
            ["actor"] = Scripting.Id(mind.Id),
            ["cause"] = Effects.Cause(Effects.CauseFields(cause)),
            ["data"] = CelValue.FromMap(Array.Empty<KeyValuePair<string, CelValue>>()),
            ["name"] = Scripting.Id(mind.Name),
            ["self"] = Scripting.Ref(mind),
            ["sense"] = PersonaSystem.Get(World, mind) is { } persona ? Senses.Named(World, mind, persona) : CelValue.FromMap(Array.Empty<KeyValuePair<string, CelValue>>()),
            ["state"] = Scripting.ToCel(SceneValue.Map(mind.State)),
            ["target"] = Scripting.Id(to?.Id ?? ""),
        };
        return Senses.Reading(World, mind, () => Scripting.Render(World, speech.Direction, scope, new Site(mind.Id, "speak", "direction")));
    }

    /// <summary>An action's reaction score for a mind: its rule for the role the mind plays in the
    /// event (target, object or observer).</summary>
    private double React(ActionSpec spec, WorldEvent cause, Entity mind, bool aimed)
    {
        var role = cause.Target == mind.Id ? "target" : cause.Object == mind.Id ? "object" : "observer";
        var rule = spec.React.Rule(role);
        if (rule.Length == 0) return 0;
        return Scripting.Score(World, rule, new Dictionary<string, CelValue>(StringComparer.Ordinal)
        {
            ["actor"] = Scripting.Id(cause.Actor),
            ["observer"] = Scripting.Id(mind.Id),
            ["target"] = Scripting.Id(cause.Target ?? ""),
            ["object"] = Scripting.Id(cause.Object ?? ""),
        }, new Site(cause.Actor, spec.Id, role));
    }

    /// <summary>Whether the mind already has a turn for the event.</summary>
    private bool Asked(string mind, int seq) =>
        _job is { } job && job.Mind.Id == mind && job.Cause.Seq == seq
        || _directed.Any(j => j.Mind.Id == mind && j.Cause.Seq == seq)
        || World.PendingTurns.Any(t => t.Id == mind && t.Seq == seq);

    /// <summary>A number in [0, 1) fixed by the world's seed, the event and the mind.</summary>
    private double Draw(int seq, string mind) =>
        Ids.Hash(World.Seed.ToString(CultureInfo.InvariantCulture) + ":" + seq.ToString(CultureInfo.InvariantCulture) + ":" + mind) % 1000 / 1000.0;

    /// <summary>On each beat of the game's pulse, a quiet room (no cue, no turn, no speech, the
    /// player idle for the pulse's grace and the last turn a pause ago) gets a Pulse event, heard by
    /// the minds within the pulse's range of the player, at most the pulse's bursts times between
    /// the player's moves (-1: no limit).</summary>
    private void Pulse()
    {
        if (_game.Pulse is not { } pulse || World.Player is not { } player) return;
        var due = pulse.DueIndex(World.Time, World.Seed, _pulse);
        if (due <= _pulse) return;
        _pulse = due;
        if (_director != null || Busy || World.PendingTurns.Count > 0 || Uttering || World.Outcome.Length > 0
            || World.Time - _intentAt < pulse.IntentGrace || World.Time - _turnEndedAt < pulse.TurnPause
            || pulse.Bursts >= 0 && _bursts >= pulse.Bursts)
            return;
        var heard = World.Entities.Where(e => e.Mind != null && Perception.Aware(World, player, e, pulse.PlayerRange)).Select(e => e.Id).ToList();
        if (heard.Count == 0) return;
        _bursts++;
        ResetChain();
        StartReaction(Session.Events.Add(player.Id, "Pulse", EventRoles.None, "", heard), null);
    }

    /// <summary>Classifies each new line against the game's tags, one call at a time in the
    /// background, and writes the answers into the story entity's state.</summary>
    private void Tag(EventLog events)
    {
        while (_tagged.TryDequeue(out var result))
        {
            _tagging--;
            if (result.Tags == null || World.Get(Story) == null) continue;
            Stage.Emit(World, events, Story, "Direct",
                Stage.EncodeDirect(_game.Tags.Keys.Select(tag => KeyValuePair.Create("state." + tag, SceneValue.Bool(result.Tags.Contains(tag))))));
        }
        for (; _tagCursor < events.Events.Count; _tagCursor++)
        {
            var e = events.Events[_tagCursor];
            if (_tagger == null || e.Verb != "Say" || e.Value.Length == 0) continue;
            _tagging++;
            var tagger = _tagger;
            _ = Task.Run(async () =>
            {
                IReadOnlyCollection<string>? tags = null;
                try { tags = await tagger.ClassifyAsync(e.Seq, e.Actor, e.Value).ConfigureAwait(false); }
                finally { _tagged.Enqueue((e.Actor, tags)); }
            });
        }
    }

    /// <summary>One turn: the mind, the event it answers, whom it speaks to and the direction it
    /// speaks from; for a spoken action (or reaction) the action, its target and object; the line
    /// said when the model gives none; whether a decision follows the line.</summary>
    private sealed class Job(Entity mind, WorldEvent cause, string addressee, string direction, ActionSpec? speaking, Entity? target,
        Entity? obj, string fallback, bool decides)
    {
        public Entity Mind { get; } = mind;
        public WorldEvent Cause { get; } = cause;
        public string Addressee { get; } = addressee;
        public string Direction { get; } = direction;
        public ActionSpec? Speaking { get; } = speaking;
        public Entity? Target { get; } = target;
        public Entity? Object { get; } = obj;
        public string Fallback { get; } = fallback;
        public bool Decides { get; } = decides;
        /// <summary>What a reaction's formulas read, for a reaction performed with its line.</summary>
        public IReadOnlyDictionary<string, CelValue>? Scope { get; init; }
        public CancellationTokenSource Cancel { get; } = new();
        public Task<DialogueDraft>? Draft;
        public DialogueDraft? Drafted;
        public Task<NpcReaction>? Decision;
        public WorldEvent? Say;
        public int Tries;
    }
}
