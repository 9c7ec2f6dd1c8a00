using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Charts;

/// <summary>The horizontal (category) axis of the chart it came from.</summary>
public sealed class CategoryAxis
{
    private readonly Chart _chart;

    internal CategoryAxis(Chart chart)
    {
        _chart = chart;
    }

    /// <summary>Whether the category axis is drawn; <c>true</c> until switched off.</summary>
    public bool Visible
    {
        get => AxisFlag(_chart.Read(), "categoryAxisVisible");
        set => _chart.Patch("categoryAxisVisible", value);
    }

    /// <summary>The axis title; an empty string when there is none.</summary>
    public string Title
    {
        get => Chart.Text(_chart.Read(), "categoryAxisTitle");
        // Null is stored as an empty string, so null and "" both mean no title.
        set => _chart.Patch("categoryAxisTitle", value ?? "");
    }

    /// <summary>
    /// Only an explicit false hides; a missing key or a non-boolean value counts as true.
    /// </summary>
    internal static bool AxisFlag(System.Collections.Generic.IReadOnlyDictionary<string, object?> m, string key)
        => !(m.TryGetValue(key, out object? v) && v is bool f && !f);
}

/// <summary>The vertical (value) axis of the chart it came from — minimum and maximum scales included.</summary>
public sealed class ValueAxis
{
    private readonly Chart _chart;

    internal ValueAxis(Chart chart)
    {
        _chart = chart;
    }

    /// <summary>Whether the value axis is drawn; <c>true</c> until switched off.</summary>
    public bool Visible
    {
        get => CategoryAxis.AxisFlag(_chart.Read(), "valueAxisVisible");
        set => _chart.Patch("valueAxisVisible", value);
    }

    /// <summary>The axis title; an empty string when there is none.</summary>
    public string Title
    {
        get => Chart.Text(_chart.Read(), "valueAxisTitle");
        set => _chart.Patch("valueAxisTitle", value ?? "");
    }

    /// <summary>Whether horizontal gridlines are drawn across the plot; <c>true</c> until switched off.</summary>
    public bool MajorGridlines
    {
        get => CategoryAxis.AxisFlag(_chart.Read(), "valueAxisGridlines");
        set => _chart.Patch("valueAxisGridlines", value);
    }

    /// <summary>The fixed minimum of the value scale; <c>null</c> leaves it to be derived from the data.</summary>
    public double? Minimum
    {
        get => Json.Num(_chart.Read(), "valueAxisMin");
        set => _chart.Patch("valueAxisMin", value);
    }

    /// <summary>The fixed maximum of the value scale; <c>null</c> leaves it to be derived from the data.</summary>
    public double? Maximum
    {
        get => Json.Num(_chart.Read(), "valueAxisMax");
        set => _chart.Patch("valueAxisMax", value);
    }
}

/// <summary>Formatting of one chart area — fill, transparency, and border, the same fields as the plot box.</summary>
public sealed class ChartArea
{
    private readonly Chart _chart;
    /// <summary>
    /// The prefix picks the key family, for example "chartArea" gives chartAreaFill,
    /// chartAreaNoFill, chartAreaLineColor and chartAreaNoLine.
    /// </summary>
    private readonly string _prefix;

    internal ChartArea(Chart chart, string prefix = "chartArea")
    {
        _chart = chart;
        _prefix = prefix;
    }

    /// <summary>The area's fill; <c>null</c> leaves the workbook default in place.</summary>
    public Color? FillColor
    {
        get => Chart.ColorOf(_chart.Read(), _prefix + "Fill");
        // A null colour is written as an empty string.
        set => _chart.Patch(_prefix + "Fill", value is null ? "" : Chart.Hex(value));
    }

    /// <summary>Whether the area is transparent (no fill); <c>false</c> until switched on.</summary>
    public bool Transparent
    {
        // An absent flag reads as not transparent.
        get => Json.IsTrue(_chart.Read(), _prefix + "NoFill");
        set => _chart.Patch(_prefix + "NoFill", value);
    }

    /// <summary>The border colour; <c>null</c> leaves the workbook default in place.</summary>
    public Color? BorderColor
    {
        get => Chart.ColorOf(_chart.Read(), _prefix + "LineColor");
        set => _chart.Patch(_prefix + "LineColor", value is null ? "" : Chart.Hex(value));
    }

    /// <summary>Whether to draw the border; <c>true</c> until switched off.</summary>
    public bool ShowBorder
    {
        get => !Json.IsTrue(_chart.Read(), _prefix + "NoLine");
        // Stored inverted as NoLine, so an absent key means the border is shown.
        set => _chart.Patch(_prefix + "NoLine", !value);
    }
}

/// <summary>Formatting of the plot box; shares the fill/border/transparency contract with <see cref="ChartArea"/>.</summary>
public sealed class PlotArea
{
    private readonly Chart _chart;
    private readonly ChartArea _format;

    internal PlotArea(Chart chart)
    {
        _chart = chart;
        // The fill and border properties use the "plotArea" key family; Layout uses the separate
        // "plotLayout" key.
        _format = new ChartArea(chart, "plotArea");
    }

    /// <summary>The plot box's fill; <c>null</c> leaves the workbook default in place.</summary>
    public Color? FillColor { get => _format.FillColor; set => _format.FillColor = value; }

    /// <summary>Whether the plot box is transparent (no fill); <c>false</c> until switched on.</summary>
    public bool Transparent { get => _format.Transparent; set => _format.Transparent = value; }

    /// <summary>The plot box's border colour; <c>null</c> leaves the workbook default in place.</summary>
    public Color? BorderColor { get => _format.BorderColor; set => _format.BorderColor = value; }

    /// <summary>Whether to draw the plot box border; <c>true</c> until switched off.</summary>
    public bool ShowBorder { get => _format.ShowBorder; set => _format.ShowBorder = value; }

    /// <summary>The plot area's own manual layout rectangle; <c>null</c> when it is placed automatically.</summary>
    public ChartLayout? Layout
    {
        get => Chart.LayoutOf(_chart.Read(), "plotLayout");
        set => _chart.Patch("plotLayout", Chart.LayoutMap(value));
    }
}
