using Calteto.Sheets.Drawing;
using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Charts;

/// <summary>
/// A chart: its kind, titles, legend, axes, fills and series. Charts are added with
/// <see cref="ChartCollection.Add"/> and located with a <see cref="DrawingAnchor"/>.
/// </summary>
public sealed class Chart
{
    private readonly Workbook _workbook;
    private readonly Sheet? _sheet;
    private readonly ChartSheet? _chartSheet;
    /// <summary>
    /// Only a sheet chart sets this. For a chart sheet's chart it stays 0, and Index reports the
    /// chart sheet's index instead.
    /// </summary>
    private readonly int _index;

    /// <summary>A chart on an ordinary sheet.</summary>
    internal Chart(Sheet sheet, int index)
    {
        _workbook = sheet.Workbook;
        _sheet = sheet;
        _index = index;
        Legend = new ChartLegend(this);
        CategoryAxis = new CategoryAxis(this);
        ValueAxis = new ValueAxis(this);
        ChartArea = new ChartArea(this, "chartArea");
        PlotArea = new PlotArea(this);
        Series = new ChartSeriesCollection(this);
    }

    /// <summary>A chart filling a chart sheet.</summary>
    internal Chart(ChartSheet chartSheet)
    {
        _workbook = chartSheet.Workbook;
        // Exactly one of _sheet and _chartSheet is non-null. Read and Patch rely on this when they
        // use the null-forgiving operator.
        _sheet = null;
        _chartSheet = chartSheet;
        Legend = new ChartLegend(this);
        CategoryAxis = new CategoryAxis(this);
        ValueAxis = new ValueAxis(this);
        ChartArea = new ChartArea(this, "chartArea");
        PlotArea = new PlotArea(this);
        Series = new ChartSeriesCollection(this);
    }

    /// <summary>This chart's position on its sheet.</summary>
    public int Index => _chartSheet?.Index ?? _index;

    /// <summary>The sheet carrying the chart; <c>null</c> for a chart sheet's chart.</summary>
    public Sheet? Sheet => _sheet;

    // --- the kind ---

    /// <summary>The chart's kind.</summary>
    public ChartType Type
    {
        // Each getter calls Read and decodes the whole chart afresh, so a value is never cached
        // and a removed chart throws on the next read.
        get => ChartTokens.ChartTypeOf(Json.Str(Read(), "type"));
        set => Patch("type", ChartTokens.Token(value));
    }

    /// <summary>The title's fixed text; the empty string hides it.</summary>
    public string? Title
    {
        get => Text(Read(), "title");
        // Null is written as the empty string, and Text maps the empty string back to null, so
        // null and "" read alike.
        set => Patch("title", value ?? "");
    }

    /// <summary>Whether the title takes after the series.</summary>
    public bool AutoTitle
    {
        get => Json.IsTrue(Read(), "autoTitle");
        set
        {
            var patch = new Dictionary<string, object> { ["autoTitle"] = value };
            // Turning the automatic title on also clears the fixed title in the same patch.
            // Turning it off leaves any stored title alone.
            if (value) patch["title"] = "";
            Patch(patch);
        }
    }

    /// <summary>The title's formula: references resolved against the workbook.</summary>
    public string? TitleFormula
    {
        get => Text(Read(), "titleFormula");
        set => Patch("titleFormula", value ?? "");
    }

    /// <summary>A manual layout for the title; <c>null</c> lets Excel place it.</summary>
    public ChartLayout? TitleLayout
    {
        get => LayoutOf(Read(), "titleLayout");
        set => Patch("titleLayout", LayoutMap(value));
    }

    /// <summary>
    /// The chart style preset, 1 to 48. Setting it records the preset — the "chartN.xml"
    /// style part is not derived from it.
    /// </summary>
    public int? Style
    {
        get => Json.Int(Read(), "style");
        set
        {
            if (value is null) throw new ArgumentNullException(nameof(value),
                "a chart style cannot be removed once set");
            if (value is < 1 or > 48) throw new ArgumentOutOfRangeException(nameof(value), value,
                "chart styles run from 1 to 48");
            Patch("style", value.Value);
        }
    }

    /// <summary>Whether the chart is drawn in three dimensions.</summary>
    public bool Is3D
    {
        get => Json.IsTrue(Read(), "is3d");
        set => Patch("is3d", value);
    }

