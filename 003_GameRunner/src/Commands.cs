/*
 * Routes one line of shell input. When the manifest enables slash commands and the line is one, it
 * is split into a command word and a remainder and handled here; any other line goes to the talker
 * loop with the listener. Slash commands either finish here with feedback text, or return an
 * operation such as toggling the log, saving or quitting for the caller to carry out. The /do path
 * matches a verb and argument prefix against the player's current affordances and performs the
 * first match through RunAffordance, which callers may also invoke directly.
 */
using System;
using System.Linq;
using World;

namespace GameRunner
{
    /// <summary>
    ///     Enacts the shell's command grammar. One line is either left to the loop or
    ///     handled here.
    /// </summary>
    public static class Commands
    {
        public static CommandResult Submit(string line, string listener, GameManifest game, World.World world, TalkerLoop loop, DialogueSession session)
        {
            if (game.Ui.SlashCommands
                && SlashCommands.IsSlash(line))
            {
                return RunSlash(line, game, world, loop, session);
            }

            // Only the loop decides acceptance here; no feedback or operation is attached.
            return new CommandResult(loop.Submit(line, listener), Feedback: "", CommandOperation.None, Argument: "");
        }

        private static CommandResult RunSlash(string line, GameManifest game, World.World world, TalkerLoop loop, DialogueSession session)
        {
            var (word, rest) = SlashCommands.Split(line);
            // Words are matched exactly, and any word not listed yields feedback rather than
            // falling back to the loop.
            switch (word)
            {
                case "do":
                    return RunDo(rest, game, world, loop, session);
                case "as":
                    return RunAs(rest, world);
                case "log":
                    return Op(CommandOperation.ToggleLog);
                case "menu":
                    return Op(CommandOperation.OpenMenu);
                case "quit":
                    return Op(CommandOperation.Quit);
                case "dump":
                    return Done(DumpState(world));
                case "save":
                    // Everything after the command word is passed on as the save argument,
                    // possibly empty.
                    return Op(CommandOperation.Save, argument: rest);
                case "replay":
                    return Op(CommandOperation.Replay);
                default:
                    return Done("Unknown command.");
            }
        }

        private static CommandResult RunDo(string arg, GameManifest game, World.World world, TalkerLoop loop, DialogueSession session)
        {
            var player = world.Player;
            var affordances = Affordances.For(world, player);
            // Verbs are deduplicated so SplitDo sees each candidate once; it picks the verb from
            // this list and returns the rest of the argument as a prefix.
            var verbs = affordances.Select(a => a.Verb).Distinct().ToList();
            var (verb, prefix) = SlashCommands.SplitDo(arg, verbs);
            if (verb == null)
            {
                return Done("Do what?");
            }

            // Several affordances may share a verb; the first in Affordances.For order whose
            // arguments match the prefix is performed.
            var match = affordances.FirstOrDefault(a => a.Verb == verb && a.MatchesArgs(prefix));
            return match != null ? RunAffordance(match, game, world, loop, session) : Done("You can't do that right now.");
        }

        /// <summary>Performs one affordance — the button press.</summary>
        public static CommandResult RunAffordance(Affordance a, GameManifest game, World.World world, TalkerLoop loop, DialogueSession session)
        {
            // Any non-empty outcome ends play, so no action runs and the world is left unchanged.
            if (world.Outcome.Length > 0)
            {
                return Done("The playthrough is over.");
            }

            var player = world.Player;
            // The reaction chain is reset before either path starts a new reaction.
            loop.ResetChain();
            if (a.Spec != null)
            {
                var ev = session.PerformAction(player, a.Spec, a.Target);
                loop.StartReaction(ev, a.Spec);
                return Done();
            }

            // If the manifest has no entry for this action, ps keeps its default and is still
            // passed to the session.
            game.Actions.TryGetValue(a.Action, out var ps);
            if (WorldActions.ApplyBuiltin(world, player.Id, a.Action, a.Target.Id, a.Object?.Id))
            {
                var ev = session.RememberPlayerAction(ps, a.Action, a.Target.Id, a.Object?.Id, value: "");
                loop.StartReaction(ev, ps);
                return Done();
            }

            // When the builtin refuses, Give, Place and Support have their own text; every other
            // refused action reports the hand as not free.
            return Done(
                a.Action == "Give" ? "You can't give that right now."
                : a.Action == "Place" ? "You can't place that there."
                : a.Action == "Support" ? "You can't do that there."
                : "Your hand is not free."
            );
        }

        private static CommandResult RunAs(string arg, World.World world)
        {
            // An exact id lookup comes first; only if it finds nothing is the normalised name
            // search tried.
            var entity = world.Get(arg) ?? FindEntity(world, arg);
            if (entity == null)
            {
                return Done("No such entity.");
            }

            // Later commands act through world.Player, so they now act as this entity.
            world.AttachPlayer(entity.Id);
            return Done("You are now " + (entity.Name.Length > 0 ? entity.Name : entity.Id) + ".");
        }

        private static string DumpState(World.World world)
        {
            var p = world.Player;
            var held = world.HeldBy(p.Id);
            var affordances = Affordances.For(world, p);
            // A null held entity, or one with a null name, prints "nothing".
            return $"{p.Id} holding {(held?.Name) ?? "nothing"}; {affordances.Count} affordances";
        }

        /// <summary>
        /// Splits on spaces and underscores, drops every "the" in any case, lowercases and joins,
        /// so "The_Old Key" and "old key" both become "oldkey".
        /// </summary>
        private static string Key(string value)
        {
            return string.Concat(value.Split(new[] { ' ', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => !string.Equals(w, "the", StringComparison.OrdinalIgnoreCase))
                .Select(w => w.ToLowerInvariant()));
        }

        private static World.Entity? FindEntity(World.World world, string name)
        {
            var key = Key(name);
            foreach (var e in world.Entities)
            {
                // Returns the first entity in world.Entities order whose id or name normalises to
                // the same key.
                if (Key(e.Id) == key || Key(e.Name) == key)
                {
                    return e;
                }
            }

            return null;
        }

        /// <summary>
        /// Finished commands are always accepted, even when the feedback reports a failure.
        /// </summary>
        private static CommandResult Done(string feedback = "")
        {
            return new CommandResult(Accepted: true, feedback, CommandOperation.None, Argument: "");
        }

        private static CommandResult Op(CommandOperation operation, string argument = "")
        {
            return new CommandResult(Accepted: true, Feedback: "", operation, argument);
        }
    }
}
