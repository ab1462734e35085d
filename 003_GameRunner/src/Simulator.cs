using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using World;
namespace GameRunner;
public sealed class SimStep
{
    public string Kind = "";

    public string Actor = "";

    public string Target = "";

    public string Value = "";

    public override string ToString() => Kind + (Actor.Length == 0 ? "" : " " + Actor) + (Target.Length == 0 ? "" : " -> " + Target) + (Value.Length == 0 ? "" : " " + Value);
}
public sealed class SimOptions
{
    public string Cue = "";

    public long Seed = 1;

    public double Aspect = 1.7777777777777777D;

    public int QuietTicks = 180;

    public int MaxTurns;

    public int MaxTicks = 1000000;

    public IReadOnlyList<SimStep> Script = Array.Empty<SimStep>();

    /// <summary>
    /// int.MaxValue means a beat never runs out on its own; settling then needs a quiet spell or a
    /// waiting script.
    /// </summary>
    public int BeatTicks = 2147483647;

    public Action<World.World, int, string> Settled;

    public bool Improvise = true;
}
public static class Simulator
{
    public const string StoryEntity = "story";

    public static async Task<string> RunAsync(GameManifest game, TalkyLlm.TalkyGameServices talky, SimOptions o, Action<string> note = null, IReadOnlyList<PassLayer> layers = null)
    {
        if (o.Cue.Length > 0 && !game.Cues.ContainsKey(o.Cue)) throw new InvalidOperationException("no cue '" + o.Cue + "' in cartridge");
        // A run with no cue, no turns, no script and no Settled hook would only idle to MaxTicks,
        // so it is refused up front.
        if (o.Cue.Length == 0 && o.MaxTurns <= 0 && o.Script.Count == 0 && o.Settled is null) throw new InvalidOperationException("nothing to play: give a cue, a turn budget, or both");
        using var play = new HeadlessPlay(game, talky, o.Seed, o.Aspect, note is null ? null : m => note("! " + m), false, layers);
        var world = play.World;
        var session = play.Dialogue;
        var loop = play.Loop;
        loop.TurnBudget = o.MaxTurns;
        // A story owns its own opening cue (Boot); the cue option never
        // displaces an authored boot.
        play.Queue(game.Cues.ContainsKey(game.Boot) ? game.Boot : o.Cue);
        // queued is already true when there is no cue to play or the requested cue is the one just
        // queued.
        var queued = o.Cue.Length == 0 || world.PendingCue == o.Cue;
        var beat = 0;
        var played = 0;
        var refused = "";
        var told = -1;
        // The story's arc beats: when the cartridge declares any, the
        // director watches them on every tick.
        var arc = game.Arc.Count > 0 ? new ArcDirector(game.Arc, o.MaxTurns) : null;
        for (var tick = 0; tick < o.MaxTicks; tick++)
        {
            play.Tick();
            var idle = play.Quiet;
            // Each new turn tells the story entity how far through the turn
            // budget the run is.
            if (o.MaxTurns > 0 && told != loop.Deliberations && loop.Deliberations < o.MaxTurns)
            {
                told = loop.Deliberations;
                note?.Invoke("turn " + (told + 1) + "/" + o.MaxTurns);
                // Progress is (turn + 1) / budget capped at 1; with a budget of 4, the second turn
                // sends 0.5.
                Tell(world, session.Events, Math.Min(1, (told + 1d) / o.MaxTurns));
            }
            if (arc != null)
            {
                arc.Tick(world, session.Events, loop.Deliberations, note);
                if (arc.Incomplete != null)
                {
                    // Stop at once rather than spin out the remaining budget.
                    break;
                }
            }
            // A run whose every turn failed would play its whole budget in an
            // empty room.
            if (loop.Outcomes.Spoken == 0 && loop.Outcomes.Attempted >= 3
                && loop.Outcomes.DialogFailed + loop.Outcomes.DialogTimedOut >= loop.Outcomes.Attempted)
            {
                note?.Invoke("every turn failed; stopping before the room is recorded in silence");
                break;
            }
            if (loop.Busy) { await Task.Delay(1).ConfigureAwait(false); continue; }
            // Waiting on pending tasks: yield longer than a spin.
            if (loop.AwaitingTasks) { await Task.Delay(16).ConfigureAwait(false); continue; }
            // While a cue is directing or pending, the beat clock restarts.
            if (loop.Directing || world.PendingCue.Length > 0) { beat = tick; continue; }
            if (!queued)
            {
                queued = true;
                world.QueueCue(o.Cue);
                continue;
            }
            // Settled: a script still waiting for its first step, a quiet
            // spell, or a beat that ran its length.
            var done = (o.Script.Count > 0 && played == 0) || idle > o.QuietTicks || tick - beat >= o.BeatTicks;
            // Hold off while a tag is still in flight.
            if (loop.Tagging) { await Task.Delay(1).ConfigureAwait(false); continue; }
            // Turns still owed within the budget play out first.
            if (world.Outcome.Length == 0 && o.MaxTurns > 0 && loop.Deliberations < o.MaxTurns && world.PendingTurns.Count > 0) continue;
            // Improvised turns only fill the gap while no scripted step is due, or after the
            // script is exhausted.
            if ((!done || played >= o.Script.Count) && o.Improvise && o.MaxTurns > 0 && loop.Deliberations < o.MaxTurns && Kick(world, session.Events, loop))
                continue;
            // With no budget left, leftover requested turns are dropped so they cannot keep the
            // run from settling.
            if (o.MaxTurns <= 0 || loop.Deliberations >= o.MaxTurns) world.PendingTurns.Clear();
            if (!done) continue;
            // Settled sees the step count and the previous step's refusal before the next step is
            // taken.
            o.Settled?.Invoke(world, played, refused);
            if (played >= o.Script.Count) break;
            // The next scripted step plays once the story settles.
            var step = o.Script[played++];
            refused = Play(world, session, step, note);
            if (refused.Length == 0 && step.Kind == "say" && step.Target.Length > 0 && world.Get(step.Target)?.Mind != null)
            {
                // A line addressed to a mind asks that mind for the next turn.
                loop.ResetChain();
                // The turn is keyed to the just-added Say, the last event in the log, with the
                // speaker as the one addressed.
                world.RequestTurn(world.Get(step.Target), session.Events.Events[^1].Seq, step.Actor);
            }
            idle = 0; beat = tick;
        }
        if (loop.Outcomes.Attempted > 0) note?.Invoke("turns: " + loop.Outcomes);
        return EpisodeJsonl.Encode(play.Finish("Simulation"));
    }

