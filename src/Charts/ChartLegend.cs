using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Charts;

/// <summary>Legend configuration for the chart it came from — derived, never cached.</summary>
public sealed class ChartLegend
{
    /// <summary>
    /// Holds only the chart; every getter re-reads the chart's whole token map.
    /// </summary>
    private readonly Chart _chart;

    internal ChartLegend(Chart chart)
    {
        _chart = chart;
    }

    /// <summary>Legend visibility; <c>false</c> when the legend position is <c>none</c> or the legend has been switched off.</summary>
    public bool Visible
    {
        get
        {
            // The legend counts as hidden when the position is "none" or legendVisible is
            // explicitly false; a missing or non-boolean flag counts as visible.
            var map = _chart.Read();
            return Json.Str(map, "legendPosition") != "none"
                && !(map.TryGetValue("legendVisible", out object? v) && v is bool f && !f);
        }
        // Only writes the flag, so setting true still reads back false while the position is
        // "none".
        set => _chart.Patch("legendVisible", value);
    }

    /// <summary>Where the legend sits, independent of visibility.</summary>
    public LegendPosition Position
    {
        // A "none" position reads back as Right.
        get => ChartTokens.LegendPositionOf(Json.Str(_chart.Read(), "legendPosition"));
        set => _chart.Patch("legendPosition", value.Token());
    }

    /// <summary>The legend's own manual layout rectangle; <c>null</c> when it is placed automatically.</summary>
    public ChartLayout? Layout
    {
        get => Chart.LayoutOf(_chart.Read(), "legendLayout");
        set => _chart.Patch("legendLayout", Chart.LayoutMap(value));
    }
}
