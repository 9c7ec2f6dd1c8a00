namespace Calteto.Sheets.Charts;

using System.Collections;
using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

/// <summary>
/// The series of one <see cref="Chart"/>, in plotting order: the first series is the bottom of a
/// stacked bar, the front ridge of a surface and the last column drawn in a column chart.
/// </summary>
public sealed class ChartSeriesCollection : IReadOnlyList<ChartSeries>
{
    private readonly Chart _chart;

    internal ChartSeriesCollection(Chart chart)
    {
        _chart = chart;
    }

    /// <summary>How many series the chart plots.</summary>
    public int Count => List(_chart.Read()).Count;

    /// <summary>The series at a position; <paramref name="index"/> runs over the declared series.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is out of range.</exception>
    public ChartSeries this[int index]
    {
        get
        {
            var count = Count;
            if (index < 0 || index >= count)
                throw new ArgumentOutOfRangeException(nameof(index), index, $"series index {index} of {count}");
            // Returns a positional handle; nothing is read from the series until a property is
            // used.
            return new ChartSeries(_chart, index);
        }
    }

    /// <summary>
    /// Appends a series to the end of the list; it takes the next palette colour unless it carries
    /// its own <see cref="ChartSeries.FillColor"/>.
    /// </summary>
    /// <param name="values">The reference whose cells are plotted bottom to top; a multiple selection is its first area.</param>
    /// <param name="categories">The axis labels, a reference with as many cells as <paramref name="values"/> has, or <c>null</c>.</param>
    /// <param name="chartType">The plot this one series uses when the chart is <see cref="Sheets.Charts.ChartType.Combo"/>; ignored by any other kind of chart, where <see cref="Chart.Type"/> decides the plot.</param>
    /// <param name="onSecondaryAxis">
    /// Measures this series against the right hand (secondary) value axis of a
    /// <see cref="Sheets.Charts.ChartType.Combo"/> chart, for a series on a very different scale
    /// from the rest; ignored by any other kind of chart.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="values"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="chartType"/> is not a plot a combo series draws.</exception>
    /// <exception cref="InvalidOperationException">
    /// The chart is a combo chart and this series leaves it without a primary axis or with a
    /// column, line, area, bar or scatter series on the wrong value axis from another series there.
    /// </exception>
    public ChartSeries Add(string name, string values, string? categories = null, ChartType? chartType = null, bool onSecondaryAxis = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        var series = new Dictionary<string, object?> { ["values"] = values };
        if (name is not null)
            series["name"] = name;
        if (categories is not null)
            series["categories"] = categories;
        return Append(series, chartType, onSecondaryAxis);
    }

    /// <summary>
    /// Appends a bubble series: <paramref name="values"/> the y position of each bubble,
    /// <paramref name="categories"/> its x position and <paramref name="sizes"/> its size.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="values"/> or <paramref name="sizes"/> is <c>null</c>.</exception>
    public ChartSeries AddBubble(string name, string values, string categories, string sizes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(sizes);
        var series = new Dictionary<string, object?>
        {
            ["values"] = values,
            ["bubbleSizes"] = sizes,
        };
        if (name is not null)
            series["name"] = name;
        if (categories is not null)
            series["categories"] = categories;
        // A bubble series never takes a combo plot or the secondary axis.
        return Append(series, chartType: null, onSecondaryAxis: false);
    }

