using World;

namespace GameRunner;

/// <summary>
/// A named lobby screen shown through <see cref="GameUi.LobbyCue"/>: while it
/// is current the lobby owns the session, its cue is primed on the talker
/// loop and no cutscene direction applies.
/// </summary>
public sealed class Lobby
{
    /// <summary>The world the lobby last bound to; a new world instance or a
    /// new cue rebinds wholesale.</summary>
    private World.World? _world;
    private string _cue = "";

    /// <summary>One frame's upkeep while the lobby owns the session. Returns
    /// <c>true</c> when a lobby cue is current.</summary>
    public bool Tick(GameUi ui, TalkerLoop loop, World.World world)
    {
        var cue = ui.LobbyCue;
        if (cue.Length == 0) return false;
        // Rebinding stops the talker loop and clears any queued cue, so nothing from the previous
        // world or screen runs on.
        if (world != _world || cue != _cue)
        {
            _world = world; _cue = cue;
            loop.Stop();
            world.QueueCue("");
        }
        // None of a cutscene cue's direction applies to the lobby: no
        // playback, no hush, no cue start hook.
        loop.Playback = null;
        loop.Hush = null;
        loop.CueStarted = null;
        // These overrides are reapplied every tick, since the talker loop or a cue can set them
        // again between frames.
        world.CapturedControl = ControlCapture.Player;
        if (world.PendingTurns.Count > 0) world.PendingTurns.Clear();
        // The cue is primed only when the loop is idle and nothing is queued, so it is not
        // restarted while already running.
        if (!loop.Directing && world.PendingCue.Length == 0) loop.PrimeCue(cue);
        // Speaking is live state every tick.
        foreach (var e in world.Entities) e.Speaking = loop.Feed.Speaking(e.Id);
        return true;
    }
}
