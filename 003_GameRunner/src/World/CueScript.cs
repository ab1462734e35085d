using SceneMaker;

namespace World;

/// <summary>
/// A cue: its spine of lines and its concurrent tracks, as <c>CueJson</c> reads them from a
/// cartridge's <c>cues</c> map.
/// </summary>
public sealed class CueScript
{
    public string Id { get; set; } = "";
    public List<CueLine> Lines { get; set; } = new();
    public List<CueTrack> Tracks { get; set; } = new();
}

/// <summary>One track of a cue: lines that play in order beside the spine.</summary>
public sealed class CueTrack
{
    public string Id { get; set; } = "";
    public List<CueLine> Lines { get; set; } = new();
}

/// <summary>
/// One cue line: an actor's line or directions, or one stage map. A field left at its default
/// means the line does not use it; the <c>Has…</c> flags mark the stage keys whose fields may all
/// be empty. Seconds are floats, colours six-digit hex.
/// </summary>
public sealed class CueLine
{
    /// <summary>The actor a dialog line or direction map is for.</summary>
    public string Actor { get; set; } = "";
    public string Say { get; set; } = "";
    public SceneValue? SayValue { get; set; }
    /// <summary>Field writes on <see cref="Actor"/>, in the order written.</summary>
    public List<CueSet> Sets { get; set; } = new();
    /// <summary>Field writes on other actors (light, attach, detach...) or, with no actor, on the
    /// stage (environment).</summary>
    public List<CueDirect> Directs { get; set; } = new();

    public SpawnRecord? Add { get; set; }
    public SceneValue? AddValue { get; set; }
    public string Remove { get; set; } = "";
    public SceneValue? RemoveValue { get; set; }
    /// <summary>Fade-out seconds of a removal.</summary>
    public float? RemoveTn { get; set; }
    public CueAwait? Await { get; set; }
    public SceneValue? EnterValue { get; set; }
    public SceneValue? PlayValue { get; set; }
    public string MountSurface { get; set; } = "";
    public SceneValue? MountCueValue { get; set; }

    public bool HasCut { get; set; }
    public string Cut { get; set; } = "";
    public string AutoCam { get; set; } = "";
    public bool HasShoot { get; set; }
    public string Shoot { get; set; } = "";
    public float? ShootSecs { get; set; }
    public float Wait { get; set; }
    public string Narration { get; set; } = "";
    public SceneValue? NarrationValue { get; set; }
    public string Barrier { get; set; } = "";
    /// <summary>"captured", "released", another capture mode, or empty for no change.</summary>
    public string Control { get; set; } = "";

    public string ArriveActor { get; set; } = "";
    public string ArriveTarget { get; set; } = "";
    public float ArriveTimeout { get; set; }
    /// <summary>The cue played when the arrival times out.</summary>
    public string ArriveElse { get; set; } = "";

    public bool HasCine { get; set; }
    public string CineText { get; set; } = "";
    public string CineColor { get; set; } = "";
    public string CineSubtitle { get; set; } = "";
    public string CineSubtitleColor { get; set; } = "";
    public float CineIn { get; set; }
    /// <summary>Seconds the card holds; -1 holds it open until a release.</summary>
    public float CineHold { get; set; }
    public float CineOut { get; set; }
    public bool CineRelease { get; set; }

    public bool HasHandoff { get; set; }
    public string HandoffCue { get; set; } = "";
    public string HandoffLabel { get; set; } = "";
    public float HandoffHold { get; set; }

    public bool HasShot { get; set; }
    public string ShotTo { get; set; } = "";
    public string ShotFrom { get; set; } = "";
    public float ShotSecs { get; set; }
    /// <summary>0 linear, 1 smooth, 2 in, 3 out, 4 in-out.</summary>
    public int ShotEase { get; set; }
    public string ShotAround { get; set; } = "";
    public float ShotDegrees { get; set; }
    public bool ShotHasFov { get; set; }
    public float ShotFovTo { get; set; }
    public float ShotFovFrom { get; set; }

    public bool HasFollow { get; set; }
    /// <summary>A <c>frame:</c> rather than a <c>follow:</c>.</summary>
    public bool FollowFrame { get; set; }
    public string FollowTarget { get; set; } = "";
    public List<string> FollowTargets { get; set; } = new();
    public float FollowDistance { get; set; }
    public float FollowHeight { get; set; }
    public float FollowSide { get; set; }
    public float FollowAimHeight { get; set; }
    public float FollowFov { get; set; }
    public float FollowMargin { get; set; }
    public float FollowMinFov { get; set; }
    public float FollowMaxFov { get; set; }
    public float FollowNear { get; set; }
    public float FollowFar { get; set; }

    public StageAudioCue? Audio { get; set; }

    public string VisualEffect { get; set; } = "";
    public string VisualEffectId { get; set; } = "";
    /// <summary>The entity, or "entity.socket", the effect plays at.</summary>
    public string VisualEffectAt { get; set; } = "";
    public int VisualEffectSeed { get; set; }
    public bool VisualEffectStop { get; set; }
}

/// <summary>
/// A line that waits on a host task: the task, its input, the names its result and its error are
/// bound to, its timeout in seconds, and the lines played when it fails.
/// </summary>
public sealed class CueAwait
{
    public string Task { get; set; } = "";
    public SceneValue Input { get; set; } = SceneValue.Map(new Dictionary<string, SceneValue>());
    public string As { get; set; } = "";
    public string ErrorAs { get; set; } = "";
    public float Timeout { get; set; }
    public bool HasElse { get; set; }
    public List<CueLine> Else { get; set; } = new();
}