    private ChartSeries Append(Dictionary<string, object?> series, ChartType? chartType, bool onSecondaryAxis)
    {
        var current = _chart.Read();
        var list = List(current);
        // ComboToken runs before RequireCombo, so an unsupported plot raises ArgumentException
        // even on a chart that is not a combo chart.
        if (chartType is { } plot)
            series["chartType"] = ComboToken(plot);
        if (onSecondaryAxis)
            series["secondaryAxis"] = true;
        // The combo check runs only when a combo option is given, so a plain Add works on any
        // chart type.
        if (chartType is not null || onSecondaryAxis)
            RequireCombo(current);

        // The new series is appended to the list before the checks, because CheckAxisKinds looks
        // it up by position.
        list.Add(series);
        if (ChartTokens.ChartTypeOf(Json.Str(current, "type")) == ChartType.Combo)
        {
            CheckAxisKinds(list, list.Count - 1);
            // except: -1 skips no entry. The new series is secondary, so this asks whether any
            // earlier series stayed on the primary axis.
            if (onSecondaryAxis && !AnyPrimary(list, except: -1))
                throw NoPrimarySeries();
        }

        // The chart is patched only after every check has passed.
        _chart.Patch("series", list);
        return new ChartSeries(_chart, list.Count - 1);
    }

    /// <summary>Takes the series at a position out of the plotting order.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is out of range.</exception>
    /// <exception cref="InvalidOperationException">The chart's other series would be left with no primary axis.</exception>
    public void RemoveAt(int index)
    {
        var list = List(_chart.Read());
        if (index < 0 || index >= list.Count)
            throw new ArgumentOutOfRangeException(nameof(index), index, $"series index {index} of {list.Count}");
        // The series is taken out of a local list only to test what would remain. The chart itself
        // is changed by index through "removeSeries".
        list.RemoveAt(index);
        // Removing the last series is allowed; an empty list has no primary axis to keep.
        if (list.Count > 0 && !AnyPrimary(list, except: -1))
            throw NoPrimarySeries();
        _chart.Patch("removeSeries", index);
    }

    /// <summary>Takes every series off the chart.</summary>
    public void Clear() => _chart.Patch("series", new List<object?>());

    /// <inheritdoc/>
    public IEnumerator<ChartSeries> GetEnumerator()
    {
        // Count is taken once, so series added while enumerating are not visited, and a handle to
        // a removed series throws when read.
        var count = Count;
        for (var i = 0; i < count; i++)
            yield return new ChartSeries(_chart, i);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// A missing list is created and stored in the map, so callers can add to the returned list in
    /// place and patch it back.
    /// </summary>
    internal static List<object?> List(Dictionary<string, object?> m)
    {
        if (Json.List(m, "series") is { } existing)
            return existing;
        List<object?> created = [];
        m["series"] = created;
        return created;
    }

    /// <summary>
    /// The only plots a single combo series may take.
    /// </summary>
    private static readonly HashSet<ChartType> ComboSeriesTypes =
    [
        ChartType.Column, ChartType.Line, ChartType.Area, ChartType.Bar, ChartType.Scatter,
    ];

    internal static string ComboToken(ChartType type)
    {
        if (!ComboSeriesTypes.Contains(type))
            throw new ArgumentException(
                "a combo series is a column, line, area, bar or scatter series, not " + type,
                nameof(type));
        return ChartTokens.Token(type);
    }

    internal static void RequireCombo(Dictionary<string, object?> m)
    {
        var type = ChartTokens.ChartTypeOf(Json.Str(m, "type"));
        if (type != ChartType.Combo)
            throw new InvalidOperationException(
                "a series plot type and the secondary axis apply only to a combo chart, not " + type);
    }

    internal static InvalidOperationException NoPrimarySeries() =>
        new("a combo chart needs at least one series on the primary axis");

    internal static bool OnSecondary(object? series) =>
        series is Dictionary<string, object?> s && s.TryGetValue("secondaryAxis", out var v) && v is true;

    internal static bool AnyPrimary(List<object?> list, int except)
    {
        for (var i = 0; i < list.Count; i++)
            if (i != except && !OnSecondary(list[i]))
                return true;
        return false;
    }

    /// <summary>
    /// Bar stands alone, scatter and bubble share a kind, and everything else counts as
    /// column/line/area. That includes a combo series with no chartType of its own.
    /// </summary>
    private static string AxisKind(string? type) => type switch
    {
        "bar" => "bar",
        "scatter" or "bubble" => "scatter",
        _ => "column/line/area",
    };

    internal static (string Kind, bool Secondary) AxisOf(object? series)
    {
        if (series is not Dictionary<string, object?> s)
            return (AxisKind(null), false);
        return (AxisKind(s.TryGetValue("chartType", out var t) ? t as string : null), OnSecondary(series));
    }

    /// <summary>
    /// Compares only the series at index with every other series, itself included. This holds only
    /// if the rest of the list already agrees, so every path that changes a series' plot or axis
    /// calls this for that series.
    /// </summary>
    internal static void CheckAxisKinds(List<object?> list, int index)
    {
        var (kind, secondary) = AxisOf(list[index]);
        foreach (var s in list)
        {
            var (k, otherSecondary) = AxisOf(s);
            if (otherSecondary == secondary && k != kind)
            {
                var mine = secondary ? "secondary" : "primary";
                var other = secondary ? "primary" : "secondary";
                throw new InvalidOperationException(
                    $"a combo chart cannot plot {k} and {kind} series on the same {mine} axis; "
                    + $"put one of them on the {other} axis");
            }
        }
    }
}

/// <summary>One plotted series of a <see cref="Chart"/>.</summary>
public sealed class ChartSeries
{
    private readonly Chart _chart;
    private readonly int _index;

