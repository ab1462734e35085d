/*
 * Sealed immutable record describing a voice by id, name and language, plus local and default
 * flags.
 */
namespace GameRunner;

public sealed record PlatformVoice(
    string Id,
    string Name,
    string Language,
    bool Local,
    bool Default);
