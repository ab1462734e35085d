/*
 * Declares RigPath, naming three rig channels: translation, rotation and scale.
 */
namespace SceneMaker.Geometry
{
    public enum RigPath { Translation, Rotation, Scale }
}