    internal ChartSeries(Chart chart, int index)
    {
        _chart = chart;
        _index = index;
        // Points and Trendlines are bound to this handle, so they follow its position as well.
        Points = new ChartPointCollection(this);
        Trendlines = new TrendlineCollection(this);
    }

    /// <summary>Where in the plotting order this series sits, 0 the first drawn.</summary>
    public int Index => _index;

    /// <summary>The series name, shown in the legend; <c>null</c> falls back to the cell above <see cref="Values"/>.</summary>
    public string? Name
    {
        get => Json.Str(Own(), "name");
        set => Edit(s => SetOrRemove(s, "name", value));
    }

    /// <summary>
    /// The plotted cells, A1 notation with a sheet name prefix where the range is not on the
    /// chart's own sheet. <see cref="Chart.Type"/> picks how they are drawn: down each column
    /// for a column, bar, line or area chart, or as x then y for a scatter chart.
    /// </summary>
    public string Values
    {
        // A series with no stored values reads as an empty string, never null.
        get => Json.Str(Own(), "values") ?? "";
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            Edit(s => s["values"] = value);
        }
    }

    /// <summary>The axis category labels, down a column with as many cells as <see cref="Values"/>; <c>null</c> numbers the points from 1.</summary>
    public string? Categories
    {
        get => Json.Str(Own(), "categories");
        set => Edit(s => SetOrRemove(s, "categories", value));
    }

    /// <summary>
    /// A bubble series' size range, down a column parallel to <see cref="Values"/> (y) and
    /// <see cref="Categories"/> (x); <c>null</c> on any other kind of chart.
    /// </summary>
    public string? BubbleSizes
    {
        get => Json.Str(Own(), "bubbleSizes");
        set => Edit(s => SetOrRemove(s, "bubbleSizes", value));
    }

    /// <summary>
    /// The colour of this series' bars, columns, area or markers where a point has no
    /// <see cref="ChartPoint.FillColor"/> of its own; <c>null</c> takes the next colour from the
    /// chart's palette.
    /// </summary>
    public Color? FillColor
    {
        get => Chart.ColorOf(Own(), "fillColor");
        set => Edit(s => SetOrRemove(s, "fillColor", value is null ? null : Chart.Hex(value)));
    }

    /// <summary>What plot this one series is drawn as, for the chart's <see cref="Sheets.Charts.ChartType.Combo"/> design.</summary>
    public ChartType? ChartType
    {
        get
        {
            var type = Json.Str(Own(), "chartType");
            return type is null ? null : ChartTokens.ChartTypeOf(type);
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The plot is validated before the chart is read, so an unsupported plot fails with
            // ArgumentException before the combo check.
            var token = ChartSeriesCollection.ComboToken(value.Value);
            var doc = _chart.Read();
            ChartSeriesCollection.RequireCombo(doc);
            var list = ChartSeriesCollection.List(doc);
            Item(list)["chartType"] = token;
            // Checks this series against the others on its current axis, with its new plot.
            ChartSeriesCollection.CheckAxisKinds(list, _index);
            _chart.Patch("series", list);
        }
    }