    /// <summary>The three-dimensional view, rotations in degrees and depth as a percentage of the width.</summary>
    public View3D? View3D
    {
        get
        {
            var m = Json.Map(Read(), "view3d");
            if (m is null) return null;
            // Missing members fall back to 0, 0 and a depth of 100.
            return new View3D(
                Json.Int(m, "rotX") ?? 0,
                Json.Int(m, "rotY") ?? 0,
                Json.Int(m, "depthPercent") ?? 100);
        }
        set
        {
            if (value is { } v)
                Patch("view3d", new Dictionary<string, object>
                {
                    ["rotX"] = v.RotationX,
                    ["rotY"] = v.RotationY,
                    ["depthPercent"] = v.DepthPercent,
                });
            else
                Patch(new Dictionary<string, object> { ["is3d"] = false, ["view3d"] = null! });
        }
    }

    /// <summary>The three-dimensional column and bar shape.</summary>
    public BarShape BarShape
    {
        get => ChartTokens.BarShapeOf(Json.Str(Read(), "bar3dShape"));
        set => Patch("bar3dShape", ChartTokens.Token(value));
    }

    /// <summary>How a column or line chart's series stack.</summary>
    public ChartGrouping Grouping
    {
        get => ChartTokens.GroupingOf(Json.Str(Read(), "grouping"));
        set => Patch("grouping", ChartTokens.Token(value));
    }

    /// <summary>The gap between category groups, as a percentage: 0 to 500; 150 is the default.</summary>
    public int GapWidth
    {
        get => Json.Int(Read(), "gapWidth") ?? 150;
        set => Patch("gapWidth", InRange(value, 0, 500));
    }

    /// <summary>
    /// How far a column or bar chart's series overlap or separate, as a percentage:
    /// -100 to 100.
    /// </summary>
    public int Overlap
    {
        get => Json.Int(Read(), "overlap") ?? 0;
        set => Patch("overlap", InRange(value, -100, 100));
    }

    /// <summary>A doughnut chart's hole, as a percentage: 10 to 90.</summary>
    public int HoleSize
    {
        get => Json.Int(Read(), "holeSize") ?? 50;
        set => Patch("holeSize", InRange(value, 10, 90));
    }

    /// <summary>Whether the chart's data point labels are shown.</summary>
    public bool ShowDataLabels
    {
        get => Json.IsTrue(Read(), "showDataLabels");
        set => Patch("showDataLabels", value);
    }

    /// <summary>
    /// The chart's anchor box: its top-left and bottom-right corners in cell coordinates.
    /// Setting it moves the chart; a chart sheet's chart fills the page, so it has none.
    /// </summary>
    public DrawingAnchor Anchor
    {
        get
        {
            var m = Read();
            return new DrawingAnchor(
                new AnchorPoint(Int(m, "fromRow"), Int(m, "fromCol"), Int(m, "fromRowOff"), Int(m, "fromColOff")),
                new AnchorPoint(Int(m, "toRow"), Int(m, "toCol"), Int(m, "toRowOff"), Int(m, "toColOff")));
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The getter has no such check: a chart sheet's chart reads whatever anchor keys are
            // present, with 0 for each missing one.
            if (_sheet is null)
                throw new InvalidOperationException("a chart sheet's chart fills the page and has no anchor");
            Patch(new Dictionary<string, object>
            {
                ["fromRow"] = value.From.Row, ["fromCol"] = value.From.Column,
                ["fromRowOff"] = value.From.RowOffset, ["fromColOff"] = value.From.ColumnOffset,
                ["toRow"] = value.To.Row, ["toCol"] = value.To.Column,
                ["toRowOff"] = value.To.RowOffset, ["toColOff"] = value.To.ColumnOffset,
            });
        }
    }

    /// <summary>The chart's legend.</summary>
    public ChartLegend Legend { get; }

    /// <summary>The horizontal axis.</summary>
    public CategoryAxis CategoryAxis { get; }

    /// <summary>The vertical axis.</summary>
    public ValueAxis ValueAxis { get; }

    /// <summary>The chart area: the whole frame behind the plot.</summary>
    public ChartArea ChartArea { get; }

    /// <summary>The plot area: the region the axes and series share.</summary>
    public PlotArea PlotArea { get; }

