/*
 * Keeps one view per stage instance, keyed by stage path, creating views for new child stages and
 * disposing views whose stages vanish. Bind switches the world the root view shows. While that
 * world differs from the root stage's own, the tree is not live and holds only the root view. Tick
 * advances every view, and RenderSurfaces renders when forced after structural changes, otherwise
 * on every sixth call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SceneMaker;

namespace GameRunner;

/// <summary>Structural cache for a stage tree; each view owns its scene shape and differential state.</summary>
public abstract partial class StageTree<T> : IDisposable where T : class, IStageView {
    readonly Func<StageInstance, T> _create;
    readonly Dictionary<string, Node> _nodes = new(StringComparer.Ordinal);
    World.World? _bound;
    /// <summary>
    /// Starts true so the first live RenderSurfaces call renders immediately.
    /// </summary>
    bool _force = true;
    int _poll;

    protected StageTree(StageInstance root, Func<StageInstance, T> create) {
        Root = root;
        _create = create;
        _bound = root.World;
        _nodes[root.Path] = new Node(root, create(root));
        Sync();
        SyncCanvases();
    }

    public StageInstance Root { get; }
    protected T RootView => _nodes[Root.Path].View;
    bool Live => ReferenceEquals(_bound, Root.World);
    protected abstract void DrawChild(T parent, T child, StageInstance stage, CanvasDef def, Camera.Rig camera);

    /// <summary>
    /// Switching worlds resets the root node's clock to the new world's time, so the next Tick
    /// delta is not measured against the old world.
    /// </summary>
    public void Bind(World.World world) {
        if (!ReferenceEquals(_bound, world)) {
            _bound = world;
            RootView.Bind(world);
            _nodes[Root.Path].Time = world.Time;
            Sync();
        }
        SyncCanvases();
        _force = true;
    }

    /// <summary>The handoff frame advances the old scene with its own stepped delta.</summary>
    public void Tick(float dt) {
        bool created = Sync();
        foreach (Node node in _nodes.Values) {
            World.World eventBus = node.View.World;
            // While not live, a view on the bound world steps by the caller's dt. Every other view
            // steps by its world's elapsed time since its last tick, clamped to 0..0.25 seconds,
            // so a jump never yields a negative or huge step.
            float local = ReferenceEquals(eventBus, _bound) && !Live ? dt :
                (float)Math.Clamp(eventBus.Time - node.Time, 0, 0.25);
            node.Time = eventBus.Time;
            node.View.Tick(local);
        }
        // Canvases are resynced and a render forced only when a node was added or removed.
        if (!created) return;
        SyncCanvases();
        _force = true;
    }

    public void RenderSurfaces(Camera.Rig rig, int w, int h) {
        if (!Live) return;
        // Forced renders skip the counter; otherwise five calls return and the sixth renders.
        if (!_force && ++_poll < 6) return;
        _poll = 0;
        _force = false;
        Render(Root, rig, w, h);
    }

    public void Draw(Camera.Rig rig, int w, int h, double seconds, int tick, bool hidePlayer) =>
        RootView.Draw(rig, w, h, seconds, tick, hidePlayer);

    public Vec3? Point(World.Entity e, string socket) => RootView.Point(e, socket);

    bool TryGet(StageInstance stage, out T view) {
        if (_nodes.TryGetValue(stage.Path, out Node? node)) {
            view = node.View;
            return true;
        }
        view = default!;
        return false;
    }

    /// <summary>
    /// Walks live stages breadth-first, always keeping the root path. When not live, every other
    /// node is disposed. Returns true on any addition or removal.
    /// </summary>
    bool Sync() {
        bool changed = false;
        HashSet<string> live = new(StringComparer.Ordinal) { Root.Path };
        if (Live) {
            Queue<StageInstance> pending = new();
            pending.Enqueue(Root);
            while (pending.Count > 0)
                foreach (StageInstance child in pending.Dequeue().Children.Values) {
                    live.Add(child.Path);
                    if (!_nodes.ContainsKey(child.Path)) {
                        _nodes[child.Path] = new Node(child, _create(child));
                        changed = true;
                    }
                    pending.Enqueue(child);
                }
        }
        foreach (string path in _nodes.Keys.Where(x => !live.Contains(x)).ToList()) {
            _nodes[path].View.Dispose();
            _nodes.Remove(path);
            changed = true;
        }
        return changed;
    }

    void SyncCanvases() {
        if (!Live) {
            RootView.SetStageCanvases(Array.Empty<string>());
            return;
        }
        SyncCanvases(Root);
    }

    /// <summary>
    /// Each view learns its child stage names; the walk stops at a stage with no view.
    /// </summary>
    void SyncCanvases(StageInstance stage) {
        if (!TryGet(stage, out T view)) return;
        view.SetStageCanvases(stage.Children.Keys);
        foreach (StageInstance child in stage.Children.Values) SyncCanvases(child);
    }

    public void Dispose() {
        foreach (Node node in _nodes.Values) node.View.Dispose();
        _nodes.Clear();
    }

    sealed class Node {
        public Node(StageInstance stage, T view) {
            Stage = stage;
            View = view;
            // Starting from the world's current time makes the first Tick delta cover only time
            // since creation.
            Time = stage.World.Time;
        }

        public StageInstance Stage { get; }
        public T View { get; }
        public double Time { get; set; }
    }
}
