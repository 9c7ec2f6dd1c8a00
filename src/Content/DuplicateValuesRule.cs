/*
 * Writes a duplicate-values rule type, or a unique-values type when Unique is set, followed by the
 * shared style.
 */
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>Highlights duplicated or unique values.</summary>
public sealed record DuplicateValuesRule(bool Unique = false) : HighlightRule
{
    internal override void Write(Dictionary<string, object?> m)
    {
        m["type"] = Unique ? "uniqueValues" : "duplicateValues";
        WriteStyle(m);
    }
}
