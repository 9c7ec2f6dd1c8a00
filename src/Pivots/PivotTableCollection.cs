using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Pivots;

/// <summary>A sheet's pivot tables, read back from the workbook.</summary>
/// <remarks>
/// Indices are positional, <c>0</c>-based, matching the engine; a name lookup delegates to the engine too.
/// </remarks>
public sealed class PivotTableCollection : IReadOnlyList<PivotTable>
{
    private readonly Sheet _sheet;

    /// <summary>
    /// Only the sheet is kept; every member asks the engine afresh, so there is no cached list to
    /// go stale.
    /// </summary>
    internal PivotTableCollection(Sheet sheet) => _sheet = sheet;

    /// <summary>
    /// Read on each access, so calls always go through the workbook's current handle.
    /// </summary>
    private Internal.NativeHandle H => _sheet.Workbook.Handle;

    /// <inheritdoc />
    public int Count => CaltetoNative.PivotCount(H, _sheet.Index);

    /// <summary>The pivot at <paramref name="index"/>, which is <c>0</c>-based.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is outside <c>0 &lt;= index &lt; <see cref="Count"/></c>.</exception>
    public PivotTable this[int index]
    {
        get
        {
            // Count is fetched once so the bound check and the message use the same value.
            var count = Count;
            if (index < 0 || index >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, $"pivot table index {index} of {count}");
            }
            return new PivotTable(_sheet, index);
        }
    }

    /// <summary>The pivot with <paramref name="name"/>, matched by ECMA-376 <c>name</c> exactly.</summary>
    /// <exception cref="KeyNotFoundException">No pivot table on this sheet has that name.</exception>
    public PivotTable this[string name]
    {
        get => TryGet(name, out var pivot) ? pivot : throw new KeyNotFoundException("no pivot table named " + name);
    }

    /// <summary>Finds a pivot by its exact ECMA-376 <c>name</c> attribute.</summary>
    /// <returns><see langword="false"/> if no pivot on this sheet has it.</returns>
    public bool TryGet(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PivotTable? pivot)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The engine reports a missing name as a negative index.
        var index = CaltetoNative.PivotIndexByName(H, _sheet.Index, name);
        pivot = index < 0 ? null : new PivotTable(_sheet, index);
        return pivot != null;
    }

    /// <summary>Adds a pivot table to this sheet and marks its workbook changed.</summary>
    /// <param name="name">ECMA-376 <c>name</c>, unique across the workbook.</param>
    /// <param name="location">Cell range for the pivot, e.g. <c>"F1:I6"</c>.</param>
    /// <param name="source">Source range or table name, e.g. <c>"A3:C9999"</c>.</param>
    /// <returns>The new pivot table.</returns>
    public PivotTable Add(string name, string location, string source)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(location);
        ArgumentException.ThrowIfNullOrEmpty(source);
        CaltetoNative.AddPivotTable(H, _sheet.Index, name, location, source);
        // Takes the last position, relying on the engine appending the new pivot; e.g. with three
        // pivots before, the new one is index 3.
        var pivot = new PivotTable(_sheet, Count - 1);
        // Flagged only after the engine call returns, so a failed add leaves the workbook
        // unmarked.
        pivot.Changed();
        return pivot;
    }

    /// <inheritdoc />
    public IEnumerator<PivotTable> GetEnumerator()
    {
        // Count is read once when enumeration starts; pivots added or removed meanwhile are not
        // reflected, and each item is built from its position alone.
        var n = Count;
        for (var i = 0; i < n; i++)
        {
            yield return new PivotTable(_sheet, i);
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
