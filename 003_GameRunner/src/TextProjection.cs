/*
 * Builds a text-only snapshot of the game for a client. It gathers the player's position and
 * facing, what they perceive, who they can talk to, available actions, HUD status and narrative
 * beats from the event log. View observes once and derives both the perception and talker lists
 * from that one result. Beats walks the log from an index, and EventBeat keeps or drops each event
 * by its verb and by whether the player can witness it.
 */
namespace GameRunner;

public static class TextProjection
{
    public static TextView View(GameManifest game, World.World world, DialogueSession dialogue, int from,
        int turn = 0, string feedback = "")
    {
        var player = world.Player;
        // With no player, the view carries a null player and empty perception, talker and action
        // lists. Beats still runs with a null player, so narration, titles and handoffs still
        // reach the client. The finished flag is true whenever the world's Outcome string is
        // non-empty.
        if (player == null) return new TextView("view", turn, world.Turn, game.Title, game.Cartridge.Description,
            feedback, null, [], [], [], Beats(world, dialogue.Events, from, null), Status(world),
            world.Outcome.Length > 0, OutcomeRules.Label(game.Outcomes, world.Outcome));
        var percepts = World.Perception.Observe(world, player, 12d);
        var perceptions = percepts.Select(p => new TextPercept(p.Entity.Id, Name(p.Entity), p.Desc, p.Location, p.Entity.Person)).ToList();
        var talkers = percepts.Where(p => dialogue.CanTalkTo(p.Entity)).Select(p => new TextTalker(p.Entity.Id, Name(p.Entity))).ToList();
        var actions = World.Affordances.For(world, player).Select(Action).ToList();
        var position = world.WorldPosition(player);
        return new TextView("view", turn, world.Turn, game.Title, game.Cartridge.Description, feedback,
            new TextPlayer(player.Id, Name(player), position.X, position.Z, world.WorldRotationAt(player, world.Time).Y),
            perceptions, talkers, actions, Beats(world, dialogue.Events, from, player), Status(world),
            world.Outcome.Length > 0, OutcomeRules.Label(game.Outcomes, world.Outcome));
    }

    /// <summary>
    /// Uses the spec's id when the affordance has a spec; otherwise it slugs the action, passing
    /// "action" as the fallback argument.
    /// </summary>
    public static string ActionId(World.Affordance a) => a.Spec?.Id ?? World.Ids.Slug(a.Action, "action");
    private static TextAction Action(World.Affordance a) => new(ActionId(a), a.Verb, a.Label, a.Target.Id, Name(a.Target), a.Object?.Id ?? "", a.Object == null ? "" : Name(a.Object));

    internal static IReadOnlyList<TextBeat> Beats(World.World world, World.EventLog log, int from, World.Entity? player)
    {
        var beats = new List<TextBeat>();
        // Shared across the whole range, so each actor yields at most one Move beat per call and
        // later moves by that actor are dropped.
        var movementActors = new HashSet<string>(StringComparer.Ordinal);
        var voice = player == null ? "" : World.Perception.Voice(world);
        // The clamp makes a negative start read from 0, and a start past the end yields no beats.
        // For example, from = -3 with 5 events reads indices 0 to 4.
        for (var i = Math.Clamp(from, 0, log.Events.Count); i < log.Events.Count; i++)
        {
            var beat = EventBeat(world, log.Events[i], player, movementActors, voice);
            if (beat != null) beats.Add(beat);
        }
        return beats;
    }

    internal static TextBeat? EventBeat(World.World world, World.WorldEvent e, World.Entity? player,
        HashSet<string>? moved = null, string? voice = null)
    {
        // Narrate, Cinematic and Handoff are handled before the player check, so they produce
        // beats even without a player or observers.
        if (e.Verb == "Narrate") return e.Value.Length == 0 ? null : Beat(world, e, "narration", e.Value);
        if (e.Verb == "Cinematic")
        {
            var cue = World.CinematicCue.Parse(e.Value, world.Turn);
            if (cue.Text.Length == 0) return null;
            // For example, text "Act One" with subtitle "Dawn" gives "Act One — Dawn".
            var text = cue.Subtitle.Length == 0 ? cue.Text : cue.Text + " — " + cue.Subtitle;
            return Beat(world, e, "title", text);
        }
        if (e.Verb == "Handoff")
        {
            var h = World.HandoffCue.Parse(e.Value);
            return h.Label.Length == 0 ? null : Beat(world, e, "handoff", h.Label);
        }
        if (e.Verb == "Outcome" || player == null) return null;
        voice ??= World.Perception.Voice(world);
        // An event is visible only if the player acted, the actor is the narrating voice, or the
        // player is listed among its observers.
        if (e.Actor != player.Id && e.Actor != voice && !e.Observers.Contains(player.Id)) return null;
        if (e.Verb == "Say") return e.Value.Length == 0 ? null : Beat(world, e, "speech", e.Value);
        // Thoughts are shown only when the player is the thinker.
        if (e.Verb == "Thought") return e.Actor != player.Id || e.Value.Length == 0 ? null : Beat(world, e, "thought", e.Value);
        if (e.Verb == "Move" || (e.Verb == "Turn" && e.Actor == player.Id))
        {
            // HashSet.Add returns false for an actor already seen, so repeat moves are skipped.
            // When moved is null, every Move gets a beat.
            if (e.Verb == "Move" && moved != null && !moved.Add(e.Actor)) return null;
            var actor = e.Actor == player.Id ? "You" : Name(world, e.Actor);
            // Turns by other actors skip this branch and fall through to the checks below.
            var text = e.Verb == "Turn" ? "You turn." : $"{actor}{(e.Actor == player.Id ? " move." : " moves.")}";
            return Beat(world, e, "movement", text);
        }
        if (e.Verb is "Enter" or "Exit")
        {
            var actor = e.Actor == player.Id ? "You" : Name(world, e.Actor);
            var target = Name(world, e.Target);
            return Beat(world, e, "movement", $"{actor} {(e.Verb == "Enter" ? "enter " : "leave ")}{target}.");
        }
        if (World.EventVerbs.IsInternal(e.Verb) || e.Verb == "Inside") return null;
        // Duet values are pipe-separated, and only the first segment is shown.
        return Beat(world, e, "action", e.Verb == "Duet" ? e.Value.Split('|')[0] : e.Value);
    }

    internal static TextBeat Beat(World.World world, World.WorldEvent e, string kind, string text) =>
        new(e.Seq, kind, text, e.Actor, Name(world, e.Actor), e.Verb, e.Target ?? "", Name(world, e.Target),
            e.Object ?? "", Name(world, e.Object));

    internal static IReadOnlyList<TextStatus> Status(World.World world) => Hud.Tick(world).Select(f =>
        new TextStatus(f.Title, f.Lines, f.Actors.Select(a => new TextStatusActor(a.Id, a.Name, a.Mood, a.Meter, a.Player)).ToList())).ToList();
    internal static string Name(World.Entity e) => e.Name.Length > 0 ? e.Name : e.Id;
    /// <summary>
    /// A null or empty id gives "", and an id with no matching entity is shown as the raw id.
    /// </summary>
    private static string Name(World.World world, string? id) => string.IsNullOrEmpty(id) ? "" : (world.Get(id) is { } entity ? Name(entity) : id);
}
