using SceneMaker;

namespace World;

/// <summary>A cue's await handed to the host: an id unique to this await, the task name and its
/// input.</summary>
public sealed record CueTaskRequest(string Id, string Task, SceneValue Input);
