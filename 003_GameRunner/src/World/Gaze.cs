namespace World;

/// <summary>Where an entity's eyes rest.</summary>
public static class Gaze
{
    /// <summary>The id of whom the entity watches, or empty when it watches nobody.</summary>
    public static string Target(Entity e) => e.Watch?.Target ?? "";
}
