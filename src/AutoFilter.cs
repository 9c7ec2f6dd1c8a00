using Calteto.Sheets.Charts;
using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets;

/// <summary>
/// The sheet's AutoFilter - filter arrows on a header row. Reached through
/// <c>sheet.AutoFilter</c>. A range must be set before a column can be filtered.
/// Every criteria setter re-applies the filter when the sheet has one.
/// </summary>
public sealed class AutoFilter
{
    private readonly Sheet _sheet;
    internal AutoFilter(Sheet sheet) { _sheet = sheet; }
    private Internal.NativeHandle H => _sheet.Workbook.Handle;
    private int S => _sheet.Index;

    /// <summary>The filtered range, or null when there is no AutoFilter. Assign null to remove it.</summary>
    public CellRange? Range
    {
        get
        {
            var b = CaltetoNative.AutoFilterRange(H, S);
            return b is null ? null : _sheet.GetRange(b[0], b[1], b[2], b[3]);
        }

        set
        {
            if (value is null) { CaltetoNative.ClearAutoFilter(H, S); return; }
            // Checking the sheet index alone would accept a range from another workbook at the
            // same position, so the workbook object must match too.
            if (value.SheetIndex != S || !ReferenceEquals(value.Workbook, _sheet.Workbook))
                throw new ArgumentException("the filter range must be on this sheet");
            // The range's bounds are sent as given. Criteria columns are counted from FirstColumn.
            CaltetoNative.SetAutoFilter(H, S, value.FirstRow, value.FirstColumn, value.LastRow, value.LastColumn);
        }
    }

    /// <summary>True when the sheet has an AutoFilter.</summary>
    public bool IsEnabled => CaltetoNative.HasAutoFilter(H, S);

    /// <summary>
    /// The criteria for the column at zero-based <paramref name="column"/>;
    /// <paramref name="column"/> is relative to the filtered range's first column.
    /// </summary>
    public AutoFilterColumn this[int column] => new(this, column);

    /// <summary>
    /// Applies the filter.
    /// </summary>
    /// <returns>The number of rows hidden.</returns>
    public int Apply() => CaltetoNative.ApplyAutoFilter(H, S);

    /// <summary>
    /// Criteria are stored even when no filter is active. Rows are only re-hidden when the sheet
    /// has an AutoFilter.
    /// </summary>
    internal void Refilter() { if (IsEnabled) Apply(); }
    internal NativeHandle Handle => H;
    internal int SheetIndex => S;
}

/// <summary>
/// One column's filter criteria. Reached through
/// <c>sheet.AutoFilter[column]</c>. Every filter kind on a column replaces the
/// previous one. Setters re-apply the filter when the sheet has one.
/// </summary>
public sealed class AutoFilterColumn
{
    private readonly AutoFilter _filter;
    /// <summary>
    /// This holds nothing but the index. Every indexer access builds a new instance, and instances
    /// for the same column read and write the same native criteria.
    /// </summary>
    internal AutoFilterColumn(AutoFilter filter, int index) { _filter = filter; Index = index; }
    /// <summary>The zero-based column inside the filtered range.</summary>
    public int Index { get; }
    private Internal.NativeHandle H => _filter.Handle;
    private int S => _filter.SheetIndex;

    /// <summary>Keeps the rows whose value is written as <paramref name="values"/> (a value with a wildcard is a pattern).</summary>
    public void FilterByValues(params string[] values)
    {
        // A null array throws. An empty array is passed through as it is.
        ArgumentNullException.ThrowIfNull(values);
        CaltetoNative.SetColumnFilterValues(H, S, Index, values);
        _filter.Refilter();
    }

    /// <summary>A single criterion. Numbers are compared numerically.</summary>
    public void FilterByCondition(FilterOperator op, string value)
    {
        // The second operator is passed as -1 with a null value, standing for no second criterion.
        // The and flag then has nothing to combine.
        CaltetoNative.SetColumnCustomFilter(H, S, Index, op.Code(), value, -1, null, true);
        _filter.Refilter();
    }

