/*
 * Declares the landmark kinds, eleven members numbered from zero in declaration order.
 */
namespace SceneMaker.Geometry
{
    public enum LandmarkKind
    {
        Walk,
        Collider,
        Seat,
        Spot,
        Socket,
        Grip,
        Hinge,
        Mark,
        Zone,
        Camera,
        Light
    }
}
