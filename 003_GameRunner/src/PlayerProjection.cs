/*
 * Builds the snapshot a player-side consumer receives, plus a hex revision string for detecting
 * change. The UI-only Observe covers screens without a world and fills every world list with an
 * empty array. The full Observe combines the text projection view with visible speech, character
 * and control regions, the cinematic card, an activity label and event beats. Revisions fold their
 * inputs through Fnv into 16 hex digits. The public world Revision computes the same speech, card,
 * characters and controls as the full Observe, so polling it matches the revision an observation
 * carries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using World;

namespace GameRunner;

/// <summary>The complete cinematic policy a human receives after a graphical frame.
/// Controls and speech are already chosen, camera-projected hit regions; img2text receives
/// no scene JSON, coordinate separator or prefab metadata.</summary>
public static class PlayerProjection
{
    /// <summary>
    /// Sequence, turn and tick are zero here, activity is "ui" and the speaker is empty. Only the
    /// screen, notice and controls vary.
    /// </summary>
    public static PlayerObservation Observe(GameUi ui, int w, int h, string title = "")
    {
        var controls = ui.PlayerControls;
        return new PlayerObservation("observation", 1, Revision(ui), 0,
            ui.Screen.ToString().ToLowerInvariant(), "ui", "", Accepts(null, controls),
            new PlayerViewport(w, h), 0, 0, title, "", ui.Notice,
            null, null, Array.Empty<TextPercept>(), Array.Empty<TextTalker>(), Array.Empty<TextAction>(),
            Array.Empty<TextBeat>(), Array.Empty<PlayerSpeech>(), Array.Empty<PlayerCharacter>(), controls,
            Array.Empty<TextStatus>(), false, "");
    }

    public static PlayerObservation Observe(GameManifest game, World.World world,
        DialogueSession dialogue, TalkerLoop loop, GameUi ui, Camera.Rig rig, int w, int h, int after = -1)
    {
        // The event count is both the observation's sequence and the default start index for beats
        // when after is negative.
        int seq = dialogue.Events.Events.Count;
        var view = TextProjection.View(game, world, dialogue, seq, loop.Deliberations);
        var speech = Speech(world, loop.Feed);
        var characters = ui.PlayerCharacters(rig, w, h);
        var controls = ui.PlayerControls;
        var card = Card(world, loop.Turn);
        var activity = Activity(world, loop, ui, speech);
        // While thinking, the speaker is the thinking target. Otherwise it is the last visible
        // speech line's speaker, or "" when there is none.
        var speaker = loop.Thinking ? loop.ThinkingTarget : speech.LastOrDefault()?.Speaker ?? "";
        var accepts = Accepts(view, controls);
        var revision = Revision(world, loop, ui, characters, controls, speech, card);
        return new PlayerObservation("observation", 1, revision, seq,
            ui.Screen.ToString().ToLowerInvariant(), activity, speaker, accepts,
            new PlayerViewport(w, h), view.Turn, view.Tick, view.Title, view.Description, ui.Notice,
            card, view.Player, view.Percepts, view.Talkers, view.Actions, Beats(world, dialogue.Events, after < 0 ? seq : after,
                world.Player), speech, characters, controls, view.Status, view.Ended, view.Outcome);
    }

    /// <summary>Every monotonic revision input for the visible channel. A timed ephemeral card is deliberately
    /// not real-time UI chrome: exactly one revision exists for showing it and—at expiry—one for retracting it.
    /// Live beat/speech clocks deliberately do not advance this poll; changes to their finite revealed text do.</summary>
    public static string Revision(World.World world, TalkerLoop loop, GameUi ui, Camera.Rig rig, int w, int h) =>
        Revision(world, loop, ui, ui.PlayerCharacters(rig, w, h), ui.PlayerControls,
            Speech(world, loop.Feed), Card(world, loop.Turn));

    public static string Revision(GameUi ui)
    {
        // This starts from the same initial value as the full revision, but folds in only the
        // screen, the notice and the controls.
        long H = Controls(Fnv.Text(Fnv.Add(-3750763034362895579L, (int)ui.Screen), ui.Notice),
            ui.PlayerControls);
        // Casting to ulong makes a negative hash print as exactly 16 lowercase hex digits; for
        // example -1 gives "ffffffffffffffff".
        return ((ulong)H).ToString("x16", CultureInfo.InvariantCulture);
    }

    private static PlayerCard Card(World.World world, int tick)
    {
        CinematicCue cue = world.Cinematic;
        // A card exists only while the cue's alpha at this tick is positive and its text or
        // subtitle is non-empty.
        return cue == null || cue.Alpha(tick) <= 0 || (cue.Text.Length == 0 && cue.Subtitle.Length == 0)
            ? null : new PlayerCard(cue.Text, cue.Subtitle);
    }

    /// <summary>
    /// Say events are not emitted where they occur. Instead, each is emitted at its "Speech End"
    /// event, whose Value holds the Say's Seq. For example, Say seq 12 with a later Speech End of
    /// value "12" yields one beat at the Speech End's position.
    /// </summary>
    private static IReadOnlyList<TextBeat> Beats(World.World world, EventLog log, int after, Entity player)
    {
        var beats = new List<TextBeat>();
        // One set is shared by every EventBeat call in this pass.
        var mentioned = new HashSet<string>(StringComparer.Ordinal);
        string foreignVoice = player == null ? "" : Perception.Voice(world);
        Dictionary<int, WorldEvent> sayBySeq = null;
        // The start index is clamped, so a negative after starts at 0 and one past the end yields
        // no beats.
        for (int i = Math.Clamp(after, 0, log.Events.Count); i < log.Events.Count; i++)
        {
            var e = log.Events[i];
            if (e.Verb == "Say") continue;
            if (e.Verb == "Speech End" && int.TryParse(e.Value, out int said))
            {
                // The lookup is built only once, at the first Speech End, and covers the whole
                // log. A Say logged before after can therefore still be matched.
                sayBySeq ??= log.Events.Where(x => x.Verb == "Say").ToDictionary(x => x.Seq);
                if (sayBySeq.TryGetValue(said, out var alsoSay))
                {
                    var beat = TextProjection.EventBeat(world, alsoSay, player, mentioned, foreignVoice);
                    if (beat != null) beats.Add(beat);
                }
                // A Speech End with no matching Say produces nothing. One whose Value is not an
                // integer falls through and is projected directly.
                continue;
            }
            var direct = TextProjection.EventBeat(world, e, player, mentioned, foreignVoice);
            if (direct != null) beats.Add(direct);
        }
        return beats;
    }

    private static IReadOnlyList<PlayerSpeech> Speech(World.World world, SpeechFeed feed)
    {
        Entity p = world.Player;
        // With no player, nothing counts as visible.
        if (p == null) return Array.Empty<PlayerSpeech>();
        string voice = Perception.Voice(world);
        var speech = new List<PlayerSpeech>();
        foreach (var raw in feed.Lines)
        {
            StageLine? peer = null;
            // The peer is the first prepared line that shares the raw line's bubble stamp and has
            // a non-negative Seq.
            foreach (var candidate in feed.Prepared)
                if (candidate.BubbleStamp == raw.BubbleStamp && candidate.Seq >= 0) { peer = candidate; break; }
            // A line is visible when the player speaks it, when its speaker is the world's voice,
            // or when its peer lists the player as an observer. Preview lines are always dropped.
            bool visible = raw.Speaker == p.Id || raw.Speaker == voice ||
                peer?.Observers?.Contains(p.Id) == true;
            if (!visible || raw.Preview) continue;
            // The revealed length is floor(length × reveal fraction), clamped. For example, 10
            // characters at 0.55 gives 5.
            int chars = Math.Clamp((int)Math.Floor(raw.Text.Length * feed.Reveal(raw.Stamp)), 0, raw.Text.Length);
            // If the cut would fall between a surrogate pair, it steps back one character so half
            // an emoji is never shown.
            if (chars > 0 && chars < raw.Text.Length && char.IsHighSurrogate(raw.Text[chars - 1]) &&
                char.IsLowSurrogate(raw.Text[chars])) chars--;
            // The text before Offset is taken from Source (or from Text when Source is empty). For
            // example, Source "Hello there", Offset 6 and Text "there" at 0.4 reveal give "Hello
            // th".
            string source = raw.Source.Length > 0 ? raw.Source : raw.Text;
            int offset = Math.Clamp(raw.Offset, 0, source.Length);
            string visibleUtterance = source.Substring(0, offset) + raw.Text.Substring(0, chars);
            string listener = raw.Listener ?? peer?.Listener ?? "";
            // A line is complete only when fully revealed and on its last part (Part == Parts -
            // 1). The peer's Seq is preferred over the raw line's.
            speech.Add(new PlayerSpeech(peer?.Seq ?? raw.Seq, raw.Speaker, Name(world, raw.Speaker),
                visibleUtterance, chars == raw.Text.Length && raw.Part == raw.Parts - 1,
                listener, Name(world, listener)));
        }
        return speech;
    }

    private static string Activity(World.World world, TalkerLoop loop, GameUi ui, IReadOnlyList<PlayerSpeech> speech)
    {
        // The first match wins, in this order: loading, another UI screen, ended, thinking,
        // speaking, directing, busy, then ready.
        if (ui.Screen == GameScreen.Loading) return "loading";
        if (ui.Screen != GameScreen.Playing) return "ui";
        if (world.Outcome.Length > 0) return "ended";
        if (loop.Thinking) return "thinking";
        if (speech.Count > 0 || loop.Uttering) return "speaking";
        if (world.MovementCaptured || loop.Directing) return "directing";
        return loop.Busy ? "busy" : "ready";
    }

    private static IReadOnlyList<string> Accepts(TextView view, IReadOnlyList<PlayerControl> controls)
    {
        // Keyboard is always accepted. The other modes need an enabled control of the matching
        // role, except that pointer needs any enabled control. Action is also accepted when the
        // view lists actions; the view is null in the UI-only overload.
        var accepts = new List<string> { "keyboard" };
        if (controls.Any(c => c.Enabled)) accepts.Add("pointer");
        if (controls.Any(c => c.Enabled && c.Role == "textbox")) accepts.Add("text");
        if (controls.Any(c => c.Enabled && c.Role == "move")) accepts.Add("move");
        if (view?.Actions.Count > 0 || controls.Any(c => c.Enabled && c.Role == "action")) accepts.Add("action");
        return accepts;
    }

    private static string Revision(World.World world, TalkerLoop loop, GameUi ui,
        IReadOnlyList<PlayerCharacter> chars, IReadOnlyList<PlayerControl> controls,
        IReadOnlyList<PlayerSpeech> speech, PlayerCard card)
    {
        // Fields are folded in a fixed order, so reordering or adding one changes every revision
        // string.
        long H = -3750763034362895579L;
        H = Fnv.Add(H, (int)ui.Screen);
        H = Fnv.Add(H, loop.Thinking ? 1 : 0);
        H = Fnv.Add(H, loop.Uttering ? 1 : 0);
        H = Fnv.Add(H, loop.Directing ? 1 : 0);
        H = Fnv.Add(H, loop.Busy ? 1 : 0);
        H = Fnv.Text(H, loop.ThinkingTarget);
        H = Fnv.Add(H, world.MovementCaptured ? 1 : 0);
        H = Fnv.Text(H, world.Outcome);
        H = Fnv.Text(H, ui.Notice);
        H = Fnv.Text(H, card?.Text); H = Fnv.Text(H, card?.Subtitle);
        // The next sequence number is included so that any newly logged event changes the
        // revision.
        H = Fnv.Add(H, loop.Session.Events.NextSeq);
        H = Controls(H, controls);
        foreach (var c in chars)
        {
            H = Fnv.Text(H, c.Id); H = Fnv.Text(H, c.Name);
            H = Fnv.Add(H, c.Talkable ? 1 : 0); H = Fnv.Add(H, c.Addressed ? 1 : 0);
            H = Bounds(H, c.Bounds);
        }
        // Speech line identity is fixed at commit, but the spoken prefix grows with wall-clock reveal,
        // so each newly legible prefix yields a new revision.
        foreach (var s in speech)
        {
            H = Fnv.Add(H, s.Seq); H = Fnv.Text(H, s.Speaker); H = Fnv.Text(H, s.Text);
            H = Fnv.Add(H, s.Complete ? 1 : 0);
        }
        return ((ulong)H).ToString("x16", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Controls are hashed in list order, so reordering the same controls also yields a new
    /// revision.
    /// </summary>
    private static long Controls(long H, IReadOnlyList<PlayerControl> controls)
    {
        foreach (var c in controls)
        {
            H = Fnv.Text(H, c.Id); H = Fnv.Text(H, c.Role); H = Fnv.Text(H, c.Label);
            H = Fnv.Text(H, c.Shortcut); H = Fnv.Text(H, c.Value);
            H = Fnv.Add(H, c.Enabled ? 1 : 0);
            H = Bounds(H, c.Bounds);
        }
        return H;
    }

    private static long Bounds(long H, PlayerBounds b)
    {
        H = Fnv.Add(H, b.X); H = Fnv.Add(H, b.Y);
        H = Fnv.Add(H, b.Width); return Fnv.Add(H, b.Height);
    }

    private static string Name(World.World world, string id)
    {
        // A null or empty id yields "", and an id with no entity is returned unchanged.
        if (string.IsNullOrEmpty(id)) return "";
        var e = world.Get(id);
        return e == null ? id : TextProjection.Name(e);
    }
}
