/*
 * Rebuilds, from a recorded Episode and a GameManifest, the chat messages each drafted NPC turn
 * would have been sent, and writes them as one Markdown report. Turns finds drafted turns by
 * scanning for Sense records that decode, and pairs each with its actor's first later Say and
 * Thought. Emit filters the turns by Options and passes each to EmitTurn. EmitTurn replays the
 * episode at the Sense record's cursor and one record later, binds the manifest into each replayed
 * world through Bind, and renders sense, dialog and decision prompts through NpcPromptRenderer.
 * Each message is fenced so its content prints verbatim.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SceneMaker;
using TalkyLlm;
using World;

namespace GameRunner
{
    /// <summary>
    /// Projects a recorded episode through the live turn assembly, printing the
    /// exact model-facing messages each drafted NPC turn would have received.
    /// </summary>
    public static class PromptDump
    {
        public sealed class Options
        {
            /// <summary>
            /// Holds a 1-based turn number in dump order; zero or a negative value shows every
            /// turn.
            /// </summary>
            public int Turn;
            /// <summary>
            /// Holds an actor id or initial display name, compared without case; an empty value
            /// shows every actor.
            /// </summary>
            public string Actor = "";
        }

        /// <summary>
        /// A drafted turn is anchored by its recorded <c>Sense</c>: the dump
        /// re-creates the cartridge at the matching history cursor, builds the
        /// exact context the engine would have built then, and renders it with
        /// the same renderers the gateway calls.
        /// </summary>
        private sealed class DraftedTurn
        {
            /// <summary>
            /// The Sense record's position in data.Records, not its seq; both replay cursors and
            /// the Say/Thought search start from it.
            /// </summary>
            public int Index;
            /// <summary>
            /// The actor's first Say after this sense and before that actor's next sense, or null
            /// when there is none.
            /// </summary>
            public World.WorldEvent Say;
            public World.WorldEvent Thought;
            public string Actor = "";
            /// <summary>
            /// The recorded triggering event, resolved by its <c>seq</c> data.
            /// A real turn saw the world as that trigger left it; the record
            /// before the sense is not always a valid stand-in (a turn answering
            /// its own beat passes over other events in between).
            /// </summary>
            public int CauseSeq = -1;
            public IReadOnlyDictionary<string, SceneValue> Changed =
                new Dictionary<string, SceneValue>();
        }

        public static string Emit(Episode data, GameManifest game, Options o)
        {
            IReadOnlyList<DraftedTurn> turns = Turns(data);
            Dictionary<int, World.WorldEvent> events = new Dictionary<int, World.WorldEvent>();
            // Maps seq to event for resolving CauseSeq; if a seq appears twice, the later record
            // wins.
            foreach (EpisodeRecord record in data.Records) events[record.Event.Seq] = record.Event;
            StringBuilder sb = new StringBuilder();
            sb.Append("# ").Append(
                string.IsNullOrEmpty(data.Meta.Scene) ? "episode" : data.Meta.Scene);
            sb.Append(" — prompt dump\n\n");
            sb.Append("Every drafted NPC turn in the recording, re-rendered as the exact messages\n");
            sb.Append("the engine builds: the classifier (sense) call that opens the turn, then the\n");
            sb.Append("dialog and decision calls. No model is called; the fold replays the recording.\n\n");
            sb.Append("- Turns anchor on recorded Sense events. A persona with no senses and no\n");
            sb.Append("  listeners drafts without leaving one and is not shown.\n");
            sb.Append("- A turn re-drafted after later events may have seen a slightly longer\n");
            sb.Append("  transcript than the one shown.\n\n");
            sb.Append(turns.Count.ToString(CultureInfo.InvariantCulture))
                .Append(turns.Count == 1 ? " drafted turn.\n" : " drafted turns.\n");
            // Spoken persona lines with no turns found mean the recording has no classifier
            // records, so an explanation is added.
            if (turns.Count == 0 && data.Records.Any(r =>
                    r.Event.Verb == "Say" && game.Personas.ContainsKey(r.Event.Actor)))
                sb.Append("\nThe recording carries spoken character lines but no classifier records:\n")
                    .Append("an offline or echo run commits none. Play the recording against a live\n")
                    .Append("gateway to capture turns this projection can reconstruct.\n");
            int shown = 0;
            for (int t = 0; t < turns.Count; t++)
            {
                DraftedTurn turn = turns[t];
                // Filtering uses the turn's 1-based number from the full list, so a turn keeps its
                // number when others are hidden.
                if (o.Turn > 0 && o.Turn != t + 1) continue;
                if (!Matches(data, turn, o.Actor)) continue;
                EmitTurn(sb, data, game, events, turn, t + 1);
                shown++;
            }
            // Says so when the filter hid every turn; an empty recording already reports zero
            // turns above.
            if (shown == 0 && turns.Count > 0)
                sb.Append("\n(no drafted turn matched the filter)\n");
            return sb.ToString();
        }

        /// <summary>
        /// Every drafted turn in record order. A drafting persona commits only
        /// when it has senses or listeners, so a recorded <c>Sense</c> is that
        /// turn's proof of existence; intent may or may not have followed.
        /// </summary>
        private static IReadOnlyList<DraftedTurn> Turns(Episode data)
        {
            List<DraftedTurn> turns = new List<DraftedTurn>();
            for (int r = 0; r < data.Records.Count; r++)
            {
                World.WorldEvent ev = data.Records[r].Event;
                // Sense events that fail to decode are skipped and never count as turns.
                if (ev.Verb != "Sense"
                    || !Senses.Decode(ev, out IReadOnlyDictionary<string, SceneValue> changed,
                                      out IReadOnlyDictionary<string, string> roles)) continue;
                DraftedTurn turn = new DraftedTurn { Index = r, Actor = ev.Actor, Changed = changed };
                // A missing or unparsable seq role leaves CauseSeq at -1, and EmitTurn then falls
                // back to the record before the sense.
                if (roles != null && roles.TryGetValue("seq", out string seq)
                    && int.TryParse(seq, NumberStyles.Integer, CultureInfo.InvariantCulture, out int caused))
                    turn.CauseSeq = caused;
                turns.Add(turn);
            }
            for (int i = 0; i < turns.Count; i++)
            {
                DraftedTurn turn = turns[i];
                int end = data.Records.Count;
                // The search window ends at the same actor's next sense, so a line is not credited
                // to a later turn of that actor; other actors' senses do not end it.
                for (int j = i + 1; j < turns.Count; j++)
                    if (turns[j].Actor == turn.Actor) { end = turns[j].Index; break; }
                // Stops early once both a Say and a Thought have been found.
                for (int r = turn.Index + 1; r < end && (turn.Say == null || turn.Thought == null); r++)
                {
                    World.WorldEvent ev = data.Records[r].Event;
                    if (ev.Actor != turn.Actor) continue;
                    if (ev.Verb == "Say" && turn.Say == null) turn.Say = ev;
                    else if (ev.Verb == "Thought" && turn.Thought == null) turn.Thought = ev;
                }
            }
            return turns;
        }

        private static bool Matches(Episode data, DraftedTurn t, string actor)
        {
            if (actor.Length == 0) return true;
            if (string.Equals(t.Actor, actor, StringComparison.OrdinalIgnoreCase)) return true;
            // Names come from the initial snapshot, so an entity renamed during play matches only
            // its starting name.
            foreach (EntityDto e in data.Initial.Entities)
                if (e.Id == t.Actor
                    && string.Equals(e.Name, actor, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static void EmitTurn(StringBuilder sb, Episode data, GameManifest game,
            IReadOnlyDictionary<int, World.WorldEvent> events, DraftedTurn t, int n)
        {
            long tick = data.Records[t.Index].Tick;
            // The cause is the event named by CauseSeq if found, otherwise the record just before
            // the sense, or null for the first record, which later skips prompt rendering.
            World.WorldEvent cause = t.CauseSeq >= 0 && events.TryGetValue(t.CauseSeq, out World.WorldEvent resolved)
                ? resolved : t.Index > 0 ? data.Records[t.Index - 1].Event : null;
            // The cursor at the sense record feeds the sense prompt, and the cursor one record
            // later feeds dialog and decision. Bind runs on each rebuilt world so it has the
            // manifest's definitions.
            EpisodeState before = data.At(t.Index, w => Bind(w, game));
            EpisodeState after = data.At(t.Index + 1, w => Bind(w, game));
            // May be null if the actor is absent; Title and the check below both allow for that.
            Entity self = after.World.Get(t.Actor);

            sb.Append("\n## ").Append(n.ToString(CultureInfo.InvariantCulture)).Append(". ")
              .Append(Title(self, t.Actor));
            sb.Append(" — tick ").Append(tick.ToString(CultureInfo.InvariantCulture)).Append("\n\n");
            if (cause != null)
                sb.Append("- cause: ").Append(Line(after.World, cause)).Append('\n');
            if (t.Say != null)
            {
                sb.Append("- line: \"").Append(Short(t.Say.Value)).Append('"');
                string by = t.Say.Role("by");
                // The 'by' role names whoever cut the line off, shown with that entity's title.
                if (by != null) sb.Append(" (cut off by ").Append(Title(after.World.Get(by), by)).Append(')');
                sb.Append('\n');
            }
            else sb.Append("- line: (none recorded — silence, or the draft was discarded)\n");
            if (t.Thought != null)
                sb.Append("- thought: \"").Append(Short(t.Thought.Value)).Append("\"\n");
            if (t.Changed.Count > 0)
            {
                sb.Append("- readings: ");
                sb.Append(string.Join(", ",
                    t.Changed.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                        .Select(kv => kv.Key + "=" + DataValues.Encode(kv.Value))));
                sb.Append('\n');
            }
            Persona persona = PersonaSystem.Get(after.World, self);
            // Without a mind, a persona or a cause, the turn ends after its summary lines and no
            // prompts are printed.
            if (self?.Mind == null || persona == null || cause == null)
            {
                sb.Append("\n(this turn's persona is not in the cartridge; prompts not reconstructable)\n");
                return;
            }
            string brain = persona.Brain ?? "";
            // An empty cause actor is passed to Overhear as a null speaker.
            string speaking = cause.Actor.Length == 0 ? null : cause.Actor;
            // Asks come from the world before the sense; when there are none, no sense section is
            // printed.
            IReadOnlyList<SenseAsk> asks = before.World.Programs.Sense(persona.Id).Asks;
            if (asks.Count > 0)
            {
                Entity mind = before.World.Get(t.Actor);
                if (mind != null && mind.Mind != null)
                {
                    NpcTurnContext context = NpcTurn.Transcript(before.World, mind, before.History,
                        new World.WorldEvent[] { cause }, 0, TalkerLoop.Overhear(before.World, mind.Id, speaking));
                    // Asks are grouped by scope, and each group gets its own sense chat, so one
                    // turn can print several sense sections.
                    foreach (IGrouping<SenseScope, SenseAsk> scope in asks.GroupBy(x => x.Type.Scope))
                        Messages(sb, "sense", NpcPromptRenderer.RenderSenseChat(context, scope.ToArray(),
                            Instructions(game, brain, NpcPhase.Sense)));
                }
            }
            NpcTurnContext turn = NpcTurn.Build(after.World, self, after.History,
                new World.WorldEvent[] { cause }, 0, game.Actions,
                TalkerLoop.Overhear(after.World, self.Id, speaking), "", "");
            Messages(sb, "dialog", NpcPromptRenderer.RenderDialogChat(turn, Instructions(game, brain, NpcPhase.Dialog)));
            // The decision prompt receives the recorded line, or an empty string when the turn
            // stayed silent.
            Messages(sb, "decision", NpcPromptRenderer.RenderDecisionChat(turn,
                t.Say?.Value ?? "", Instructions(game, brain, NpcPhase.Decision)));
        }

        /// <summary>
        /// Replayed worlds are given the manifest's prefabs, programs, personas and duets before
        /// Look.Bind runs on them.
        /// </summary>
        private static void Bind(World.World world, GameManifest game)
        {
            world.Prefabs = game.Prefabs;
            world.Programs = game.Programs;
            world.Personas = game.Personas;
            world.Duets = game.Duets;
            Look.Bind(world);
        }

        /// <summary>
        /// Looks up per-phase instructions for the persona's brain; a persona without a brain is
        /// looked up under an empty name.
        /// </summary>
        private static string Instructions(GameManifest game, string brain, NpcPhase phase)
            => game.Llm.Brain(brain, phase).Instructions;

        /// <summary>
        /// Writes a '### phase · role' heading for each message, with its content in a fence.
        /// </summary>
        private static void Messages(StringBuilder sb, string phase,
            IReadOnlyList<TalkyMessage> messages)
        {
            foreach (TalkyMessage message in messages)
            {
                sb.Append("\n### ").Append(phase).Append(" · ")
                    .Append(message.Role.ToString().ToLowerInvariant()).Append("\n\n");
                string fence = Fence(message.Content);
                sb.Append(fence).Append('\n').Append(message.Content).Append('\n')
                    .Append(fence).Append('\n');
            }
        }

        /// <summary>
        /// A body whose longest backtick run is 6 gets a 7-backtick fence, and a body with runs of
        /// 3 or fewer gets 4, so the content can never close its own fence.
        /// </summary>
        private static string Fence(string body)
        {
            int longest = 0, run = 0;
            foreach (char c in body)
            {
                run = c == '`' ? run + 1 : 0;
                longest = Math.Max(longest, run);
            }
            return new string('`', Math.Max(4, longest + 1));
        }

        private static string Title(Entity e, string id)
        {
            string name = e?.Name;
            // Returns 'Name (id)', or the bare id when the entity is null, has no name, or is
            // named the same as its id.
            return string.IsNullOrEmpty(name) || name == id ? id : name + " (" + id + ")";
        }

        private static string Line(World.World world, World.WorldEvent ev)
        {
            StringBuilder sb = new StringBuilder();
            // Produces lines such as '[12] Ann (ann) Say Bob (bob): "hello"', adding target, '→
            // object' and value only when present.
            sb.Append('[').Append(ev.Seq.ToString(CultureInfo.InvariantCulture)).Append("] ")
              .Append(Title(world.Get(ev.Actor), ev.Actor)).Append(' ').Append(ev.Verb);
            if (ev.Target is { Length: > 0 }) sb.Append(' ').Append(Title(world.Get(ev.Target), ev.Target));
            if (ev.Object is { Length: > 0 }) sb.Append(" → ").Append(Title(world.Get(ev.Object), ev.Object));
            if (ev.Value.Length > 0) sb.Append(": \"").Append(Short(ev.Value)).Append('"');
            return sb.ToString();
        }

        private static string Short(string value)
        {
            string one = value.Replace("\r", "").Replace('\n', ' ');
            // Output never exceeds 160 characters: longer text keeps 159 characters plus an
            // ellipsis.
            return one.Length > 160 ? one.Substring(0, 159) + "…" : one;
        }
    }
}
