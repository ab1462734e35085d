namespace GameRunner;

/// <summary>One authored roll: the pool it draws from, how many it takes, and any extras.</summary>
public sealed class RollDef
{
    public RollDef(string pool, int take, IReadOnlyList<string> extras)
    {
        Pool = pool;
        Take = take;
        Extras = extras;
    }

    public string Pool { get; }
    public int Take { get; }
    public IReadOnlyList<string> Extras { get; }
}

public sealed class AssignDef
{
    public AssignDef(string members, string profiles, string required = "")
    {
        Members = members;
        Profiles = profiles;
        Required = required;
    }

    public string Members { get; }
    public string Profiles { get; }
    public string Required { get; }
}