    /// <summary>The chart's series: added with <see cref="ChartSeriesCollection.Add"/>.</summary>
    public ChartSeriesCollection Series { get; }

    /// <summary>A pie-like chart's second part: pie-of-pie for pie charts, bar-of-pie for
    /// bar charts; other charts have none.</summary>
    public OfPieSplit? OfPie
    {
        get
        {
            var m = Json.Map(Read(), "ofPie");
            if (m is null) return null;
            var custom = new List<int>();
            var points = Json.List(m, "custSplit");
            if (points is not null)
                foreach (var v in points)
                    custom.Add(NumberInt(v) ?? 0);
            return new OfPieSplit
            {
                SecondPlotIsBar = Json.IsTrue(m, "secondPlotIsBar"),
                SplitType = ChartTokens.OfPieSplitTypeOf(Json.Str(m, "splitType")),
                SplitPosition = Json.Num(m, "splitPos"),
                CustomSplit = custom,
                SecondPlotSize = Json.Int(m, "secondPlotSize"),
            };
        }
    }

    /// <summary>
    /// The source range of the pivot the chart is bound to — read-only: carried from
    /// the loaded part.
    /// </summary>
    public string? PivotSource => Text(Read(), "pivotSource");

    /// <summary>
    /// The modern COMBINATION charts' defining parts — used only when <see cref="Type"/>
    /// is <see cref="ChartType.Combo"/>: a rewritten plot part must carry them into
    /// the new chart space, or Excel opens it as an empty chart. Their grammar belongs to
    /// the chart layer (Calteto.Sheets.Ext), which builds the value at the entry point;
    /// setting them here is how that value arrives. Each part is Base64 XML.
    /// </summary>
    public ExtendedChartParts? ExtendedParts
    {
        get
        {
            var m = Read();
            var chartEx = Json.Str(m, "extendedChartEx");
            // Without the chart-ex part the whole value is null, even when colors or style are
            // stored.
            if (chartEx is null) return null;
            return new ExtendedChartParts(
                chartEx,
                Json.Str(m, "extendedColors"),
                Json.Str(m, "extendedStyle"));
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Each part is decoded only to check it. Bad Base64 throws a FormatException before
            // anything is patched, and null parts are skipped here and written as null.
            foreach (var part in new[] { value.ChartEx, value.Colors, value.Style })
                if (part is not null) Convert.FromBase64String(part);
            Patch(new Dictionary<string, object>
            {
                ["extendedChartEx"] = value.ChartEx,
                ["extendedColors"] = value.Colors,
                ["extendedStyle"] = value.Style,
            });
        }
    }

    // --- rendering ---

    /// <summary>
    /// Draws the chart into a <paramref name="width"/> by <paramref name="height"/> PNG,
    /// common chart kinds only.
    /// </summary>
    /// <exception cref="InvalidOperationException">The chart was replaced or removed.</exception>
    public byte[] RenderPng(int width, int height)
    {
        // Sizes are checked and chart sheets rejected before any pivot refresh runs.
        var sheet = RenderHost(width, height);
        _workbook.RefreshChangedPivots();
        // Null from the native call means the chart at this index is gone.
        return CaltetoNative.RenderChartToPng(_workbook.Handle, sheet.Index, _index, width, height) ?? throw Gone();
    }

    /// <summary>The same rendering as SVG text.</summary>
    /// <exception cref="InvalidOperationException">The chart was replaced or removed.</exception>
    public string RenderSvg(int width, int height)
    {
        var sheet = RenderHost(width, height);
        _workbook.RefreshChangedPivots();
        return CaltetoNative.RenderChartToSvg(_workbook.Handle, sheet.Index, _index, width, height) ?? throw Gone();
    }

    // --- plumbing ---

