/*
 * Declares enumerations for billboard modes and collider kinds, each starting at None.
 */
namespace SceneMaker
{
    public enum BillboardMode
    {
        None,
        Y,
        Full
    }

    public enum ColliderKind
    {
        None,
        Box,
        Sphere,
        Mesh
    }
}
