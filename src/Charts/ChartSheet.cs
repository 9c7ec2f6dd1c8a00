using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Charts;

/// <summary>
/// A chart-only sheet — a tab holding one chart and nothing else.
/// Re-resolves through the tab's runtime id, so it survives sheets being added, removed, or reordered.
/// </summary>
public sealed class ChartSheet
{
    private readonly Workbook _workbook;
    /// <summary>
    /// _id is the tab's runtime id and stays fixed. _index caches the position among chart sheets,
    /// valid for the SheetEpoch held in _epoch.
    /// </summary>
    private readonly long _id;
    private int _index;
    private int _epoch;

    internal Workbook Workbook => _workbook;

    internal ChartSheet(Workbook workbook, int index)
    {
        _workbook = workbook;
        _index = index;
        // Taking the epoch here means Index uses the given position until tabs change.
        _epoch = workbook.SheetEpoch;
        // A null name means the chart-sheet index is out of range.
        string? name = CaltetoNative.ChartSheetName(workbook.Handle, index);
        if (name is null)
            throw new System.ArgumentOutOfRangeException(nameof(index), index, $"chart sheet index {index} is out of range");
        // Chart-sheet positions differ from tab positions, so the tab is found by name to get its
        // runtime id; a missing tab gives -1 and throws below.
        int tab = CaltetoNative.SheetIndex(workbook.Handle, name);
        _id = tab < 0 ? -1 : CaltetoNative.SheetRuntimeId(workbook.Handle, tab);
        if (_id < 0)
            throw new System.InvalidOperationException($"chart sheet {name} has no tab");
    }

    /// <summary>Zero-based position among the chart sheets.</summary>
    public int Index
    {
        get
        {
            // Re-resolves only when the workbook's SheetEpoch has moved; otherwise the cached
            // position is returned.
            int epoch = _workbook.SheetEpoch;
            if (epoch != _epoch)
            {
                // If Resolve throws, _epoch is left unchanged, so the next access tries again.
                _index = Resolve();
                _epoch = epoch;
            }
            return _index;
        }
    }

    /// <summary>
    /// Maps runtime id to tab position, then to tab name, then to the position among chart sheets;
    /// throws when any step finds nothing.
    /// </summary>
    private int Resolve()
    {
        NativeHandle h = _workbook.Handle;
        int tab = CaltetoNative.SheetIndexOfRuntimeId(h, _id);
        if (tab >= 0)
        {
            string? name = CaltetoNative.SheetName(h, tab);
            if (name is not null)
            {
                int n = CaltetoNative.ChartSheetCount(h);
                for (int i = 0; i < n; i++)
                    if (string.Equals(CaltetoNative.ChartSheetName(h, i), name, System.StringComparison.Ordinal)) return i;
            }
        }
        throw new System.InvalidOperationException("this chart sheet has been removed from its workbook");
    }

    /// <summary>Tab name, case-insensitive unique.</summary>
    public string Name => CaltetoNative.ChartSheetName(_workbook.Handle, Index)
        ?? throw new System.InvalidOperationException("this chart sheet has been removed from its workbook");

    /// <summary>The sheet's one chart; <c>null</c> when the sheet has none.</summary>
    public Chart? Chart => CaltetoNative.ChartSheetChartAt(_workbook.Handle, Index) is null ? null : new Chart(this);
}

/// <summary>The workbook's chart sheets, in tab order.</summary>
public sealed class ChartSheetCollection : System.Collections.Generic.IReadOnlyList<ChartSheet>
{
    private readonly Workbook _workbook;

    internal ChartSheetCollection(Workbook workbook)
    {
        _workbook = workbook;
    }

    /// <inheritdoc />
    public int Count => CaltetoNative.ChartSheetCount(_workbook.Handle);

    /// <inheritdoc />
    public ChartSheet this[int index]
    {
        get
        {
            int n = Count;
            if (index < 0 || index >= n)
                throw new System.ArgumentOutOfRangeException(nameof(index), index, $"chart sheet index {index} of {n}");
            return new ChartSheet(_workbook, index);
        }
    }

    /// <summary>The chart sheet with that name (case-insensitive); throws when none.</summary>
    /// <param name="name">Tab name.</param>
    public ChartSheet this[string name]
    {
        get
        {
            // Not found throws KeyNotFoundException rather than returning null.
            if (!TryGet(name, out ChartSheet? s)) throw new System.Collections.Generic.KeyNotFoundException($"no chart sheet named {name}");
            return s;
        }
    }

    /// <summary>Looks up a chart sheet by name, case-insensitively.</summary>
    /// <param name="name">Tab name.</param>
    /// <param name="sheet">The chart sheet when present; otherwise <c>null</c>.</param>
    /// <returns><c>true</c> when found.</returns>
    public bool TryGet(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ChartSheet? sheet)
    {
        System.ArgumentNullException.ThrowIfNull(name);
        int n = Count;
        // Linear scan; the first case-insensitive match wins, with one native name read per chart
        // sheet.
        for (int i = 0; i < n; i++)
            if (string.Equals(CaltetoNative.ChartSheetName(_workbook.Handle, i), name, System.StringComparison.OrdinalIgnoreCase))
            {
                sheet = new ChartSheet(_workbook, i);
                return true;
            }
        sheet = null;
        return false;
    }

    /// <summary>Adds an empty chart sheet.</summary>
    /// <param name="name">Tab name — case-insensitive unique, at most 31 characters.</param>
    /// <param name="type">The chart type.</param>
    /// <returns>The new chart sheet.</returns>
    public ChartSheet Add(string name, ChartType type)
    {
        System.ArgumentNullException.ThrowIfNull(name);
        var map = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["type"] = type.Token(),
            ["series"] = new System.Collections.Generic.List<object?>()
        };
        int index = CaltetoNative.AddChartSheet(_workbook.Handle, name, Json.Encode(map, "chart"));
        // Runs after every tab add or removal; ChartSheet.Index only re-resolves when SheetEpoch
        // changes.
        _workbook.TabsChanged();
        return new ChartSheet(_workbook, index);
    }

    /// <summary>Removes the chart sheet at position <paramref name="index"/>; throws when out of range.</summary>
    /// <param name="index">Zero-based chart-sheet index.</param>
    public void RemoveAt(int index)
    {
        // On failure this throws before TabsChanged, so the workbook is only notified after a real
        // removal.
        if (!CaltetoNative.RemoveChartSheet(_workbook.Handle, index))
            throw new System.ArgumentOutOfRangeException(nameof(index), index, $"chart sheet index {index} of {Count}");
        _workbook.TabsChanged();
    }

    /// <inheritdoc />
    public System.Collections.Generic.IEnumerator<ChartSheet> GetEnumerator()
    {
        // The count is taken once; chart sheets added or removed during enumeration are not
        // reflected.
        int n = Count;
        for (int i = 0; i < n; i++)
            yield return new ChartSheet(_workbook, i);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