    /// <summary>Measures this series against the right hand (secondary) value axis of a combo chart.</summary>
    /// <exception cref="InvalidOperationException">
    /// Set true on a chart that is not a combo chart, or on the only series left on the primary
    /// axis, or where the series would share an axis with a different kind of series.
    /// </exception>
    public bool OnSecondaryAxis
    {
        get => ChartSeriesCollection.OnSecondary(Own());
        set
        {
            var doc = _chart.Read();
            // Setting false on a chart that is not a combo chart does nothing, so clearing the
            // flag never throws. Setting true still has to pass RequireCombo.
            if (!value && ChartTokens.ChartTypeOf(Json.Str(doc, "type")) != Sheets.Charts.ChartType.Combo)
                return;
            ChartSeriesCollection.RequireCombo(doc);
            var list = ChartSeriesCollection.List(doc);
            // AnyPrimary excludes this series, so moving it to the secondary axis needs some other
            // series left on the primary one. Setting false skips this check.
            if (value && !ChartSeriesCollection.AnyPrimary(list, _index))
                throw ChartSeriesCollection.NoPrimarySeries();
            // The flag is written before CheckAxisKinds, so the check sees the axis this series is
            // moving to.
            Item(list)["secondaryAxis"] = value;
            ChartSeriesCollection.CheckAxisKinds(list, _index);
            _chart.Patch("series", list);
        }
    }

    /// <summary>The value labels on this series' points; <c>null</c> when the series sets none.</summary>
    public DataLabels? DataLabels
    {
        get
        {
            if (Json.Map(Own(), "dataLabels") is not { } m)
                return null;
            return new DataLabels
            {
                ShowValue = Json.IsTrue(m, "showValue"),
                ShowCategoryName = Json.IsTrue(m, "showCategoryName"),
                ShowSeriesName = Json.IsTrue(m, "showSeriesName"),
                ShowPercent = Json.IsTrue(m, "showPercent"),
                ShowLegendKey = Json.IsTrue(m, "showLegendKey"),
                Position = ChartTokens.DataLabelPositionOf(Json.Str(m, "position")),
                NumberFormat = Json.Str(m, "numberFormat"),
                Rotation = Json.Num(m, "rotation") is { } rotation
                    ? (int)Math.Floor(rotation / 60000d + 0.5) : null,
                TextColor = Chart.ColorOf(m, "textColor"),
                Bold = m.TryGetValue("bold", out var bold) && bold is bool isBold ? isBold : null,
                FontSize = Json.Num(m, "size") is { } size ? size / 100 : null,
            };
        }
        set
        {
            Edit(s =>
            {
                if (value is null)
                {
                    s.Remove("dataLabels");
                    // Besides dropping the map, this sets a clear marker, so a series whose labels
                    // were removed differs from one that never set any. The same pattern applies
                    // to error bars and trendlines.
                    s["clearDataLabels"] = true;
                }
                else
                {
                    s["dataLabels"] = LabelsMap(value);
                }
            });
        }
    }

