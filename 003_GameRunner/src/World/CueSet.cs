using SceneMaker;

namespace World;

/// <summary>One field a cue line writes ("pose", "state.mood", "environment.fog.near") and the
/// value, which may be a formula or template.</summary>
public sealed record CueSet(string Field, SceneValue Value);
