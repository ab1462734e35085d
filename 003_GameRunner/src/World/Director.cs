using Cel;
using SceneMaker;

namespace World;

/// <summary>
/// Plays one cue over ticks. The cue's lines (or, for a cue written only as tracks, its
/// <c>main</c> track) run in order while its other tracks run beside them; a cue is done when
/// every track has played out. A line runs at once unless it holds its track: a spoken or
/// narrated line for as long as it takes to read (<see cref="DialogueTiming"/>), a wait, a title
/// card while it shows, an await until its task answers or times out, an arrival until the actor
/// reaches its target, a sync until every track that syncs there has reached it. What a line does
/// to the world is recorded as events (Spawn, Say, Direct, Narrate, Camera, Shot, Cinematic,
/// Handoff, Audio, Data Resolved) so a replay plays the same; formulas and templates in a line read
/// the cue's bindings, to which each await adds its result.
/// </summary>
public sealed class Director
{
    /// <summary>How near an actor must come to arrive.</summary>
    private const double ArriveRadius = 1.2;

    /// <summary>Ticks per second of the clock visual effects count on.</summary>
    private const double Rate = 60;

    private readonly CueScript _script;
    private readonly DialogueTiming? _timing;
    private readonly Func<string, int>? _vfxTicks;
    private readonly Dictionary<string, SceneValue> _bindings;
    private readonly List<Track> _tracks;
    private readonly Dictionary<string, double> _effects = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _cancel = new();
    private int _awaits;

    public Director(CueScript script, DialogueTiming? timing, Func<string, int>? vfxTicks,
        IReadOnlyDictionary<string, SceneValue>? bindings = null)
    {
        _script = script;
        _timing = timing;
        _vfxTicks = vfxTicks;
        _bindings = new Dictionary<string, SceneValue>(bindings ?? new Dictionary<string, SceneValue>(), StringComparer.Ordinal);
        var spine = script.Lines.Count > 0 || script.Tracks.All(t => t.Id != "main")
            ? script.Lines : script.Tracks.First(t => t.Id == "main").Lines;
        _tracks = [new Track(spine), .. script.Tracks.Where(t => t.Lines != spine).Select(t => new Track(t.Lines))];
    }

    public CueScript Script => _script;

    public bool Done => _tracks.All(t => t.Finished);

    /// <summary>Whether a track waits on a host task.</summary>
    public bool Awaiting => _tracks.Any(t => t.Pending != null);

    /// <summary>Plays the cue on by <paramref name="dt"/> seconds; awaits run on
    /// <paramref name="tasks"/> (without one an await fails at once).</summary>
    public void Tick(World world, EventLog events, float dt, ICueTaskRunner? tasks = null)
    {
        foreach (var id in _effects.Keys.ToList())
            if ((_effects[id] -= dt) <= 0)
            {
                _effects.Remove(id);
                world.VisualEffects.Remove(id);
            }
        foreach (var track in _tracks) Play(world, events, track, dt, tasks);
    }

    /// <summary>Stops the cue's tasks; the cue plays no further.</summary>
    public void Cancel()
    {
        _cancel.Cancel();
        foreach (var track in _tracks) track.At = track.Lines.Count;
    }

    private void Play(World world, EventLog events, Track track, float dt, ICueTaskRunner? tasks)
    {
        if (track.Wait > 0 && (track.Wait -= dt) > 0) return;
        track.Wait = 0;
        if (track.Pending != null && !Resolve(world, events, track, dt)) return;
        if (track.Arrive != null && !Arrived(world, track, dt)) return;
        if (track.Barrier.Length > 0)
        {
            if (_tracks.Any(t => !t.Finished && t.Barrier != track.Barrier && t.Ahead(track.Barrier))) return;
            foreach (var t in _tracks.Where(t => t.Barrier == track.Barrier)) t.Barrier = "";
        }
        while (track.At < track.Lines.Count && !track.Held)
            Run(world, events, track, track.Lines[track.At++], tasks);
    }