    /// <summary>Two criteria combined with <paramref name="and"/>; or when false.</summary>
    public void FilterByCondition(FilterOperator op1, string value1, FilterOperator op2, string value2, bool and = true)
    {
        CaltetoNative.SetColumnCustomFilter(H, S, Index, op1.Code(), value1, op2.Code(), value2, and);
        _filter.Refilter();
    }

    /// <summary>Keeps the rows whose cell fill is this colour (or no fill, for null).</summary>
    public void FilterByFillColor(Color? color) => FilterByColor(true, color);

    /// <summary>Keeps the rows whose text is this colour (null = automatic colour).</summary>
    public void FilterByFontColor(Color? color) => FilterByColor(false, color);

    private void FilterByColor(bool cellColor, Color? color)
    {
        // A null colour passes through as a null hex string, which means no fill for a fill filter
        // and automatic colour for a font filter.
        var hex = color == null ? null : Charts.Chart.Hex(color);
        CaltetoNative.SetColumnColorFilter(H, S, Index, cellColor, hex);
        _filter.Refilter();
    }

    /// <summary>The top <paramref name="count"/> items by value (or by <paramref name="percent"/>).</summary>
    public void FilterTop(double count, bool percent = false) => Top10(count, percent, false);

    /// <summary>The bottom <paramref name="count"/> items by value (or by <paramref name="percent"/>).</summary>
    public void FilterBottom(double count, bool percent = false) => Top10(count, percent, true);

    private void Top10(double count, bool percent, bool bottom)
    {
        // The bottom flag picks the lowest items. The percent flag makes count a percentage of the
        // rows rather than an item count.
        CaltetoNative.SetColumnTop10Filter(H, S, Index, percent, count, bottom);
        _filter.Refilter();
    }

    /// <summary>A dynamic filter such as <see cref="DynamicFilterType.AboveAverage"/> or <see cref="DynamicFilterType.Today"/>.</summary>
    public void FilterDynamic(DynamicFilterType type)
    {
        CaltetoNative.SetColumnDynamicFilter(H, S, Index, type.Code());
        _filter.Refilter();
    }

    /// <summary>
    /// Keeps the date cells in the listed periods.
    /// <paramref name="includeBlank"/> also keeps empty cells; they hide when
    /// false.
    /// </summary>
    public void FilterByDates(IEnumerable<DateGroupItem> periods, bool includeBlank = false)
    {
        ArgumentNullException.ThrowIfNull(periods);
        var items = new List<Dictionary<string, object?>>();
        foreach (var p in periods)
        {
            // Grouping and year are always written. Finer fields are written only when set, so an
            // unset month stays absent instead of becoming zero.
            var m = new Dictionary<string, object?> { ["grouping"] = p.Token, ["year"] = p.Year };
            PutIfSet(m, "month", p.Month);
            PutIfSet(m, "day", p.Day);
            PutIfSet(m, "hour", p.Hour);
            PutIfSet(m, "minute", p.Minute);
            PutIfSet(m, "second", p.Second);
            items.Add(m);
        }

        // The periods are sent as one JSON list. An empty sequence still replaces the column's
        // earlier criteria.
        CaltetoNative.SetColumnDateFilter(H, S, Index, includeBlank, Json.EncodeList(items, "dateGroupItems"));
        _filter.Refilter();
    }

    /// <inheritdoc cref="FilterByDates(IEnumerable{DateGroupItem}, bool)"/>
    public void FilterByDates(params DateGroupItem[] periods) => FilterByDates(periods, false);

    /// <summary>Removes this column's criteria and re-applies the filter.</summary>
    public void Clear()
    {
        CaltetoNative.ClearColumnFilter(H, S, Index);
        _filter.Refilter();
    }

    private static void PutIfSet(Dictionary<string, object?> m, string key, int? value)
    {
        // Null leaves the key out of the map.
        if (value is { } v) m[key] = v;
    }
}
