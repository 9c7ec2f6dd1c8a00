/*
 * Maps the DynamicFilterType and FilterOperator enums to the codes the engine takes: a camel-case
 * string for each dynamic filter and a small integer for each comparison operator. Both are plain
 * switch expressions with no shared state, and a value outside the listed members, such as a cast
 * integer, throws ArgumentOutOfRangeException instead of yielding a code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets;

public enum DynamicFilterType
{
    Today, Yesterday, Tomorrow,
    ThisWeek, LastWeek, NextWeek,
    ThisMonth, LastMonth, NextMonth,
    ThisQuarter, LastQuarter, NextQuarter,
    ThisYear, LastYear, NextYear,
    YearToDate,
    AboveAverage, BelowAverage
}

internal static class DynamicFilterTypeExtensions
{
    /// <summary>
    /// Each code is the member name with its first letter lowered, so ThisQuarter gives
    /// "thisQuarter"; the switch, not member order, fixes the codes.
    /// </summary>
    internal static string Code(this DynamicFilterType type) => type switch
    {
        DynamicFilterType.Today => "today",
        DynamicFilterType.Yesterday => "yesterday",
        DynamicFilterType.Tomorrow => "tomorrow",
        DynamicFilterType.ThisWeek => "thisWeek",
        DynamicFilterType.LastWeek => "lastWeek",
        DynamicFilterType.NextWeek => "nextWeek",
        DynamicFilterType.ThisMonth => "thisMonth",
        DynamicFilterType.LastMonth => "lastMonth",
        DynamicFilterType.NextMonth => "nextMonth",
        DynamicFilterType.ThisQuarter => "thisQuarter",
        DynamicFilterType.LastQuarter => "lastQuarter",
        DynamicFilterType.NextQuarter => "nextQuarter",
        DynamicFilterType.ThisYear => "thisYear",
        DynamicFilterType.LastYear => "lastYear",
        DynamicFilterType.NextYear => "nextYear",
        DynamicFilterType.YearToDate => "yearToDate",
        DynamicFilterType.AboveAverage => "aboveAverage",
        DynamicFilterType.BelowAverage => "belowAverage",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };
}

internal static class FilterOperatorExtensions
{
    /// <summary>
    /// Codes run 0 to 5 in this listed order and come from the switch rather than the enum's
    /// underlying values.
    /// </summary>
    internal static int Code(this FilterOperator op) => op switch
    {
        FilterOperator.Equal => 0,
        FilterOperator.NotEqual => 1,
        FilterOperator.GreaterThan => 2,
        FilterOperator.GreaterThanOrEqual => 3,
        FilterOperator.LessThan => 4,
        FilterOperator.LessThanOrEqual => 5,
        _ => throw new ArgumentOutOfRangeException(nameof(op)),
    };
}
