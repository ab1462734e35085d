/*
 * Contract each stage view in a stage tree meets: bind a world, advance by a time step, draw
 * through a camera rig, and answer point and canvas queries.
 */
using System.Collections.Generic;

namespace GameRunner;

/// <summary>One stage's view in a stage tree.</summary>
public interface IStageView : System.IDisposable
{
    World.World World { get; }
    void Bind(World.World world);
    void Tick(float dt);
    void Draw(Camera.Rig rig, int w, int h, double seconds, int tick, bool hidePlayer);
    SceneMaker.Vec3? Point(World.Entity e, string socket);
    void SetStageCanvases(IEnumerable<string> ids);
    /// <summary>
    /// Returns whether a canvas with this id is found, giving its definition through def.
    /// </summary>
    bool TryCanvas(string id, out CanvasDef def);
    bool CanvasVisible(string id, Camera.Rig rig, int w, int h);
}
