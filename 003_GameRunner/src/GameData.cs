/*
 * Two immutable value records, each pairing a name or title with read-only text lines.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameRunner;

public readonly record struct GameAboutSection(string Title, IReadOnlyList<string> Lines);

public readonly record struct LlmTier(string Name, IReadOnlyList<string> Dialog);
