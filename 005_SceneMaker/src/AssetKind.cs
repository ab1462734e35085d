/*
 * Declares two enumerations, one naming geometry kinds and one naming easing curves, each numbered
 * from zero.
 */
namespace SceneMaker
{
    public enum GeometryKind
    {
        Mesh,
        Model,
        Plane,
        Box,
        Cylinder,
        Sphere,
        Extrude,
        Lathe,
        Sprite
    }

    public enum Ease
    {
        Linear,
        SmoothStep,
        InQuad,
        OutQuad,
        InOutQuad
    }
}