    private void Run(World world, EventLog events, Track track, CueLine line, ICueTaskRunner? tasks)
    {
        var scope = Scope();
        var site = new Site(_script.Id, "cue", "", track.At - 1);
        SceneValue Value(SceneValue value, string field) => Evaluated(world, value, scope, site.Leaf(field));
        string Text(SceneValue? value, string plain, string field) => value == null ? plain : DataValues.Text(Value(value, field)).Trim();

        if (line.Add != null || Scripted(line.AddValue))
        {
            var added = Scripted(line.AddValue) ? Value(line.AddValue!, "add") : null;
            var record = added == null ? line.Add : SpawnRecord.Parse(added.Kind == SceneValueKind.Map ? DataValues.Encode(added) : DataValues.Text(added));
            if (record is { Prefab.Length: > 0 })
                Stage.Emit(world, events, record.Id ?? world.Prefabs.Defs.GetValueOrDefault(record.Prefab)?.Id ?? record.Prefab, "Spawn", record.Encode());
        }
        if (Text(line.RemoveValue, line.Remove, "remove") is { Length: > 0 } removed)
        {
            var gone = line.RemoveTn is { } tn
                ? SceneValue.Map(new Dictionary<string, SceneValue>(StringComparer.Ordinal) { ["id"] = SceneValue.String(removed), ["tn"] = SceneValue.Number(tn) })
                : SceneValue.String(removed);
            Stage.Emit(world, events, "", "Direct", Stage.EncodeDirect([KeyValuePair.Create("remove", gone)]));
        }
        if (line.Actor.Length > 0 && line.Sets.Count > 0)
            Direct(world, events, line.Actor, line.Sets.Select(s => (s.Field, Value(s.Value, s.Field))));
        foreach (var direct in line.Directs)
            Direct(world, events, direct.Actor, direct.Sets.Select(s => (s.Field, Value(s.Value, s.Field))));
        if (line.Actor.Length > 0 && Text(line.SayValue, line.Say, "say") is { Length: > 0 } said)
        {
            var say = events.Add(line.Actor, "Say", EventRoles.None, said, Perception.Earshot(world, line.Actor, null, ActionEvents.Sight));
            Stage.Apply(world, say);
            track.Wait = Reading(said);
        }
        if (line.Wait > 0) track.Wait = Math.Max(track.Wait, line.Wait);
        if (Text(line.NarrationValue, line.Narration, "narrate") is { Length: > 0 } narration)
        {
            Stage.Emit(world, events, "", "Narrate", narration);
            track.Wait = Math.Max(track.Wait, Reading(narration));
        }
        if (line.Control.Length > 0)
            world.CapturedControl = line.Control switch
            {
                "released" => ControlCapture.Player,
                "movement" => ControlCapture.Movement,
                _ => ControlCapture.Full,
            };
        Camera(world, events, line);
        if (line.HasCine)
        {
            var card = new CinematicCue
            {
                Text = line.CineText, Subtitle = line.CineSubtitle,
                Color = line.CineColor.Length > 0 ? line.CineColor : "000000",
                SubtitleColor = line.CineSubtitleColor.Length > 0 ? line.CineSubtitleColor : "ffffff",
                In = line.CineIn, Hold = line.CineHold, Out = line.CineOut, Release = line.CineRelease,
            };
            Stage.Emit(world, events, "", "Cinematic", card.Encode());
            if (!card.Release) track.Wait = Math.Max(track.Wait, card.In + Math.Max(0, card.Hold));
        }
        if (line.HasHandoff)
        {
            Stage.Emit(world, events, "", "Handoff", HandoffCue.Encode(line.HandoffCue, line.HandoffLabel, line.HandoffHold));
            if (line.HandoffCue.Length > 0) world.QueueCue(line.HandoffCue);
            track.Wait = Math.Max(track.Wait, line.HandoffHold);
        }
        if (line.Audio is { Op: not StageAudioOp.None } audio)
        {
            Stage.Emit(world, events, "", "Audio", audio.Encode());
            track.Wait = Math.Max(track.Wait, audio.Block);
        }
        if (line.VisualEffectStop)
        {
            world.VisualEffects.Remove(line.VisualEffectId);
            _effects.Remove(line.VisualEffectId);
        }
        else if (line.VisualEffect.Length > 0)
        {
            world.VisualEffects[line.VisualEffectId] = new VisualEffectCue(line.VisualEffectId, line.VisualEffect, world.Turn, line.VisualEffectAt, line.VisualEffectSeed);
            if (_vfxTicks?.Invoke(line.VisualEffect) is > 0 and var ticks) _effects[line.VisualEffectId] = ticks / Rate;
        }
        if (line.Await is { } wait)
        {
            var request = new CueTaskRequest($"{_script.Id}:{_awaits++}:{world.Seed}", wait.Task, Value(wait.Input, "await"));
            track.Pending = tasks?.RunAsync(request, _cancel.Token)
                ?? Task.FromException<SceneValue>(new InvalidOperationException($"no host runs cue tasks ('{wait.Task}')"));
            track.Request = request;
            track.Await = wait;
            track.Timeout = wait.Timeout;
        }
        if (Text(line.PlayValue, "", "play") is { Length: > 0 } play) world.QueueCue(play, _bindings);
        if (Text(line.EnterValue, "", "enter") is { Length: > 0 } enter) world.PendingEnter = enter;
        if (line.MountSurface.Length > 0) world.Mount(line.MountSurface, Text(line.MountCueValue, "", "mount"), _bindings);
        if (line.ArriveActor.Length > 0) track.Arrive = line;
        if (line.Barrier.Length > 0) track.Barrier = line.Barrier;
    }