    private Sheet RenderHost(int width, int height)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), width, "the width must be positive");
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), height, "the height must be positive");
        return _sheet ?? throw new NotSupportedException(
            "a chart sheet's chart renders with the workbook's PDF and image export");
    }

    internal Dictionary<string, object> Read()
    {
        // The sheet and chart-sheet paths use separate native calls. A chart sheet has one chart,
        // so no chart index is passed.
        var json = _sheet is not null
            ? CaltetoNative.ChartAt(_workbook.Handle, _sheet.Index, _index)
            : CaltetoNative.ChartSheetChartAt(_workbook.Handle, _chartSheet!.Index);
        // Null means the stored index no longer points at a chart, for example after it was
        // removed.
        if (json is null) throw Gone();
        return Json.Decode(json, "chart");
    }

    internal void Patch(Dictionary<string, object> patch)
    {
        var json = Json.Encode(patch, "chart");
        if (_sheet is not null)
            CaltetoNative.UpdateChart(_workbook.Handle, _sheet.Index, _index, json);
        else
            CaltetoNative.UpdateChartSheetChart(_workbook.Handle, _chartSheet!.Index, json);
    }

    /// <summary>
    /// A null value is stored as null in the patch; this is how a layout is cleared.
    /// </summary>
    internal void Patch(string key, object? value) => Patch(new Dictionary<string, object> { [key] = value! });

    private InvalidOperationException Gone() => new(
        (_sheet is not null ? "chart " : "chart sheet ") + Index + " no longer exists");

    internal static string? Text(IReadOnlyDictionary<string, object> m, string key)
    {
        var value = Json.Str(m, key);
        // The empty string is treated as unset, matching setters that write "" for null.
        return value is { Length: > 0 } ? value : null;
    }

    internal static int Int(IReadOnlyDictionary<string, object> m, string key) => Json.Int(m, key) ?? 0;

    /// <summary>
    /// A long or double from decoded JSON is narrowed. A double is truncated toward zero, so 2.9
    /// gives 2.
    /// </summary>
    internal static int? NumberInt(object v) => v switch
    {
        int i => i,
        long l => (int)l,
        double d => (int)d,
        _ => null,
    };

    /// <summary>
    /// Both bounds are inclusive: InRange(500, 0, 500) returns 500, and 501 throws.
    /// </summary>
    internal static int InRange(int value, int min, int max)
        => value >= min && value <= max
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value), value, $"expected {min} to {max}");

    internal static ChartLayout? LayoutOf(IReadOnlyDictionary<string, object> m, string key)
    {
        var l = Json.Map(m, key);
        if (l is null) return null;
        return new ChartLayout(Json.Num(l, "x") ?? 0, Json.Num(l, "y") ?? 0,
            Json.Num(l, "w") ?? 0, Json.Num(l, "h") ?? 0);
    }

    internal static Dictionary<string, object>? LayoutMap(ChartLayout? layout)
    {
        if (layout is not { } l) return null;
        // Both ends of 0 to 1 are allowed. NaN fails every comparison, so it is rejected too.
        if (!(InUnit(l.X) && InUnit(l.Y) && InUnit(l.Width) && InUnit(l.Height)))
            throw new ArgumentOutOfRangeException(nameof(layout), layout,
                "a chart layout is in fractions from 0 to 1");
        return new Dictionary<string, object>
        {
            ["x"] = l.X, ["y"] = l.Y, ["w"] = l.Width, ["h"] = l.Height,
        };
    }

    private static bool InUnit(double v) => v >= 0 && v <= 1;

    /// <summary>A color as the RGB hex the map format takes; theme and indexed colors
    /// go through their token.</summary>
    internal static string Hex(Color color)
    {
        // The mask drops the alpha byte, so 0x80FF8000 is written as "FF8000".
        if (!color.IsTheme && !color.IsIndexed)
            return (color.ToArgb() & 0xFFFFFF).ToString("X6", System.Globalization.CultureInfo.InvariantCulture);
        return Content.ConditionalFormat.Token(color);
    }

    internal static Color? ColorOf(IReadOnlyDictionary<string, object> m, string key)
    {
        var hex = Json.Str(m, key);
        // Anything other than exactly six hex digits gives null instead of an exception. Six
        // digits are at most 0xFFFFFF, so the parse cannot overflow.
        if (hex is not { Length: 6 } || !int.TryParse(hex,
            System.Globalization.NumberStyles.AllowHexSpecifier,
            System.Globalization.CultureInfo.InvariantCulture, out var rgb))
            return null;
        // The alpha is forced to fully opaque. The cast is unchecked because 0xFF000000 exceeds
        // int.MaxValue.
        return Color.FromArgb(unchecked((int)0xFF000000) | rgb);
    }
}
