namespace GameRunner;

public abstract partial class StageTree<T> {
    /// <summary>Draws each mounted child stage into its canvas on the parent stage. A child sees
    /// through its own world's camera, and its own children are rendered first, so the canvases
    /// it shows are current when it is drawn.</summary>
    void Render(StageInstance stage, Camera.Rig rig, int w, int h) {
        if (!TryGet(stage, out T parent)) return;
        foreach (StageInstance child in stage.Children.Values) {
            if (!TryGet(child, out T view) || !parent.TryCanvas(child.Id, out CanvasDef def)) continue;
            // A canvas the parent's camera cannot reach keeps its last picture.
            if (!parent.CanvasVisible(child.Id, rig, w, h)) continue;
            Camera.Rig camera = Camera.Resolve(child, (double)def.W / def.H, view.Point);
            Render(child, camera, def.W, def.H);
            DrawChild(parent, view, child, def, camera);
        }
    }
}
