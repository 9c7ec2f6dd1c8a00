/*
 * Maps a cell-content choice to the engine's rule type token, then appends the shared style.
 */
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>Highlights cell content: blanks, errors, and the negations.</summary>
public sealed record CellContentRule(CellContent Content) : HighlightRule
{
    internal override void Write(Dictionary<string, object?> m)
    {
        // Each of the four enum members gets its own token; any other value, such as a cast
        // integer, throws before any style is written.
        m["type"] = Content switch
        {
            CellContent.Blanks => "containsBlanks",
            CellContent.NonBlanks => "notContainsBlanks",
            CellContent.Errors => "containsErrors",
            CellContent.NonErrors => "notContainsErrors",
            _ => throw new ArgumentOutOfRangeException(
                nameof(Content), Content, "unknown cell content"),
        };
        WriteStyle(m);
    }
}
