using SceneMaker;
using Drama;

namespace GameRunner;

/// <summary>
/// One pass arriving: the producing pass and what it wrote (FACT SHAPE.md: a layer).
/// Construct always arrives before drama per the pass flow, so layers are regular.
/// </summary>
public sealed class PassLayer
{
    public PassLayer(string pass, string source)
    {
        Pass = pass;
        Source = source;
    }

    public string Pass { get; }
    public string Source { get; }
}

/// <summary>
/// A finished forward run's products: the authored layers compiled under composition,
/// the narratively cut drama written back as layers of its own (DRAMA SHAPE), and
/// the traced manifest. Written artifacts of a run; nothing rebuilds them afterward.
/// </summary>
public sealed class PassResult
{
    public PassResult(IReadOnlyList<PassLayer> layers, DramaCartridge cartridge, GameManifest manifest)
    {
        Layers = layers;
        Cartridge = cartridge;
        Manifest = manifest;
    }

    public IReadOnlyList<PassLayer> Layers { get; }
    public DramaCartridge Cartridge { get; }
    public GameManifest Manifest { get; }
}

/// <summary>
/// Prompt language for the LLM passes. These are hosted by the engine as attachments
/// (GameManifest.Attachments), so authors reach them with (@attachment ...) in plain
/// Drama source — no host-specific accessors, no per-pass content duplicated elsewhere.
/// The two documents load once per process from the embedded markdown.
/// </summary>
public static class PassDocs
{
    private static string Resource(string name)
    {
        // A missing resource throws, and because this runs from a static initializer the failure
        // surfaces as a type initialization error on first use of PassDocs.
        using var stream = typeof(PassDocs).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(name + " resource missing");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Both documents are read once, when the class is first touched, and then shared for the
    /// process lifetime.
    /// </summary>
    public static string Language { get; } = Resource("drama-language-specification.md");
    public static string Vocabulary { get; } = Resource("drama-vocabulary-registry.md");
}

/// <summary>
/// The two faces of a running authoring flow, for a consuming runtime.
/// Pass results LAND while the pipeline runs, and a runtime cannot walk the
/// game before it has its first phase, so this teaches it about
/// STARTUP COMPLETENESS over a flow:
/// Current — whatever has landed right now, COMPILED under composition. It is never a
/// stripped subtree and never the final artifact (FACT SHAPE.md): a later layer rewrites
/// the addressed value, so it compiles alongside each landing from scratch and the final
/// is one more compile of it. Absent fields/children simply aren't there yet.
/// WaitAsync — completeness as an explicit wait: resolves the moment an address appears,
/// so "wait for the flow to be ready, then load" needs no polling.
/// </summary>
public sealed class PassProgress
{
    private readonly Func<IReadOnlyList<PassLayer>, GameManifest> _compile;
    private readonly object _gate = new();
    private readonly List<PassLayer> _layers = new();
    private readonly List<(string Entity, string Path,
        TaskCompletionSource<SceneValue?> Done)> _waits = new();
    private GameManifest _current;
    private bool _finished;

    public PassProgress(GameManifest current, Func<IReadOnlyList<PassLayer>, GameManifest> compile)
    {
        _current = current;
        _compile = compile;
    }

    /// <summary>What has landed now, compiled; a snapshot, safe off the landing thread.</summary>
    public GameManifest Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>
    /// A layer landed: append, recompile, and release any wait whose address now resolves.
    /// </summary>
    public void Landed(PassLayer layer)
    {
        lock (_gate)
        {
            _layers.Add(layer);
            // Recompiles the whole layer list from scratch on every landing, because a later layer
            // can rewrite a value an earlier one set; the compile runs under the lock, so landings
            // and reads are serialized.
            _current = _compile(_layers);
            // Walks backwards so RemoveAt leaves the indices still to be visited unchanged.
            for (var index = _waits.Count - 1; index >= 0; index--)
            {
                var value = _current.Field(_waits[index].Entity, _waits[index].Path);
                if (value is not null)
                {
                    // TrySetResult tolerates a wait already ended by cancellation, so a cancelled
                    // entry is just dropped here.
                    _waits[index].Done.TrySetResult(value);
                    _waits.RemoveAt(index);
                }
            }
        }
    }

    /// <summary>The flow ended; waits can no longer complete and drain as absent.</summary>
    public void Finished()
    {
        lock (_gate)
        {
            // Set under the same lock as WaitAsync checks it, so no wait can be registered after
            // the drain and hang forever.
            _finished = true;
            foreach (var wait in _waits)
                wait.Done.TrySetResult(null);
            _waits.Clear();
        }
    }

    /// <summary>
    /// Resolves once <c>Entity.Path</c> is present — immediately when it already is —
    /// or with null once the flow finished without it. Cancelling the token ends the
    /// wait with the token, the ordinary async contract (no timeout lives here).
    /// </summary>
    public Task<SceneValue?> WaitAsync(string entity, string path,
        CancellationToken cancellationToken)
    {
        TaskCompletionSource<SceneValue?> done;
        lock (_gate)
        {
            // The presence check and the registration share one lock with Landed, so a layer
            // cannot land between them and be missed.
            var already = _current.Field(entity, path);
            if (already is not null) return Task.FromResult<SceneValue?>(already);
            if (_finished) return Task.FromResult<SceneValue?>(null);
            // Continuations run asynchronously so awaiting code never runs on the landing thread
            // while it holds the lock.
            done = new TaskCompletionSource<SceneValue?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _waits.Add((entity, path, done));

            // A cancelled entry stays in the list until a later landing resolves it or Finished
            // drains it; both use TrySet, so the second completion is ignored. The registration is
            // not disposed.
            cancellationToken.Register(() => done.TrySetCanceled(cancellationToken));
            return done.Task;
        }
    }
}
