using SceneMaker;

namespace World;

/// <summary>Where a body lands on a support, and the yaw in degrees it turns to.</summary>
public sealed record SupportPlacement(Vec3 Position, double Yaw);
