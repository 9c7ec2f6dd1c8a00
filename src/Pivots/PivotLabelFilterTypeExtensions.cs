/*
 * Converts PivotLabelFilterType values to label-filter op tokens and back; FromWire walks the enum
 * and compares each member's Wire token, so a new member needs only a new switch arm.
 */
namespace Calteto.Sheets.Pivots;

/// <summary>Maps <see cref="PivotLabelFilterType"/> to and from the op tokens the native pivot calls carry for a label filter.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "Invariant across input,including default; Span overload not available on all targets")]
internal static class PivotLabelFilterTypeExtensions
{
    internal static string Wire(this PivotLabelFilterType type) => type switch
    {
        PivotLabelFilterType.BeginsWith => "beginsWith",
        PivotLabelFilterType.Contains => "contains",
        PivotLabelFilterType.Equals => "equals",
        PivotLabelFilterType.EndsWith => "endsWith",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    internal static PivotLabelFilterType FromWire(string wire)
    {
        foreach (var type in Enum.GetValues<PivotLabelFilterType>())
        {
            // Exact, case-sensitive match: "contains" gives Contains, while "Contains" or null
            // ends in the ArgumentException below.
            if (type.Wire() == wire)
            {
                return type;
            }
        }
        throw new ArgumentException("unknown label filter op: " + (wire ?? "null"));
    }
}
