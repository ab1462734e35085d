/*
 * Gives each stage in a tree a StageView and renders each child stage into a canvas texture owned
 * by its parent's view. Only the root view receives the UI and voice-over; child views are built
 * without them.
 */
using SceneMaker;
namespace GameRunner;

public sealed class StageTreeView : StageTree<StageView>
{
    readonly IGpu _gpu;
    readonly Atmosphere _atm;

    public StageTreeView(IGpu gpu, StageInstance root, StageManifest game,
        Func<string, Stream?> assets, TextureDecoder decode, GameUi ui, IVoiceOver voice)
        : base(root, stage => ReferenceEquals(stage, root)
            ? new StageView(gpu, stage.World, game, assets, decode, ui, voice)
            : new StageView(gpu, stage.World, game, assets, decode)) // A display child delegates voice to the stage root.
    {
        _gpu = gpu;
        // The game environment's atmosphere is resolved once and reused for every child render
        // target.
        _atm = Atmosphere.Resolve(game.Environment);
    }

    protected override void DrawChild(StageView parent, StageView child, StageInstance stage, CanvasDef def, Camera.Rig camera)
    {
        if (!parent.TryCanvas(stage.Id, out var target, out var tex)) return; // Headless validation has no GPU target.
        _gpu.BeginTarget(tex, _atm);
        // The child is drawn at the canvas definition's size, using the child world's own time and
        // turn.
        child.Draw(camera, def.W, def.H, stage.World.Time, stage.World.Turn, true);
        _gpu.EndTarget();
    }
}
