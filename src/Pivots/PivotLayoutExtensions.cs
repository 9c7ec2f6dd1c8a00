namespace Calteto.Sheets.Pivots;

/// <summary>Maps <see cref="PivotLayout"/> to and from the layout mode the native pivot calls carry.</summary>
internal static class PivotLayoutExtensions
{
    internal static string EngineName(this PivotLayout layout) => layout switch
    {
        PivotLayout.Compact => "compact",
        PivotLayout.Outline => "outline",
        PivotLayout.Tabular => "tabular",
        _ => throw new ArgumentOutOfRangeException(nameof(layout)),
    };

    /// <summary>
    /// Matched ignoring case. An unknown or null value throws CaltetoException, whereas the other
    /// pivot readers throw ArgumentException.
    /// </summary>
    internal static PivotLayout FromEngine(string value)
    {
        foreach (var layout in Enum.GetValues<PivotLayout>())
        {
            if (string.Equals(layout.EngineName(), value, StringComparison.OrdinalIgnoreCase))
            {
                return layout;
            }
        }
        throw new CaltetoException("unknown pivot layout: " + (value ?? "null"));
    }
}
