/*
 * Converts PivotDateGroupBy values to lowercase grouping tokens and back; FromWire inverts Wire by
 * trying each enum member in turn, so the switch is the only mapping table.
 */
namespace Calteto.Sheets.Pivots;

/// <summary>Maps <see cref="PivotDateGroupBy"/> to and from the grouping tokens the native pivot calls carry.</summary>
internal static class PivotDateGroupByExtensions
{
    internal static string Wire(this PivotDateGroupBy by) => by switch
    {
        PivotDateGroupBy.Years => "years",
        PivotDateGroupBy.Quarters => "quarters",
        PivotDateGroupBy.Months => "months",
        PivotDateGroupBy.Days => "days",
        PivotDateGroupBy.Hours => "hours",
        PivotDateGroupBy.Minutes => "minutes",
        PivotDateGroupBy.Seconds => "seconds",
        _ => throw new ArgumentOutOfRangeException(nameof(by)),
    };

    internal static PivotDateGroupBy FromWire(string wire)
    {
        foreach (var by in Enum.GetValues<PivotDateGroupBy>())
        {
            // Ordinal and case-sensitive, unlike the aggregate reader: "Years" or null matches
            // nothing and throws.
            if (by.Wire() == wire)
            {
                return by;
            }
        }
        throw new ArgumentException("unknown groupBy token: " + (wire ?? "null"));
    }
}