    /// <summary>Field writes on an actor, or with no actor on the stage. A seat is rested on
    /// through the built-in Support; a place puts the actor on top of another entity; an emotion
    /// "level@seconds" is the level over those seconds.</summary>
    private static void Direct(World world, EventLog events, string actor, IEnumerable<(string Field, SceneValue Value)> sets)
    {
        var writes = new List<KeyValuePair<string, SceneValue>>();
        foreach (var (field, given) in sets)
        {
            var value = given;
            if (field == "support" && world.Get(actor) is { } sitter && DataValues.Text(value).Trim() is { Length: > 0 } seat)
            {
                var e = events.Add(actor, "Support", EventRoles.Target(seat), "", ActionEvents.Observers(world, sitter, null, EventRoles.Target(seat)));
                Stage.Apply(world, e);
                continue;
            }
            if (field == "place" && world.Get(DataValues.Text(value).Trim()) is { } under)
            {
                var top = world.WorldPosition(under) + under.ColliderOffset + new Vec3(0, under.HalfExtents.Y, 0);
                writes.Add(KeyValuePair.Create("detach", SceneValue.Bool(true)));
                writes.Add(KeyValuePair.Create("pos", SceneValue.List([SceneValue.Number(top.X), SceneValue.Number(top.Y), SceneValue.Number(top.Z)])));
                continue;
            }
            if (field.StartsWith("emotion.", StringComparison.Ordinal) && value.Kind == SceneValueKind.String)
                value = SceneValue.String(value.AsString.Replace('@', ' '));
            writes.Add(KeyValuePair.Create(field, value));
        }
        if (writes.Count > 0) Stage.Emit(world, events, actor, "Direct", Stage.EncodeDirect(writes));
    }

    /// <summary>Camera lines: a cut takes the view to a camera entity (or back to the player's
    /// eyes) and ends any shot; a shoot or move starts a shot; a follow or frame keeps entities in
    /// view.</summary>
    private static void Camera(World world, EventLog events, CueLine line)
    {
        if (line.HasCut)
        {
            world.Shot = null;
            world.CameraFollow = null;
            Stage.Emit(world, events, "", "Camera", line.Cut == "player" ? "" : line.Cut);
        }
        if (line.HasShoot)
        {
            world.Shot = new CameraShot { To = line.Shoot, Seconds = line.ShootSecs ?? 0, Ease = 1, Start = world.Turn };
            Stage.Emit(world, events, "", "Shot", line.Shoot);
        }
        if (line.HasShot)
        {
            world.Shot = new CameraShot
            {
                From = line.ShotFrom, To = line.ShotTo, Around = line.ShotAround, Seconds = line.ShotSecs, Degrees = line.ShotDegrees,
                Ease = line.ShotEase, HasFov = line.ShotHasFov, FovFrom = line.ShotFovFrom, FovTo = line.ShotFovTo, Start = world.Turn,
            };
            Stage.Emit(world, events, "", "Shot", line.ShotTo);
        }
        if (line.HasFollow)
        {
            world.CameraFollow = new CameraFollow
            {
                Target = line.FollowTarget, Targets = line.FollowTargets.ToList(), Framing = line.FollowFrame,
                Distance = line.FollowDistance, Height = line.FollowHeight, AimHeight = line.FollowAimHeight, Side = line.FollowSide,
                Margin = line.FollowMargin, Fov = line.FollowFov, MinFov = line.FollowMinFov, MaxFov = line.FollowMaxFov,
                Near = line.FollowNear, Far = line.FollowFar,
            };
            Stage.Emit(world, events, "", "Shot", line.FollowTarget);
        }
    }

