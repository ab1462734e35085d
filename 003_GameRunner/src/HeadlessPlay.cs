using System;
using System.Collections.Generic;
using System.Globalization;
using TalkyLlm;
using World;

namespace GameRunner;

/// <summary>
/// A play with no window: the session <see cref="PlaySession.Build"/> makes, driven one 60 Hz
/// tick at a time by the caller, and recorded from its boot on as an episode.
/// </summary>
public sealed class HeadlessPlay : IDisposable
{
    /// <summary>One tick of engine time, the same sixtieth of a second a drawn frame advances.</summary>
    private const float Dt = 1f / 60f;

    private readonly GameManifest _game;
    private readonly PlaySession _play;
    private int _seen;

    /// <summary>The aspect and the last flag shape only what a drawing play shows; a headless run
    /// draws nothing, so neither changes what is played or recorded.</summary>
    public HeadlessPlay(GameManifest game, TalkyGameServices talky, long seed, double aspect,
        Action<string>? notice, bool live, IReadOnlyList<PassLayer>? layers)
    {
        _game = game;
        _play = PlaySession.Build(game, talky, notice: notice, seed: seed, layers: layers);
        _seen = _play.Dialogue.Events.NextSeq;
    }

    public World.World World => _play.World;
    public DialogueSession Dialogue => _play.Dialogue;
    public TalkerLoop Loop => _play.Loop;

    /// <summary>Ticks since the event log last grew.</summary>
    public int Quiet { get; private set; }

    /// <summary>Asks the loop to direct <paramref name="cue"/>; an empty name queues nothing, nor
    /// does the boot cue, which <see cref="PlaySession.Build"/> has already run.</summary>
    public void Queue(string cue)
    {
        if (cue.Length > 0 && cue != _game.Boot) World.QueueCue(cue);
    }

    /// <summary>Advances the whole stage tree by one tick and records what the log gained.</summary>
    public void Tick()
    {
        _play.Stage.TickTree(Dt);
        var next = Dialogue.Events.NextSeq;
        Quiet = next == _seen ? Quiet + 1 : 0;
        _seen = next;
    }

    /// <summary>The run so far as an episode labelled <paramref name="label"/>.</summary>
    public Episode Finish(string label) => _play.Recorder.Capture(Dialogue.Events, Loop.Turn,
        new EpisodeMeta
        {
            Label = label,
            RecordedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            Scene = _game.SceneKey,
            Outcome = OutcomeRules.Label(_game.Outcomes, World.Outcome),
            Id = EpisodeMeta.NewId(),
        },
        Loop.Continuation);

    public void Dispose() => _play.Stage.Dispose();
}
