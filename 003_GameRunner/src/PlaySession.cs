/*
 * Builds a playable session from a game manifest and its services, either from a new world or from
 * a restored one. The manifest's tables are bound onto the world, and a dialogue session is
 * created over the world and any given event history. Only a new world gets a seed, a recorder,
 * the layer events and the boot cue run. Movement, runtime content, the talker loop and a "root"
 * stage are then attached in that order. Runtime content is restored from the event log after
 * boot, so it sees the layer and boot events.
 */
using System;
using System.Collections.Generic;
using StbImageSharp;
using SceneMaker;
using TalkyLlm;
using World;

namespace GameRunner;

/// <summary>A whole playable instance, free of window/GPU concerns. Construction is the boot pass:
/// implicit → prefab defaults → authored content → the start script settling into its starter conversation.
/// Restoring a save re-attaches the same services and the given event history.
/// </summary>
public sealed class PlaySession
{
    public World.World World { get; }
    public DialogueSession Dialogue { get; }
    public TalkerLoop Loop { get; }
    public GridMovement Movement { get; }
    public RuntimeContent Content { get; }
    public StageHarness Harness { get; }
    public StageInstance Stage { get; }
    public EpisodeRecorder Recorder { get; }

    private PlaySession(World.World world, DialogueSession dialogue, TalkerLoop loop,
        GridMovement movement, RuntimeContent content, StageHarness harness, StageInstance stage,
        EpisodeRecorder recorder)
    {
        World = world; Dialogue = dialogue; Loop = loop; Movement = movement; Content = content;
        Harness = harness; Stage = stage; Recorder = recorder;
    }

    public static PlaySession Build(GameManifest game, TalkyGameServices talky,
        World.World restore = null, EventLog history = null, Action<string> notice = null, long? seed = null,
        IReadOnlyList<PassLayer> layers = null, PassProgress progress = null)
    {
        // A restored world keeps whatever the save had; only a fresh world runs the boot script.
        bool started = restore == null;
        var world = restore ?? new World.World();
        // These are assigned on both the new and the restored path, so a restored world also
        // points at this manifest's prefabs, programs, personas and duets.
        world.Prefabs = game.Prefabs;
        world.Programs = game.Programs;
        world.Personas = game.Personas;
        world.Duets = game.Duets;
        Look.Bind(world);   // BUILD-TIME, read-only scene data — never serialised, carries no AI state
        var dialogue = new DialogueSession(
            world, talky.Dialogue, talky.Decision, TalkerLoop.Overhear, history, game.Actions, game.Llm, talky.Sense);

        EpisodeRecorder recorder = null;
        if (started)
        {
            // An explicit seed is used when given; otherwise the seed is the current UTC tick
            // count.
            world.Seed = seed ?? DateTime.UtcNow.Ticks;
            // The recorder stays null for restored sessions and is handed to the stage as null.
            recorder = new EpisodeRecorder(world, dialogue.Events);
            // Each layer is logged as a "Layer" event before the boot cue runs, so layer events
            // come before boot events in the log.
            foreach (var layer in layers ?? Array.Empty<PassLayer>())
                dialogue.Events.Add(layer.Pass, "Layer", EventRoles.None, layer.Source, Array.Empty<string>());
            RunBoot(game, world, dialogue.Events);
        }

        var movement = GridMovement.Attach(world, game.Grid.Cell, game.Grid.Turn, game.Actions);
        var content = new RuntimeContent(game);
        // For a new world, the event list already holds the layer and boot events. For a restored
        // world, it holds the supplied history.
        content.Restore(dialogue.Events.Events);
        // Only a new session gets a cue task registry; a restored session passes null.
        var loop = new TalkerLoop(game, talky, world, dialogue, TalkerLoop.DefaultPatience,
            restore == null ? CueTaskRegistry.For(game, talky, content, progress) : null, content)
        {
            Notice = notice
        };
        dialogue.Notice = notice;
        var harness = new StageHarness(game, talky, content);
        var stage = harness.Attach("root", dialogue, loop, movement, recorder);
        return new PlaySession(world, dialogue, loop, movement, content, harness, stage, recorder);
    }

    private static void RunBoot(GameManifest game, World.World world, EventLog events)
    {
        // If the boot cue is not among the manifest's cues, booting is skipped without error.
        if (!game.Cues.TryGetValue(game.Boot, out CueScript script)) return;
        var director = new Director(script, game.Dialogue,
            id => VfxLibrary.DurationTicks(game.Vfx, id));
        // The director is stepped until it reports Done, capped at 10000 ticks, so a cue that
        // never finishes still lets Build return.
        for (int tick = 0; tick < 10000 && !director.Done; tick++)
            director.Tick(world, events, 3600f);
    }
}
