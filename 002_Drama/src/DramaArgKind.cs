namespace Drama;

/// <summary>One argument in the argument column.</summary>
internal enum DramaArgKind
{
    /// <summary>
    /// The order sets each kind's numeric value; inserting a member renumbers those after it.
    /// </summary>
    Token,
    Quoted,
    Value,
    Expression,
}
