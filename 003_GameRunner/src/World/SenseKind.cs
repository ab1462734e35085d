namespace World;

/// <summary>What a sense answers: yes or no, a short text, who (an entity), a degree from 0 to 1,
/// or one of its choices.</summary>
public enum SenseKind
{
    Bool,
    Text,
    Who,
    Degree,
    Choice,
}