    /// <summary>Whether the track's await is over: its task answered (binding the result, or the
    /// error and the fallback lines) or it timed out.</summary>
    private bool Resolve(World world, EventLog events, Track track, float dt)
    {
        var task = track.Pending!;
        var wait = track.Await!;
        track.Timeout -= dt;
        if (!task.IsCompleted && track.Timeout > 0) return false;
        var outcome = new Dictionary<string, SceneValue>(StringComparer.Ordinal)
        {
            ["id"] = SceneValue.String(track.Request!.Id),
            ["task"] = SceneValue.String(wait.Task),
        };
        if (task.IsCompletedSuccessfully)
        {
            _bindings[wait.As] = task.Result;
            outcome["status"] = SceneValue.String("success");
            outcome["value"] = task.Result;
        }
        else
        {
            var error = !task.IsCompleted ? "timed out" : task.Exception?.GetBaseException().Message ?? "cancelled";
            if (wait.ErrorAs.Length > 0) _bindings[wait.ErrorAs] = SceneValue.String(error);
            outcome["status"] = SceneValue.String("error");
            outcome["error"] = SceneValue.String(error);
            track.Lines.InsertRange(track.At, wait.Else);
        }
        events.Add("", "Data Resolved", EventRoles.None, DataValues.Encode(SceneValue.Map(outcome)), Array.Empty<string>());
        track.Pending = null;
        track.Request = null;
        track.Await = null;
        return true;
    }

    /// <summary>Whether the arriving actor has reached its target, rests on it, or is not there to
    /// wait for; a timed-out arrival plays its else cue.</summary>
    private static bool Arrived(World world, Track track, float dt)
    {
        var line = track.Arrive!;
        var actor = world.Get(line.ArriveActor);
        var target = world.Get(line.ArriveTarget);
        var arrived = actor == null || target == null || actor.Support?.Target == target.Id
            || (world.WorldPosition(actor) - world.WorldPosition(target)) is var gap && new Vec3(gap.X, 0, gap.Z).Length <= ArriveRadius;
        if (!arrived && line.ArriveTimeout > 0 && (track.Timeout += dt) >= line.ArriveTimeout)
        {
            world.QueueCue(line.ArriveElse);
            arrived = true;
        }
        if (arrived)
        {
            track.Arrive = null;
            track.Timeout = 0;
        }
        return arrived;
    }

    /// <summary>Seconds a line takes to read; none without a timing.</summary>
    private double Reading(string text) => _timing?.Lifetime(text.Length, 0) ?? 0;

    private IReadOnlyDictionary<string, CelValue> Scope() =>
        _bindings.ToDictionary(kv => kv.Key, kv => Scripting.ToCel(kv.Value), StringComparer.Ordinal);

    /// <summary>A line's value with its formulas and templates run, maps and lists item by
    /// item.</summary>
    private static SceneValue Evaluated(World world, SceneValue value, IReadOnlyDictionary<string, CelValue> scope, Site site)
    {
        if (Scripted(value))
            return Effects.Evaluate(world, value, scope, site);
        return value.Kind switch
        {
            SceneValueKind.Map => SceneValue.Map(value.AsMap.ToDictionary(kv => kv.Key, kv => Evaluated(world, kv.Value, scope, site.Leaf(kv.Key)), StringComparer.Ordinal)),
            SceneValueKind.List => SceneValue.List(value.AsList.Select((v, i) => Evaluated(world, v, scope, site.Leaf(i.ToString()))).ToList()),
            _ => value,
        };
    }

    /// <summary>Whether a value is a formula or a template.</summary>
    private static bool Scripted(SceneValue? value) =>
        value != null && (ScriptSource.TryCel(value, out _) || value.Kind == SceneValueKind.Map && value.AsMap.ContainsKey("$template"));

    /// <summary>One run of lines: where it is, and what holds it.</summary>
    private sealed class Track(List<CueLine> lines)
    {
        public List<CueLine> Lines { get; } = lines.ToList();
        public int At;
        public double Wait;
        public Task<SceneValue>? Pending;
        public CueTaskRequest? Request;
        public CueAwait? Await;
        public double Timeout;
        public CueLine? Arrive;
        public string Barrier = "";

        public bool Held => Wait > 0 || Pending != null || Arrive != null || Barrier.Length > 0;
        public bool Finished => At >= Lines.Count && !Held;

        /// <summary>Whether the track still has a sync at <paramref name="barrier"/> to reach.</summary>
        public bool Ahead(string barrier) => Lines.Skip(At).Any(l => l.Barrier == barrier);
    }
}