    private static string Play(World.World world, DialogueSession session, SimStep step, Action<string> note)
    {
        note?.Invoke(step.ToString());
        if (step.Kind == "cue") { world.QueueCue(step.Value); return ""; }
        var actor = world.Get(step.Actor) ?? throw new InvalidOperationException("no entity '" + step.Actor + "' to " + step.Kind);
        if (step.Kind == "say")
        {
            var addressee = step.Target.Length == 0 ? null : step.Target;
            session.Events.Add(actor.Id, "Say", addressee is null ? EventRoles.None : EventRoles.Object(addressee), step.Value, TalkerLoop.Overhear(world, actor.Id, addressee));
            return "";
        }
        if (step.Kind != "do") throw new InvalidOperationException("unknown step '" + step.Kind + "'");
        var target = world.Get(step.Target) ?? throw new InvalidOperationException("no entity '" + step.Target + "' to act on");
        var spec = PersonaSystem.Actions(world, target).FirstOrDefault(a => a.Id == step.Value);
        if (spec != null)
        {
            // A persona action whose preconditions fail is reported as "barred" rather than
            // thrown, so the script keeps going.
            if (!ActionPlanner.CanRun(world, actor, target, spec)) return "barred";
            session.PerformAction(actor, spec, target);
            return "";
        }
        if (!WorldActions.IsBuiltin(step.Value)) throw new InvalidOperationException("no action '" + step.Value + "' on '" + target.Id + "'");
        // A builtin the world rejects yields "refused" and logs no event.
        if (!WorldActions.ApplyBuiltin(world, actor.Id, step.Value, target.Id)) return "refused";
        session.Events.Add(actor.Id, step.Value, EventRoles.Target(target.Id), "", ActionEvents.Observers(world, actor, null, EventRoles.Target(target.Id)));
        return "";
    }

    private static void Tell(World.World world, EventLog events, double progress)
    {
        // Only a cartridge with a story entity is told anything.
        if (world.Get(StoryEntity) is null) return;
        Stage.Emit(world, events, StoryEntity, "Direct", Stage.EncodeDirect([new("emotion.progress", SceneMaker.SceneValue.Number(progress))]));
    }

    /// <summary>Starts a reaction to the latest event in the log that is
    /// neither internal nor a move and has an observer able to answer it.
    /// Returns <c>false</c> when there is none.</summary>
    private static bool Kick(World.World world, EventLog log, TalkerLoop loop)
    {
        var events = log.Events;
        for (var i = events.Count - 1; i >= 0; i--)
        {
            var cause = events[i];
            if (EventVerbs.IsInternal(cause.Verb)) continue;
            // Moves are skipped so that walking about never prompts a reaction.
            if (cause.Verb == "Move") continue;
            var mind = NextSpeaker(world, cause);
            if (mind is null) continue;
            loop.ResetChain();
            loop.BeginReaction(mind, cause);
            return true;
        }
        return false;
    }

    /// <summary>Fair rotation: among the event's observers that have a mind,
    /// other than its actor and the player, the one with the lowest floor
    /// sequence wins. Ties break on id.</summary>
    private static Entity NextSpeaker(World.World world, WorldEvent cause)
    {
        Entity best = null; var bestFloor = int.MaxValue;
        // Observers are visited in ordinal id order and only a strictly lower floor replaces the
        // best, so ties fall to the smallest id.
        foreach (var id in cause.Observers.OrderBy(x => x, StringComparer.Ordinal))
        {
            var observer = world.Get(id);
            if (observer?.Mind is null || observer.Id == cause.Actor || observer.Id == world.Player?.Id) continue;
            var floor = world.Clocks.FloorSeq(id);
            if (floor >= bestFloor) continue;
            best = observer; bestFloor = floor;
        }
        return best;
    }
}
