/*
 * Compiles every formula of a game manifest in one pass, template formulas as template programs
 * and the rest as CEL programs, recording each failure as a "site: error" line instead of
 * stopping. Each successful program's syntax trees are scanned for sense asks, which are gathered
 * per owning persona into SensePlanBuilder instances. After all formulas, each persona in ordinal
 * id order gets a sense plan stored in Programs under its id, empty if it owns no asks, and plans
 * over 24 asks are reported. The caller receives the compiled Programs and the problem list
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cel;
using Drama;
using World;

namespace GameRunner
{
    /// <summary>
    ///     Compiles every cartridge program in one pass, and scans the compiled forms
    ///     for the senses each character reads — computed once, off the hot path.
    /// </summary>
    public static class Compile
    {
        public static Programs Cartridge(GameManifest game, out IReadOnlyList<string> problems)
        {
            var found = new List<string>();
            var programs = new Programs();
            // The function set is built over a new, empty World rather than any live one.
            var functions = Scripting.Functions(new World.World());
            var senses = new Dictionary<string, SensePlanBuilder>(StringComparer.Ordinal);
            foreach (var formula in Formulas.All(game))
            {
                // Blank or whitespace-only sources produce neither a program nor a problem.
                if (formula.Source.Trim().Length == 0)
                {
                    continue;
                }

                if (formula.Template)
                {
                    var program = TemplateProgram.Compile(formula.Source, formula.Scope, functions, out var error);
                    if (program != null)
                    {
                        programs.Add(formula.Source, program);
                        // A template holds several programs; the syntax trees of all of them are
                        // scanned into the same owner's plan.
                        CollectSenses(formula, program.Programs().Select(p => p.Ast), game, found, senses);
                    }
                    else
                    {
                        found.Add($"{formula.Site}: {error}");
                    }

                    continue;
                }

                {
                    // The bare block gives this branch its own program and error variables; only
                    // CEL compilation receives the expected result type.
                    var program = CelProgram.Compile(formula.Source, formula.Scope, functions, formula.Expect, out var error);
                    if (program != null)
                    {
                        programs.Add(formula.Source, program);
                        CollectSenses(formula, new[] { program.Ast }, game, found, senses);
                        continue;
                    }

                    found.Add($"{formula.Site}: {error}");
                }
            }

            // Ordinal ordering keeps the size problems in a stable order from run to run.
            foreach (var (id, persona) in game.Personas.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                // Builders made for an owner id that is not a persona are never built or stored.
                var plan = senses.TryGetValue(id, out var builder) ? builder.Build() : SensePlan.Empty;
                programs.Add(id, plan);
                // The oversized plan is still stored; exceeding 24 asks only adds a problem.
                if (plan.Asks.Count > 24)
                {
                    found.Add($"{id}: carries {plan.Asks.Count} sense asks; the ceiling is 24");
                }
            }

            problems = found;
            return programs;
        }

        /// <summary>
        ///     Collects the sense asks in a formula's compiled roots into the plan of the
        ///     character that owns the formula. A formula without an owner may not sense
        ///     at all; unknown named senses, asks picked from two different choice lists
        ///     and the scanner's own messages are reported.
        /// </summary>
        private static void CollectSenses(Formula formula, IEnumerable<Expr> roots, GameManifest game, List<string> found, Dictionary<string, SensePlanBuilder> senses)
        {
            // A formula with no owner may not sense at all; any ask, named sense or scanner
            // message triggers one report per formula, however many uses it has.
            if (formula.SenseOwner.Length == 0)
            {
                var used = false;
                foreach (var root in roots)
                {
                    Senses.Scan(root, _ => used = true, _ => used = true, _ => used = true);
                }

                if (used)
                {
                    found.Add($"{formula.Site}: sense answers a character's own mind; ask it in a persona prompt or when block");
                }

                return;
            }

            if (!senses.TryGetValue(formula.SenseOwner, out var builder))
            {
                // Builders are created on the first ask for an owner, so owners with no asks keep
                // none.
                builder = senses[formula.SenseOwner] = new SensePlanBuilder();
            }

            foreach (var root in roots)
            {
                Senses.Scan(
                    root,
                    ask =>
                    {
                        // False means the same ask was seen before with different choices; the
                        // first version stays in the plan.
                        if (!builder.Add(ask))
                        {
                            found.Add($"{formula.Site}: '{ask.Ask}' is picked from two different choice lists");
                        }
                    },
                    name =>
                    {
                        // Named senses resolve through the owning persona's own Senses table, then
                        // go through the same duplicate check as inline asks.
                        if (!game.Personas[formula.SenseOwner].Senses.TryGetValue(name, out var ask))
                        {
                            found.Add($"{formula.Site}: unknown named sense '{name}'");
                            return;
                        }

                        if (!builder.Add(ask))
                        {
                            found.Add($"{formula.Site}: '{ask.Ask}' is picked from two different choice lists");
                        }
                    },
                    message => found.Add($"{formula.Site}: {message}")
                );
            }
        }

        /// <summary>Accumulates the distinct asks one character's formulas pass to sense.</summary>
        private sealed class SensePlanBuilder
        {
            public bool Add(SenseAsk ask)
            {
                // A repeated ask must offer the same choices in the same order.
                if (_seen.TryGetValue(ask.Key, out var existing))
                {
                    // Example: "mood" first seen with options calm, angry; a later "mood" with
                    // angry, calm returns false, while an identical list returns true and adds
                    // nothing.
                    return existing.Options.SequenceEqual(ask.Options, StringComparer.Ordinal);
                }

                _seen[ask.Key] = ask;
                _asks.Add(ask);
                return true;
            }

            public SensePlan Build()
            {
                return new SensePlan(_asks);
            }

            /// <summary>
            /// _asks keeps first-seen order for the built plan, while _seen indexes the same asks
            /// by key for the duplicate check.
            /// </summary>
            private readonly List<SenseAsk> _asks = new List<SenseAsk>();
            private readonly Dictionary<string, SenseAsk> _seen = new Dictionary<string, SenseAsk>(StringComparer.Ordinal);
        }
    }
}
