/*
 * Declares enumerations naming light kinds and sky kinds, numbered from zero.
 */
namespace SceneMaker
{
    public enum LightKind
    {
        Point,
        Directional,
        Spot
    }

    public enum SkyKind
    {
        Color,
        Gradient,
        Texture,
        Cubemap
    }
}
