/*
 * Converts the chart enums to the string tokens stored in the chart maps that go to the native
 * layer, and converts tokens read back into enum values. Each Token extension throws
 * ArgumentOutOfRangeException for a value outside its listed arms, such as an integer cast to the
 * enum, so no unlisted value is ever written. The reverse Of methods never throw: an unrecognised
 * or empty token falls back to a default member, or to null for data label positions and of-pie
 * split types. For every enum here that has both directions, writing a listed member and reading
 * its token back gives the same member.
 */
namespace Calteto.Sheets.Charts;

/// <summary>Wire spelling for the chart enums.</summary>
internal static class ChartTokens
{
    /// <summary>
    /// ChartType has twenty listed members, each mapped to a camelCase token, for example
    /// BoxWhisker to "boxWhisker". ChartCollection.Add and ChartSheetCollection.Add call this
    /// before encoding the new chart's map.
    /// </summary>
    internal static string Token(this ChartType v) => v switch
    {
        ChartType.Column => "column",
        ChartType.Bar => "bar",
        ChartType.Line => "line",
        ChartType.Pie => "pie",
        ChartType.Area => "area",
        ChartType.Scatter => "scatter",
        ChartType.Doughnut => "doughnut",
        ChartType.Radar => "radar",
        ChartType.Bubble => "bubble",
        ChartType.Surface => "surface",
        ChartType.Stock => "stock",
        ChartType.Combo => "combo",
        ChartType.Waterfall => "waterfall",
        ChartType.Histogram => "histogram",
        ChartType.Funnel => "funnel",
        ChartType.Treemap => "treemap",
        ChartType.Sunburst => "sunburst",
        ChartType.BoxWhisker => "boxWhisker",
        ChartType.Pareto => "pareto",
        ChartType.Map => "map",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v), v, "unknown chart type")
    };

    /// <summary>
    /// There is no "column" arm. "column", an empty token and any unknown token all fall into the
    /// default arm and read as Column, so a stored type this switch does not recognise reports
    /// Column instead of failing.
    /// </summary>
    internal static ChartType ChartTypeOf(string token) => token switch
    {
        "bar" => ChartType.Bar,
        "line" => ChartType.Line,
        "pie" => ChartType.Pie,
        "area" => ChartType.Area,
        "scatter" => ChartType.Scatter,
        "doughnut" => ChartType.Doughnut,
        "radar" => ChartType.Radar,
        "bubble" => ChartType.Bubble,
        "surface" => ChartType.Surface,
        "stock" => ChartType.Stock,
        "combo" => ChartType.Combo,
        "waterfall" => ChartType.Waterfall,
        "histogram" => ChartType.Histogram,
        "funnel" => ChartType.Funnel,
        "treemap" => ChartType.Treemap,
        "sunburst" => ChartType.Sunburst,
        "boxWhisker" => ChartType.BoxWhisker,
        "pareto" => ChartType.Pareto,
        "map" => ChartType.Map,
        _ => ChartType.Column
    };

    /// <summary>
    /// Writes grouping tokens; undefined values throw rather than being written.
    /// </summary>
    internal static string Token(this ChartGrouping v) => v switch
    {
        ChartGrouping.Clustered => "clustered",
        ChartGrouping.Stacked => "stacked",
        ChartGrouping.PercentStacked => "percentStacked",
        ChartGrouping.Standard => "standard",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v), v, "unknown grouping")
    };

    /// <summary>
    /// "clustered" is handled by the default arm, which also catches any unknown token.
    /// </summary>
    internal static ChartGrouping GroupingOf(string token) => token switch
    {
        "stacked" => ChartGrouping.Stacked,
        "percentStacked" => ChartGrouping.PercentStacked,
        "standard" => ChartGrouping.Standard,
        _ => ChartGrouping.Clustered
    };

    /// <summary>
    /// The two "ToMax" shapes keep their camelCase spelling, for example ConeToMax becomes
    /// "coneToMax".
    /// </summary>
    internal static string Token(this BarShape v) => v switch
    {
        BarShape.Box => "box",
        BarShape.Cone => "cone",
        BarShape.ConeToMax => "coneToMax",
        BarShape.Cylinder => "cylinder",
        BarShape.Pyramid => "pyramid",
        BarShape.PyramidToMax => "pyramidToMax",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v), v, "unknown bar shape")
    };

    /// <summary>
    /// Box is both the default arm and the reading for "box", so an unknown shape reads as Box.
    /// </summary>
    internal static BarShape BarShapeOf(string token) => token switch
    {
        "cone" => BarShape.Cone,
        "coneToMax" => BarShape.ConeToMax,
        "cylinder" => BarShape.Cylinder,
        "pyramid" => BarShape.Pyramid,
        "pyramidToMax" => BarShape.PyramidToMax,
        _ => BarShape.Box
    };

    /// <summary>
    /// There is no member for a hidden legend. ChartLegend.Visible compares the stored
    /// "legendPosition" against "none" directly, so that token is only ever read, never produced
    /// here.
    /// </summary>
    internal static string Token(this LegendPosition v) => v switch
    {
        LegendPosition.Right => "right",
        LegendPosition.Top => "top",
        LegendPosition.Bottom => "bottom",
        LegendPosition.Left => "left",
        LegendPosition.TopRight => "topRight",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v), v, "unknown legend position")
    };

    /// <summary>
    /// A stored "none" also reaches the default arm, so ChartLegend.Position reports Right while
    /// the legend is hidden by position.
    /// </summary>
    internal static LegendPosition LegendPositionOf(string token) => token switch
    {
        "top" => LegendPosition.Top,
        "bottom" => LegendPosition.Bottom,
        "left" => LegendPosition.Left,
        "topRight" => LegendPosition.TopRight,
        _ => LegendPosition.Right
    };

    /// <summary>
    /// These tokens are short abbreviations, unlike most others in this class: Center becomes "ctr"
    /// and Above becomes "t". Each one matches an arm in DataLabelPositionOf.
    /// </summary>
    internal static string Token(this DataLabelPosition v) => v switch
    {
        DataLabelPosition.BestFit => "bestFit",
        DataLabelPosition.Center => "ctr",
        DataLabelPosition.InsideBase => "inBase",
        DataLabelPosition.InsideEnd => "inEnd",
        DataLabelPosition.OutsideEnd => "outEnd",
        DataLabelPosition.Above => "t",
        DataLabelPosition.Below => "b",
        DataLabelPosition.Left => "l",
        DataLabelPosition.Right => "r",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v), v, "unknown data label position")
    };

    /// <summary>
    /// Returns null instead of a default member, so a caller can tell an absent or unrecognised
    /// token apart from a position that was actually set.
    /// </summary>
    internal static DataLabelPosition? DataLabelPositionOf(string token) => token switch
    {
        "bestFit" => DataLabelPosition.BestFit,
        "ctr" => DataLabelPosition.Center,
        "inBase" => DataLabelPosition.InsideBase,
        "inEnd" => DataLabelPosition.InsideEnd,
        "outEnd" => DataLabelPosition.OutsideEnd,
        "t" => DataLabelPosition.Above,
        "b" => DataLabelPosition.Below,
        "l" => DataLabelPosition.Left,
        "r" => DataLabelPosition.Right,
        _ => null
    };

    /// <summary>
    /// The tokens are abbreviated, for example Exponential becomes "exp" and MovingAverage becomes
    /// "movingAvg". TrendlineTypeOf reverses each of them.
    /// </summary>
    internal static string Token(this TrendlineType v) => v switch
    {
        TrendlineType.Linear => "linear",
        TrendlineType.Exponential => "exp",
        TrendlineType.Logarithmic => "log",
        TrendlineType.Polynomial => "poly",
        TrendlineType.Power => "power",
        TrendlineType.MovingAverage => "movingAvg",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v), v, "unknown trendline type")
    };

    /// <summary>
    /// "linear" and any unknown token both land in the default arm and read as Linear.
    /// </summary>
    internal static TrendlineType TrendlineTypeOf(string token) => token switch
    {
        "exp" => TrendlineType.Exponential,
        "log" => TrendlineType.Logarithmic,
        "poly" => TrendlineType.Polynomial,
        "power" => TrendlineType.Power,
        "movingAvg" => TrendlineType.MovingAverage,
        _ => TrendlineType.Linear
    };

    /// <summary>
    /// This class has no reverse mapping for the direction, so reading it back is not handled here.
    /// </summary>
    internal static string Token(this ErrorBarDirection v) => v switch
    {
        ErrorBarDirection.Y => "y",
        ErrorBarDirection.X => "x",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v), v, "unknown error bar direction")
    };

    /// <summary>
    /// Both, Plus and Minus are written as their lower-case names.
    /// </summary>
    internal static string Token(this ErrorBarInclude v) => v switch
    {
        ErrorBarInclude.Both => "both",
        ErrorBarInclude.Plus => "plus",
        ErrorBarInclude.Minus => "minus",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v), v, "unknown error bar sides")
    };

    /// <summary>
    /// "both" and any unknown token read as Both.
    /// </summary>
    internal static ErrorBarInclude ErrorBarIncludeOf(string token) => token switch
    {
        "plus" => ErrorBarInclude.Plus,
        "minus" => ErrorBarInclude.Minus,
        _ => ErrorBarInclude.Both
    };

    /// <summary>
    /// FixedValue is written as "fixedVal" and Custom as "cust". ErrorBarValueTypeOf relies on the
    /// default arm to read "fixedVal" back.
    /// </summary>
    internal static string Token(this ErrorBarValueType v) => v switch
    {
        ErrorBarValueType.FixedValue => "fixedVal",
        ErrorBarValueType.Percentage => "percentage",
        ErrorBarValueType.StandardDeviation => "stdDev",
        ErrorBarValueType.StandardError => "stdErr",
        ErrorBarValueType.Custom => "cust",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v), v, "unknown error bar value type")
    };

    /// <summary>
    /// "fixedVal" and any unknown token read as FixedValue.
    /// </summary>
    internal static ErrorBarValueType ErrorBarValueTypeOf(string token) => token switch
    {
        "percentage" => ErrorBarValueType.Percentage,
        "stdDev" => ErrorBarValueType.StandardDeviation,
        "stdErr" => ErrorBarValueType.StandardError,
        "cust" => ErrorBarValueType.Custom,
        _ => ErrorBarValueType.FixedValue
    };

    /// <summary>
    /// Only reading is defined here, since there is no Token overload for OfPieSplitType. An
    /// unknown token gives null, as with data label positions.
    /// </summary>
    internal static OfPieSplitType? OfPieSplitTypeOf(string token) => token switch
    {
        "auto" => OfPieSplitType.Auto,
        "cust" => OfPieSplitType.Custom,
        "percent" => OfPieSplitType.Percent,
        "pos" => OfPieSplitType.Position,
        "val" => OfPieSplitType.Value,
        _ => null
    };

    /// <summary>
    /// WinLoss is written as "stacked", not as a name derived from its member, and SparklineTypeOf
    /// maps "stacked" back to WinLoss.
    /// </summary>
    internal static string Token(this SparklineType v) => v switch
    {
        SparklineType.Line => "line",
        SparklineType.Column => "column",
        SparklineType.WinLoss => "stacked",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v), v, "unknown sparkline type")
    };

    /// <summary>
    /// Unknown tokens read back as Line.
    /// </summary>
    internal static SparklineType SparklineTypeOf(string token) => token switch
    {
        "column" => SparklineType.Column,
        "stacked" => SparklineType.WinLoss,
        _ => SparklineType.Line
    };
}
