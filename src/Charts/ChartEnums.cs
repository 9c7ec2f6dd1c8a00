namespace Calteto.Sheets.Charts;

/// <summary>The kind of a chart or of one series in a combination chart.</summary>
public enum ChartType
{
    Column,
    Bar,
    Line,
    Pie,
    Area,
    Scatter,
    Doughnut,
    Radar,
    Bubble,
    Surface,
    Stock,
    Combo,
    Waterfall,
    Histogram,
    Funnel,
    Treemap,
    Sunburst,
    BoxWhisker,
    Pareto,
    Map,
}

/// <summary>How the series of a chart stand beside or on each other.</summary>
public enum ChartGrouping
{
    Clustered,
    Stacked,
    PercentStacked,
    Standard,
}

/// <summary>The shape of three-dimensional columns and bars.</summary>
public enum BarShape
{
    Box,
    Cone,
    ConeToMax,
    Cylinder,
    Pyramid,
    PyramidToMax,
}

/// <summary>Where the legend sits.</summary>
public enum LegendPosition
{
    Right,
    Top,
    Bottom,
    Left,
    TopRight,
}

/// <summary>Where data labels sit against their points.</summary>
public enum DataLabelPosition
{
    BestFit,
    Center,
    InsideBase,
    InsideEnd,
    OutsideEnd,
    Above,
    Below,
    Left,
    Right,
}

/// <summary>The curve a trendline fits.</summary>
public enum TrendlineType
{
    Linear,
    Exponential,
    Logarithmic,
    Polynomial,
    Power,
    MovingAverage,
}

/// <summary>The axis along which error bars extend.</summary>
public enum ErrorBarDirection
{
    Y,
    X,
}

/// <summary>The sides of a point on which error bars show.</summary>
public enum ErrorBarInclude
{
    Both,
    Plus,
    Minus,
}

/// <summary>How the length of error bars is given.</summary>
public enum ErrorBarValueType
{
    FixedValue,
    Percentage,
    StandardDeviation,
    StandardError,
    Custom,
}

/// <summary>How the points of a pie-of-pie or bar-of-pie chart split between its two plots.</summary>
public enum OfPieSplitType
{
    Auto,
    Custom,
    Percent,
    Position,
    Value,
}

/// <summary>How a sparkline group draws its data: a line, columns, or win/loss blocks.</summary>
public enum SparklineType
{
    Line,
    Column,
    WinLoss,
}

/// <summary>A manual position and size, each a fraction of the chart from 0 to 1.</summary>
public readonly record struct ChartLayout(double X, double Y, double Width, double Height);

/// <summary>The three-dimensional view: rotations in degrees, depth as a percentage of the width.</summary>
public readonly record struct View3D(int RotationX, int RotationY, int DepthPercent);

/// <summary>How a pie-of-pie or bar-of-pie chart splits its points.</summary>
public sealed record OfPieSplit
{
    /// <summary>Whether the second plot is a bar rather than a pie.</summary>
    public bool SecondPlotIsBar { get; init; }

    /// <summary>How points go to the second plot.</summary>
    public OfPieSplitType? SplitType { get; init; }

    /// <summary>The split value, position or percentage.</summary>
    public double? SplitPosition { get; init; }

    /// <summary>The points that go to the second plot under a custom split.</summary>
    public IReadOnlyList<int> CustomSplit { get; init; } = [];

    /// <summary>The second plot's size as a percentage of the first.</summary>
    public int? SecondPlotSize { get; init; }
}

/// <summary>The Base64 XML parts of a modern combination chart.</summary>
public sealed record ExtendedChartParts(string ChartEx, string? Colors = null, string? Style = null);

/// <summary>The labels on a series' points.</summary>
public sealed record DataLabels
{
    public bool ShowValue { get; init; }
    public bool ShowCategoryName { get; init; }
    public bool ShowSeriesName { get; init; }
    public bool ShowPercent { get; init; }
    public bool ShowLegendKey { get; init; }
    public DataLabelPosition? Position { get; init; }
    public string? NumberFormat { get; init; }
    /// <summary>The text rotation in degrees.</summary>
    public int? Rotation { get; init; }
    public Style.Color? TextColor { get; init; }
    public bool? Bold { get; init; }
    /// <summary>The font size in points.</summary>
    public double? FontSize { get; init; }
}

/// <summary>Error bars over a series' points.</summary>
public sealed record ErrorBars(ErrorBarValueType ValueType, double? Value = null)
{
    public ErrorBarDirection Direction { get; init; }
    public ErrorBarInclude Include { get; init; }
    /// <summary>Whether the bars end in a cap.</summary>
    public bool EndCap { get; init; }
}

/// <summary>A trendline over a series.</summary>
public sealed record Trendline(TrendlineType Type)
{
    /// <summary>How far the line runs past the last point.</summary>
    public double Forward { get; init; }
    /// <summary>How far the line runs before the first point.</summary>
    public double Backward { get; init; }
    /// <summary>A polynomial's order, 2 to 6.</summary>
    public int Order { get; init; } = 2;
    /// <summary>The points a moving average spans, at least 2.</summary>
    public int Period { get; init; } = 2;
    public bool ShowEquation { get; init; }
    public bool ShowRSquared { get; init; }
}