    /// <summary>The error bars drawn over this series' markers, columns or bars; <c>null</c> draws none.</summary>
    public ErrorBars? ErrorBars
    {
        get
        {
            if (Json.Map(Own(), "errorBars") is not { } m)
                return null;
            return new ErrorBars(ChartTokens.ErrorBarValueTypeOf(Json.Str(m, "valType")), Json.Num(m, "val"))
            {
                // Any direction other than "x", including none, reads as Y.
                Direction = Json.Str(m, "direction") == "x" ? ErrorBarDirection.X : ErrorBarDirection.Y,
                Include = ChartTokens.ErrorBarIncludeOf(Json.Str(m, "barType")),
                EndCap = Json.IsTrue(m, "endCap"),
            };
        }
        set
        {
            Edit(s =>
            {
                if (value is null)
                {
                    s.Remove("errorBars");
                    s["clearErrorBars"] = true;
                }
                else
                {
                    Dictionary<string, object?> m = new()
                    {
                        ["direction"] = ChartTokens.Token(value.Direction),
                        ["barType"] = ChartTokens.Token(value.Include),
                        ["valType"] = ChartTokens.Token(value.ValueType),
                        ["endCap"] = value.EndCap,
                    };
                    // The number is written only when the error bars carry one.
                    if (value.Value is { } number)
                        m["val"] = number;
                    s["errorBars"] = m;
                }
            });
        }
    }

    /// <summary>The trendlines drawn over this series.</summary>
    public TrendlineCollection Trendlines { get; }

    /// <summary>The per point overrides this series carries; no entry is a point that inherits.</summary>
    public ChartPointCollection Points { get; }

    /// <summary>
    /// The values cached for this series, first to last; a cached entry that is not a number
    /// reads as 0. Empty when the series caches no values.
    /// </summary>
    public IReadOnlyList<double> CachedValues
    {
        get
        {
            List<double> result = [];
            if (Json.List(Own(), "numValues") is { } cached)
                foreach (var v in cached)
                    result.Add(v is long l ? l : v is double d ? d : 0.0);
            return result;
        }
    }

    /// <summary>
    /// For each cached point, whether it is drawn in the second plot; an entry that is not true
    /// reads as false. Empty when the series caches no such flags.
    /// </summary>
    public IReadOnlyList<bool> InSecondPlot
    {
        get
        {
            List<bool> result = [];
            if (Json.List(Own(), "inSecondPlot") is { } flags)
                foreach (var v in flags)
                    result.Add(v is true);
            return result;
        }
    }

    internal Dictionary<string, object?> Own()
    {
        var doc = _chart.Read();
        var list = ChartSeriesCollection.List(doc);
        // A ChartSeries is a handle on a position, not on one series: after RemoveAt of an earlier
        // series, this handle reads the series that moved into its slot, and a handle past the new
        // end throws here.
        if (_index >= list.Count || list[_index] is not Dictionary<string, object?> series)
            throw new InvalidOperationException($"series {_index} no longer exists");
        return series;
    }

    internal void Edit(Action<Dictionary<string, object?>> change)
    {
        var doc = _chart.Read();
        var list = ChartSeriesCollection.List(doc);
        change(Item(list));
        _chart.Patch("series", list);
    }

    private Dictionary<string, object?> Item(List<object?> list)
    {
        if (_index >= list.Count || list[_index] is not Dictionary<string, object?> series)
            throw new InvalidOperationException($"series {_index} no longer exists");
        return series;
    }

    private static void SetOrRemove(Dictionary<string, object?> s, string key, object? value)
    {
        if (value is null)
            s.Remove(key);
        else
            s[key] = value;
    }

    private static Dictionary<string, object?> LabelsMap(DataLabels labels)
    {
        Dictionary<string, object?> m = new()
        {
            ["showValue"] = labels.ShowValue,
            ["showCategoryName"] = labels.ShowCategoryName,
            ["showSeriesName"] = labels.ShowSeriesName,
            ["showPercent"] = labels.ShowPercent,
            ["showLegendKey"] = labels.ShowLegendKey,
        };
        if (labels.Position is { } position)
            m["position"] = ChartTokens.Token(position);
        if (labels.NumberFormat is not null)
            m["numberFormat"] = labels.NumberFormat;
        if (labels.Rotation is { } rotation)
            m["rotation"] = rotation * 60000;
        if (labels.TextColor is not null)
            m["textColor"] = Chart.Hex(labels.TextColor);
        if (labels.Bold is { } bold)
            m["bold"] = bold;
        // Font size is stored in hundredths of a point, rounded half up: 10.5 becomes 1050 and
        // 9.25 becomes 925.
        if (labels.FontSize is { } size)
            m["size"] = (int)Math.Floor(size * 100 + 0.5);
        return m;
    }
}

