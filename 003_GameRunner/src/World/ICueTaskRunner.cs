using SceneMaker;

namespace World;

/// <summary>Runs the host tasks cues await; a failed task faults the returned task.</summary>
public interface ICueTaskRunner
{
    Task<SceneValue> RunAsync(CueTaskRequest request, CancellationToken cancellationToken);
}
