/*
 * Validates the deviation count, then writes an average rule's type, flags and shared style into
 * the engine's map.
 */
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>Highlights values above or below the range average.</summary>
public sealed record AverageRule(
    bool Below = false,
    bool IncludeEqual = false,
    int StandardDeviations = 0) : HighlightRule
{
    internal override void Write(Dictionary<string, object?> m)
    {
        if (StandardDeviations is < 0 or > 3)
            throw new ArgumentOutOfRangeException(
                nameof(StandardDeviations), StandardDeviations, "expected 0 to 3");
        // The type is aboveAverage even for below-average rules; the direction travels only in the
        // below flag.
        m["type"] = "aboveAverage";
        m["below"] = Below;
        m["equalAverage"] = IncludeEqual;
        // Zero omits the stdDev key entirely; for example, 2 writes stdDev = 2.
        if (StandardDeviations > 0) m["stdDev"] = StandardDeviations;
        WriteStyle(m);
    }
}
