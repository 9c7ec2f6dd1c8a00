using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Charts;

/// <summary>
/// The sheet's charts, in document order — chart drawings on the normal worksheet.
/// </summary>
public sealed class ChartCollection : System.Collections.Generic.IReadOnlyList<Chart>
{
    /// <summary>
    /// Charts are addressed by sheet and position only, so a Chart from this collection names
    /// whatever chart sits at that index when it is used.
    /// </summary>
    private readonly Sheet _sheet;

    internal ChartCollection(Sheet sheet)
    {
        _sheet = sheet;
    }

    /// <summary>
    /// Read through the workbook on every access rather than captured once.
    /// </summary>
    private NativeHandle H => _sheet.Workbook.Handle;

    /// <inheritdoc />
    public int Count => CaltetoNative.ChartCount(H, _sheet.Index);

    /// <inheritdoc />
    public Chart this[int index]
    {
        get
        {
            // Count comes from the native side on each call, so the bound reflects adds and
            // removals made through any path.
            int n = Count;
            if (index < 0 || index >= n)
                throw new System.ArgumentOutOfRangeException(nameof(index), index, $"chart index {index} of {n}");
            return new Chart(_sheet, index);
        }
    }

    /// <summary>
    /// Adds an empty chart to the sheet — add <see cref="ChartSeriesCollection.Add"/> afterwards.
    /// </summary>
    /// <param name="type">The chart type.</param>
    /// <param name="anchor">Where the chart sits on the sheet.</param>
    /// <returns>The new chart.</returns>
    public Chart Add(ChartType type, Drawing.DrawingAnchor anchor)
    {
        System.ArgumentNullException.ThrowIfNull(anchor);
        // A new chart starts with an empty series list; series are added afterwards.
        var map = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["type"] = type.Token(),
            ["series"] = new System.Collections.Generic.List<object?>()
        };
        AnchorInto(map, anchor);
        CaltetoNative.AddChart(H, _sheet.Index, Json.Encode(map, "chart"));
        // The new chart is taken to be the last one, so this relies on AddChart appending at the
        // end.
        return new Chart(_sheet, Count - 1);
    }

    /// <summary>
    /// Adds a chart driven by a pivot table on this sheet; throws when the pivot table does not exist or has not been refreshed.
    /// </summary>
    /// <param name="pivotIndex">The pivot table's add position, as reported by <see cref="Pivots.PivotTable.Index"/>.</param>
    /// <param name="type">The chart type.</param>
    /// <param name="anchor">Where the chart sits on the sheet.</param>
    /// <returns>The new chart.</returns>
    public Chart AddPivotChart(int pivotIndex, ChartType type, Drawing.DrawingAnchor anchor)
    {
        System.ArgumentNullException.ThrowIfNull(anchor);
        int index = CaltetoNative.AddPivotChart(H, _sheet.Index, pivotIndex, type.Token(),
                                              anchor.From.Row, anchor.From.Column, anchor.To.Row, anchor.To.Column);
        // A negative index is the native signal that the pivot table is missing or not yet
        // refreshed.
        if (index < 0)
            throw new System.InvalidOperationException(
                $"pivot table {pivotIndex} does not exist on this sheet or has not been refreshed");
        return new Chart(_sheet, index);
    }

    /// <summary>Removes the chart at position <paramref name="index"/>; throws when out of range.</summary>
    /// <param name="index">Zero-based chart index.</param>
    public void RemoveAt(int index)
    {
        // The native call reports an out-of-range index by returning false; Count in the message
        // is read after the failed removal.
        if (!CaltetoNative.RemoveChart(H, _sheet.Index, index))
            throw new System.ArgumentOutOfRangeException(nameof(index), index, $"chart index {index} of {Count}");
    }

    /// <summary>Removes every chart from the sheet.</summary>
    public void Clear()
    {
        CaltetoNative.ClearCharts(H, _sheet.Index);
    }

    /// <inheritdoc />
    public System.Collections.Generic.IEnumerator<Chart> GetEnumerator()
    {
        // The count is taken once, so charts added or removed while enumerating are not reflected.
        int n = Count;
        for (int i = 0; i < n; i++)
            yield return new Chart(_sheet, i);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Writes both corners, cell and offset, under the keys the chart token map uses; shared by
    /// other callers through internal access.
    /// </summary>
    internal static void AnchorInto(System.Collections.Generic.Dictionary<string, object?> m, Drawing.DrawingAnchor anchor)
    {
        m["fromRow"] = anchor.From.Row; m["fromCol"] = anchor.From.Column;
        m["fromRowOff"] = anchor.From.RowOffset; m["fromColOff"] = anchor.From.ColumnOffset;
        m["toRow"] = anchor.To.Row; m["toCol"] = anchor.To.Column;
        m["toRowOff"] = anchor.To.RowOffset; m["toColOff"] = anchor.To.ColumnOffset;
    }
}
