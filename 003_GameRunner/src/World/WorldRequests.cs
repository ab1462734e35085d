using SceneMaker;

namespace World;

/// <summary>A turn asked of an entity: answer the event <see cref="Seq"/> spoken by
/// <see cref="Speaker"/>.</summary>
public sealed record TurnRequest(string Id, int Seq, string Speaker);

/// <summary>A child stage to mount on a surface, playing a cue with its bindings; an empty cue
/// unmounts the surface.</summary>
public sealed record MountRequest(string Surface, string Cue, IReadOnlyDictionary<string, SceneValue> Bindings);

/// <summary>A running visual effect: which effect, from which tick, anchored at an entity or an
/// entity's socket ("lamp.top"), with its random seed.</summary>
public sealed record VisualEffectCue(string Id, string Effect, int Start, string At, long Seed);
