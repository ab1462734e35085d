namespace World;

/// <summary>One thing an observer perceives: the entity, how it reads, and where it is from the
/// observer.</summary>
public sealed class Percept(Entity entity, string desc, string location)
{
    public Entity Entity { get; } = entity;
    public string Desc { get; } = desc;
    public string Location { get; } = location;
}