/// <summary>The trendlines of one <see cref="ChartSeries"/>, in the order they were added.</summary>
public sealed class TrendlineCollection : IReadOnlyList<Trendline>
{
    private readonly ChartSeries _series;

    internal TrendlineCollection(ChartSeries series)
    {
        _series = series;
    }

    private List<Trendline> Current()
    {
        List<Trendline> result = [];
        if (Json.List(_series.Own(), "trendlines") is { } list)
        {
            foreach (var raw in list)
            {
                if (raw is not Dictionary<string, object?> m)
                    continue;
                result.Add(new Trendline(ChartTokens.TrendlineTypeOf(Json.Str(m, "kind")))
                {
                    // Missing order and period read as 2, the lowest values Add accepts.
                    Forward = Json.Num(m, "forward") ?? 0,
                    Backward = Json.Num(m, "backward") ?? 0,
                    Order = Json.Int(m, "order") ?? 2,
                    Period = Json.Int(m, "period") ?? 2,
                    ShowEquation = Json.IsTrue(m, "showEquation"),
                    ShowRSquared = Json.IsTrue(m, "showRSquared"),
                });
            }
        }
        return result;
    }

    /// <inheritdoc/>
    public int Count => Current().Count;

    /// <inheritdoc/>
    public Trendline this[int index] => Current()[index];

    /// <summary>Adds a trendline.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="trendline"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// A polynomial's order is not 2 to 6, or a moving average spans less than 2 points.
    /// </exception>
    public void Add(Trendline trendline)
    {
        ArgumentNullException.ThrowIfNull(trendline);
        // Order is checked only for a polynomial and Period only for a moving average; both are
        // still stored for every type.
        if (trendline.Type == TrendlineType.Polynomial && trendline.Order is < 2 or > 6)
            throw new ArgumentOutOfRangeException(nameof(trendline), trendline.Order, "a polynomial's order runs from 2 to 6");
        if (trendline.Type == TrendlineType.MovingAverage && trendline.Period < 2)
            throw new ArgumentOutOfRangeException(nameof(trendline), trendline.Period, "a moving average spans at least 2 points");

        _series.Edit(s =>
        {
            // An existing trendline list is extended in place; a value of any other type is
            // replaced by a new list.
            var existing = s.TryGetValue("trendlines", out var rawList) ? rawList as List<object?> : null;
            List<object?> list = existing ?? [];
            list.Add(new Dictionary<string, object?>
            {
                ["kind"] = ChartTokens.Token(trendline.Type),
                ["forward"] = trendline.Forward,
                ["backward"] = trendline.Backward,
                ["order"] = trendline.Order,
                ["period"] = trendline.Period,
                ["showEquation"] = trendline.ShowEquation,
                ["showRSquared"] = trendline.ShowRSquared,
            });
            s["trendlines"] = list;
        });
    }

    /// <summary>Takes every trendline off the series.</summary>
    public void Clear() => _series.Edit(s =>
    {
        s.Remove("trendlines");
        s["clearTrendlines"] = true;
    });

    /// <inheritdoc/>
    public IEnumerator<Trendline> GetEnumerator() => Current().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The points of one <see cref="ChartSeries"/> that carry an override: their own fill colour, or their own label.</summary>
public sealed class ChartPointCollection : IEnumerable<ChartPoint>
{
    private readonly ChartSeries _series;

    internal ChartPointCollection(ChartSeries series)
    {
        _series = series;
    }

    /// <summary>The point at a zero based position in the series' own data order.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is negative.</exception>
    public ChartPoint this[int index] =>
        index < 0 ? throw new ArgumentOutOfRangeException(nameof(index), index, "a point index cannot be negative")
            : new ChartPoint(_series, index);

