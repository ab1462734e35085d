namespace World;

/// <summary>What a sense looks at, and so which classifier call asks it: the scene as the mind has
/// heard it, or only the latest line.</summary>
public enum SenseScope
{
    Scene,
    Line,
}
