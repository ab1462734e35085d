/*
 * Holds one value-parse outcome: node, end offset, error offset (-1 when none) and message.
 */
using System.Text.Json.Nodes;

namespace Drama;

internal sealed class ValueResult { public JsonNode? Value; public int End; public int ErrorAt = -1; public string Error = ""; }
