namespace GameRunner;

/// <summary>A compiled effect, ready to be sampled at any age.</summary>
public sealed class VfxProgram
{
    readonly VfxNode _root;

    internal VfxProgram(VfxNode root) => _root = root;

    /// <summary>Seconds until the last of it is gone; infinite when something draws forever.</summary>
    public double Duration => _root.Duration;

    internal void Sample(VfxEval eval, VfxFrame frame, ref int work) => _root.Sample(eval, frame, ref work);
}
