using System;
using System.Collections.Generic;
using System.Linq;
using Cel;
using SceneMaker;
using World;

namespace GameRunner;

/// <summary>One authored scene card. The player-facing layer: a purpose, who's cast,
/// what "done" looks like, and how long it's budgeted. Nothing here is a beat id.</summary>
public sealed class ArcCard
{
    public string Id = "";
    public string Purpose = "";
    public IReadOnlyList<string> Cast = Array.Empty<string>();
    /// <summary>Condition that marks the scene as satisfied; empty for none.</summary>
    public string Until = "";
    /// <summary>Authored turn proposal for this scene.</summary>
    public int Turns = 1;
    public string Next = "";
    /// <summary>Cue played when the budget is spent before the condition holds.</summary>
    public string Anchor = "";
}

/// <summary>
/// Walks the authored cards in order. Entering a card publishes its purpose and id
/// as the story's direction; the card is left when its condition holds, or when its
/// turn budget is spent, by playing its anchor cue. A spent card without an anchor
/// marks the scene incomplete and the arc stops.
/// One Tick per deliberation.
/// </summary>
public sealed class ArcDirector
{
    private readonly IReadOnlyList<ArcCard> _cards;

    /// <summary>Per-card turn budgets: the run's turn total split over the cards'
    /// authored turns (<see cref="Allocate"/>); empty when the run is untimed.</summary>
    private readonly IReadOnlyList<int> _budget;

    private int _entered; // deliberation at which the current card was entered
    private int _at = -1;

    /// <summary>Why the director stopped before the arc was complete: the scene
    /// whose budget ran out without its condition holding, or null if it never stopped.</summary>
    public string? Incomplete { get; private set; }

    /// <summary>One clock total split by authored weight: proposals clamped to
    /// [1, <paramref name="cap"/>] and scaled to the total exactly (largest
    /// remainder, so the parts always resum to it).</summary>
    public static List<int> Allocate(int total, IReadOnlyList<int> proposed, int cap)
    {
        // Each proposal is clamped to [1, cap] before weighting, so a zero or negative authored
        // Turns still gets at least one turn.
        var weights = proposed.Select(x => Math.Clamp(x, 1, cap)).ToList();
        // A total of zero or less means there is nothing to split, so the clamped proposals come
        // back unscaled.
        if (total <= 0) return weights;
        var weight = weights.Sum();
        // For example, a total of 10 over weights [1,1,1] gives exact shares of 3.33 each, floors
        // [3,3,3] summing to 9, and the loop below raises one to reach [4,3,3].
        var exact = weights.Select(x => total * x / (double)weight).ToList();
        var floor = exact.Select(x => Math.Clamp((int)Math.Floor(x), 1, cap)).ToList();
        while (floor.Sum() < total)
        {
            int bi = -1; double br = double.MinValue;
            for (int i = 0; i < floor.Count; i++)
                if (floor[i] < cap && exact[i] - floor[i] > br) { br = exact[i] - floor[i]; bi = i; }
            if (bi < 0) break; // everything at cap: sums to less than total
            floor[bi]++;
        }
        while (floor.Sum() > total) // proposals exceeding total with room to shrink
        {
            int bi = -1; double br = double.MaxValue;
            for (int i = 0; i < floor.Count; i++)
                if (floor[i] > 1 && exact[i] - floor[i] < br) { br = exact[i] - floor[i]; bi = i; }
            if (bi < 0) break;
            floor[bi]--;
        }
        return floor;
    }

    public bool Done => _at >= _cards.Count;

    public ArcDirector(IReadOnlyList<ArcCard> cards, int maxTurns)
    {
        _cards = cards;
        // When maxTurns is zero or less, the budget list stays empty and cards are left only when
        // their condition holds.
        _budget = maxTurns <= 0
            ? Array.Empty<int>()
            : Allocate(maxTurns, cards.Select(c => c.Turns).ToList(), maxTurns);
    }

    /// <summary>Step the arc by at most one scene. Called once per deliberation.</summary>
    /// <param name="deliberations">How many beats have fired since the run
    /// started: the arc's clock.</param>
    /// <param name="note">Decision-log line, e.g. "arc evidence_of_the_outage:
    /// satisfied after 4 turns".</param>
    public void Tick(World.World world, EventLog events, int deliberations,
        Action<string>? note)
    {
        if (Done || Incomplete != null) return;
        // Until a "story" entity exists, the arc waits without entering any card or starting any
        // clock.
        if (world.Get("story") == null) return;

        // The first tick only enters card 0 and returns, so that card's condition is first tested
        // on the next tick.
        if (_at < 0) { Enter(0, world, events, deliberations, note); return; }

        var card = _cards[_at];
        // The condition is checked before the budget, so a condition that holds on the last
        // budgeted turn still counts as satisfied rather than spent.
        if (card.Until.Length > 0
            && Scripting.Cond(world, card.Until, Scope(), new Site("story", card.Id, "until", -1, -1)))
        {
            if (note != null) note($"arc {card.Id}: satisfied after {deliberations - _entered} turns");
            Enter(_at + 1, world, events, deliberations, note);
            return;
        }

        // A card's turns count from the deliberation at which it was entered, so a card entered at
        // 7 with a budget of 3 is spent at 10.
        if (_budget.Count == 0 || deliberations - _entered < _budget[_at]) return;

        if (card.Anchor.Length > 0)
        {
            if (note != null) note($"arc {card.Id}: budget spent; playing anchor '{card.Anchor}'");
            // The anchor is queued and the arc moves on at once; the anchor plays in place of the
            // condition and is not checked against it.
            world.QueueCue(card.Anchor, null);
            Enter(_at + 1, world, events, deliberations, note);
            return;
        }

        // Setting Incomplete is terminal, because the first line of Tick returns on it from then
        // on.
        Incomplete = card.Id;
        if (note != null)
            note($"arc {card.Id}: budget spent and '{(card.Until.Length > 0 ? card.Until : "(no until)")}' never held — scene incomplete, stopping");
    }

    private void Enter(int index, World.World world, EventLog events, int deliberations, Action<string>? note)
    {
        _at = index;
        _entered = deliberations;
        // Going past the last card, including entering index 0 of an empty arc, clears the
        // published direction and scene rather than leaving the last card's values in place.
        if (Done)
        {
            Stage.Emit(world, events, "story", "Direct", Stage.EncodeDirect(new[]
            {
                new KeyValuePair<string, SceneValue>("state.direction", SceneValue.String("")),
                new KeyValuePair<string, SceneValue>("state.scene", SceneValue.String(""))
            }));
            if (note != null) note($"arc complete: {_cards.Count} scenes");
            return;
        }
        var card = _cards[_at];
        Stage.Emit(world, events, "story", "Direct", Stage.EncodeDirect(new[]
        {
            new KeyValuePair<string, SceneValue>("state.direction", SceneValue.String(card.Purpose)),
            new KeyValuePair<string, SceneValue>("state.scene", SceneValue.String(card.Id))
        }));
        if (note != null)
            note($"arc {card.Id}{(_budget.Count > 0 ? $" ({_budget[_at]} turns)" : "")}: {card.Purpose}");
    }

    private static IReadOnlyDictionary<string, CelValue> Scope()
    {
        return new Dictionary<string, CelValue>
        {
            ["actor"] = Scripting.Id("story"),
            ["target"] = Scripting.Id(""),
            ["object"] = Scripting.Id("")
        };
    }
}