    /// <inheritdoc/>
    public IEnumerator<ChartPoint> GetEnumerator()
    {
        // The sorted set merges indices from both override lists. A point with both a fill and a
        // label is yielded once, and points come in ascending order.
        SortedSet<int> indices = [];
        var doc = _series.Own();
        foreach (var key in new[] { "dataPoints", "pointDataLabels" })
        {
            if (Json.List(doc, key) is not { } list)
                continue;
            foreach (var raw in list)
                if (raw is Dictionary<string, object?> m && Json.Int(m, "idx") is { } idx)
                    indices.Add(idx);
        }
        foreach (var idx in indices)
            yield return new ChartPoint(_series, idx);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>One point of a <see cref="ChartSeries"/>, carrying its overrides: read a property and <c>null</c> means the point inherits.</summary>
public sealed class ChartPoint
{
    private readonly ChartSeries _series;
    private readonly int _index;

    internal ChartPoint(ChartSeries series, int index)
    {
        _series = series;
        _index = index;
    }

    /// <summary>The position this point occupies in its series' own data order.</summary>
    public int Index => _index;

    /// <summary>This point's own fill colour; <c>null</c> takes it from the series.</summary>
    public Color? FillColor
    {
        get => Find(_series.Own(), "dataPoints") is { } m ? Chart.ColorOf(m, "fillColor") : null;
        // Clearing the fill removes only the key; the entry with its idx stays, so the point is
        // still listed in Points.
        set => _series.Edit(s =>
        {
            var m = FindOrAdd(s, "dataPoints");
            if (value is null)
                m.Remove("fillColor");
            else
                m["fillColor"] = Chart.Hex(value);
        });
    }

    /// <summary>How far this point stands off a pie or a doughnut, in per cent of the radius; 0 holds it in place.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Set below zero.</exception>
    public int Explosion
    {
        get => Find(_series.Own(), "dataPoints") is { } m ? Json.Int(m, "explosion") ?? 0 : 0;
        set
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), value, "an explosion cannot be negative");
            // Zero is stored as a value rather than removed. The getter reads a missing entry as 0
            // too.
            _series.Edit(s => FindOrAdd(s, "dataPoints")["explosion"] = value);
        }
    }

    /// <summary>This point's own label text; <c>null</c> takes it from the series.</summary>
    public string? Label
    {
        get => Find(_series.Own(), "pointDataLabels") is { } m ? Json.Str(m, "text") : null;
        set => _series.Edit(s =>
        {
            var m = FindOrAdd(s, "pointDataLabels");
            if (value is null)
                m.Remove("text");
            else
            {
                // Giving a point a label text also unhides it; LabelHidden in turn removes the
                // text. The two never hold at once.
                m["text"] = value;
                m.Remove("deleted");
            }
        });
    }

    /// <summary>True where this point's label is hidden while the rest of the series is not.</summary>
    public bool LabelHidden
    {
        get => Find(_series.Own(), "pointDataLabels") is { } m && Json.IsTrue(m, "deleted");
        set => _series.Edit(s =>
        {
            var m = FindOrAdd(s, "pointDataLabels");
            if (value)
            {
                m["deleted"] = true;
                m.Remove("text");
            }
            else
            {
                m.Remove("deleted");
            }
        });
    }

    private Dictionary<string, object?>? Find(Dictionary<string, object?> s, string key)
    {
        if (Json.List(s, key) is { } list)
            foreach (var raw in list)
                if (raw is Dictionary<string, object?> m && Json.Int(m, "idx") == _index)
                    return m;
        return null;
    }

    private Dictionary<string, object?> FindOrAdd(Dictionary<string, object?> s, string key)
    {
        if (Find(s, key) is { } existing)
            return existing;
        // A missing value, or one that is not a list, is replaced by a fresh list stored under the
        // key.
        var list = s.TryGetValue(key, out var raw) ? raw as List<object?> : null;
        list ??= [];
        s[key] = list;
        var entry = new Dictionary<string, object?> { ["idx"] = _index };
        list.Add(entry);
        return entry;
    }
}
