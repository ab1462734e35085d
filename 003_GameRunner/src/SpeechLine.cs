/*
 * Immutable speech line record with speaker, text, timestamp, and optional source text.
 */
namespace GameRunner;

public readonly record struct SpeechLine(
	int Stamp,
	string Speaker,
	string Text,
	string Source = "",
	int Part = 0,
	int Parts = 1)
{
	/// <summary>
	/// Returns Text when Source is null, empty or whitespace-only, otherwise Source.
	/// </summary>
	public string FullText =>
		string.IsNullOrWhiteSpace(Source)
			? Text
			: Source;
}
