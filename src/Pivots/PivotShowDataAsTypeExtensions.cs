/*
 * Converts PivotShowDataAsType values to showDataAs tokens and back. FromWire inverts Wire by
 * asking each enum member for its token, so both directions share one table and cannot drift
 * apart.
 */
namespace Calteto.Sheets.Pivots;

/// <summary>Maps <see cref="PivotShowDataAsType"/> to and from OOXML's <c>showDataAs</c> attribute.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "Invariant across input,including default; Span overload not available on all targets")]
internal static class PivotShowDataAsTypeExtensions
{
    /// <summary>
    /// Several tokens are shortened and differ from the member names: PercentOfColumn writes
    /// "percentOfCol", DifferenceFrom "difference", PercentDifferenceFrom "percentDiff",
    /// RunningTotal "runTotal" and PercentOf "percent".
    /// </summary>
    internal static string Wire(this PivotShowDataAsType type) => type switch
    {
        PivotShowDataAsType.Normal => "normal",
        PivotShowDataAsType.PercentOfTotal => "percentOfTotal",
        PivotShowDataAsType.PercentOfRow => "percentOfRow",
        PivotShowDataAsType.PercentOfColumn => "percentOfCol",
        PivotShowDataAsType.PercentOfParent => "percentOfParent",
        PivotShowDataAsType.DifferenceFrom => "difference",
        PivotShowDataAsType.PercentDifferenceFrom => "percentDiff",
        PivotShowDataAsType.RunningTotal => "runTotal",
        PivotShowDataAsType.RankAscending => "rankAscending",
        PivotShowDataAsType.RankDescending => "rankDescending",
        PivotShowDataAsType.Index => "index",
        PivotShowDataAsType.PercentOf => "percent",
        PivotShowDataAsType.PercentOfParentRow => "percentOfParentRow",
        PivotShowDataAsType.PercentOfParentColumn => "percentOfParentCol",
        PivotShowDataAsType.RunningTotalPercent => "runTotalPercent",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    internal static PivotShowDataAsType FromWire(string wire)
    {
        foreach (var type in Enum.GetValues<PivotShowDataAsType>())
        {
            // Ordinal, case-sensitive match on the token, so "percentOfColumn" finds nothing; only
            // "percentOfCol" gives PercentOfColumn.
            if (type.Wire() == wire)
            {
                return type;
            }
        }
        throw new ArgumentException("unknown showDataAs token: " + (wire ?? "null"));
    }
}
