/*
 * Keeps an immutable line of text with a caret and returns a new buffer for each edit or move.
 * Every caret goes through Boundary in the constructor, so it always sits at the start of a text
 * element and never inside a combining sequence or surrogate pair. Word moves and word deletes
 * reuse the single-element steps.
 */
using System;
using System.Globalization;

namespace GameRunner;

public readonly record struct TextBuffer {
    public TextBuffer(string text, int cursor) {
        Text = text ?? "";
        Cursor = Boundary(Text, cursor);
    }

    public string Text { get; }
    public int Cursor { get; }

    public static TextBuffer End(string text) => new(text, text?.Length ?? 0);

    public TextBuffer Insert(string value, int maxLength = int.MaxValue) {
        // The space left under maxLength is floored at zero. For example, with maxLength 10 and 8
        // characters, "abc" is cut to "ab", or shorter if that would split a text element.
        var room = Math.Max(0, maxLength - Text.Length);
        if (value.Length > room) value = value.Substring(0, Boundary(value, room));
        // When nothing fits or nothing is given, the buffer is returned unchanged.
        if (value.Length == 0) return this;
        return new TextBuffer(Text.Substring(0, Cursor) + value + Text.Substring(Cursor), Cursor + value.Length);
    }

    public TextBuffer MoveLeft(bool word = false) => new(Text, word ? PreviousWord(Text, Cursor) : Previous(Text, Cursor));
    public TextBuffer MoveRight(bool word = false) => new(Text, word ? NextWord(Text, Cursor) : Next(Text, Cursor));
    public TextBuffer MoveHome() => new(Text, 0);
    public TextBuffer MoveEnd() => new(Text, Text.Length);

    public TextBuffer Backspace(bool word = false) {
        var start = word ? PreviousWord(Text, Cursor) : Previous(Text, Cursor);
        if (start == Cursor) return this;
        return new TextBuffer(Text.Substring(0, start) + Text.Substring(Cursor), start);
    }

    public TextBuffer Delete(bool word = false) {
        var end = word ? NextWord(Text, Cursor) : Next(Text, Cursor);
        if (end == Cursor) return this;
        return new TextBuffer(Text.Substring(0, Cursor) + Text.Substring(end), Cursor);
    }

    static int Boundary(string text, int cursor) {
        cursor = Math.Clamp(cursor, 0, text.Length);
        if (cursor == 0 || cursor == text.Length) return cursor;
        var starts = StringInfo.ParseCombiningCharacters(text);
        var index = Array.BinarySearch(starts, cursor);
        // A miss means the caret is inside an element, and ~index - 1 is the index of that
        // element's start.
        return index < 0 ? starts[Math.Max(0, ~index - 1)] : cursor;
    }

    static int Previous(string text, int cursor) {
        if (cursor <= 0) return 0;
        var starts = StringInfo.ParseCombiningCharacters(text);
        var index = Array.BinarySearch(starts, cursor);
        // From an element start, the caret steps to the previous start; from inside an element, it
        // goes to that element's own start.
        if (index > 0) return starts[index - 1];
        if (index == 0) return 0;
        return starts[Math.Max(0, ~index - 1)];
    }

    static int Next(string text, int cursor) {
        if (cursor >= text.Length) return text.Length;
        var starts = StringInfo.ParseCombiningCharacters(text);
        var index = Array.BinarySearch(starts, cursor);
        // On a miss, ~index is already the index of the following start; past the last start, the
        // text length is used.
        var next = index >= 0 ? index + 1 : ~index;
        return next >= starts.Length ? text.Length : starts[next];
    }

    static int PreviousWord(string text, int cursor) {
        // Skips separators left of the caret, then the word before them, and stops at that word's
        // first character or at 0.
        var at = cursor;
        while (at > 0 && !WordAt(text, Previous(text, at))) at = Previous(text, at);
        while (at > 0 && WordAt(text, Previous(text, at))) at = Previous(text, at);
        return at;
    }

    static int NextWord(string text, int cursor) {
        var at = cursor;
        while (at < text.Length && !WordAt(text, at)) at = Next(text, at);
        while (at < text.Length && WordAt(text, at)) at = Next(text, at);
        return at;
    }

    static bool WordAt(string text, int at) {
        if (at < 0 || at >= text.Length) return false;
        if (LetterAt(text, at)) return true;
        // A straight or curly apostrophe joins a word only between two letters, so "don't" is one
        // word.
        if (text[at] is not ('\'' or '\u2019')) return false;
        return at > 0 && at + 1 < text.Length && LetterAt(text, Previous(text, at)) && LetterAt(text, Next(text, at));
    }

    /// <summary>
    /// The category range UppercaseLetter..OtherNumber covers letters, combining marks and numbers;
    /// connector punctuation such as '_' also counts.
    /// </summary>
    static bool LetterAt(string text, int at) =>
        at >= 0 && at < text.Length &&
        CharUnicodeInfo.GetUnicodeCategory(text, at) is >= UnicodeCategory.UppercaseLetter and <= UnicodeCategory.OtherNumber or UnicodeCategory.ConnectorPunctuation;
}
