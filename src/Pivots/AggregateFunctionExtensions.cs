/*
 * Converts AggregateFunction values to the subtotal tokens and back. FromOoxml does not keep its
 * own table: it renders each enum member through Ooxml and compares the result, so the switch is
 * the only mapping both directions use.
 */
namespace Calteto.Sheets.Pivots;

/// <summary>Maps <see cref="AggregateFunction"/> to and from OOXML's <c>subtotal</c> attribute.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "Invariant across input,including default; Span overload not available on all targets")]
internal static class AggregateFunctionExtensions
{
    /// <summary>
    /// Cached once, so FromOoxml does not fetch a fresh array of enum values on every call.
    /// </summary>
    private static readonly AggregateFunction[] All = Enum.GetValues<AggregateFunction>();

    internal static string Ooxml(this AggregateFunction function) => function switch
    {
        AggregateFunction.Sum => "sum",
        AggregateFunction.Count => "count",
        AggregateFunction.Average => "average",
        AggregateFunction.Max => "max",
        AggregateFunction.Min => "min",
        AggregateFunction.Product => "product",
        AggregateFunction.CountNums => "countNums",
        AggregateFunction.StdDev => "stdDev",
        AggregateFunction.StdDevp => "stdDevp",
        AggregateFunction.Var => "var",
        AggregateFunction.Varp => "varp",
        _ => throw new ArgumentOutOfRangeException(nameof(function)),
    };

    internal static AggregateFunction FromOoxml(string value)
    {
        foreach (var function in All)
        {
            // Case is ignored, so "SUM" and "Sum" both give Sum; a null value matches no token and
            // ends in the ArgumentException below.
            if (string.Equals(function.Ooxml(), value, StringComparison.OrdinalIgnoreCase))
            {
                return function;
            }
        }
        throw new ArgumentException("unknown aggregate function: " + (value ?? "null"));
    }
}
