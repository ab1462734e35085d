namespace GameRunner;

/// <summary>The painted pixels of a world's canvases, kept between ticks: a canvas is repainted
/// only when its signature changes.</summary>
public sealed class CanvasSet
{
    readonly Dictionary<string, (string Sig, Raster Raster)> _held = new(StringComparer.Ordinal);

    /// <summary>Drops what is held for a canvas, so its next tick repaints it.</summary>
    public void Forget(string id) => _held.Remove(id);

    /// <summary>Every canvas of the world with its pixels; <see cref="CanvasFrame.Dirty"/> marks
    /// those repainted this tick.</summary>
    public IEnumerable<CanvasFrame> Tick(World.World world)
    {
        foreach (var def in Canvas.Defs(world))
        {
            var (marks, sig) = Canvas.Frame(world, def);
            Raster? raster = null;
            if (_held.TryGetValue(def.Id, out var held))
            {
                if (held.Sig == sig)
                {
                    yield return new CanvasFrame(def, held.Raster, false);
                    continue;
                }
                raster = held.Raster;
            }
            raster ??= new Raster();
            raster.Begin(def.W, def.H);
            raster.Fill(0, 0, def.W, def.H, def.Bg);
            DrawOps.Paint(raster, marks);
            _held[def.Id] = (sig, raster);
            yield return new CanvasFrame(def, raster, true);
        }
    }
}
