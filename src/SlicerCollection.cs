using Calteto.Sheets.Drawing;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>A slicer as the workbook reports it.</summary>
/// <param name="Name">The slicer's name, unique in the workbook.</param>
/// <param name="Caption">The heading shown on the slicer, by default the field's name.</param>
/// <param name="Source">What it slices: <c>"Pivot[Field]"</c>, <c>"Table[Column]"</c>, or a field of its pivot.</param>
/// <param name="SheetName">The sheet it is shown on.</param>
/// <param name="Selection">The selected items; empty when every item is selected.</param>
/// <param name="Style">The slicer style, e.g. <c>"SlicerStyleLight1"</c>.</param>
public sealed record Slicer(string Name, string Caption, string Source, string? SheetName, IReadOnlyList<string> Selection, string Style);

/// <summary>The slicers on every sheet of a workbook.</summary>
/// <remarks>No list is cached: every member reads the slicers from the workbook again.</remarks>
public sealed class SlicerCollection : IReadOnlyList<Slicer>
{
    private readonly Workbook _workbook;

    internal SlicerCollection(Workbook workbook)
    {
        _workbook = workbook;
    }

    private NativeHandle H => _workbook.Handle;

    private List<Slicer> Snapshot()
    {
        var result = new List<Slicer>();
        foreach (var item in Json.DecodeList(CaltetoNative.SlicersJson(H), "slicers"))
        {
            var selection = new List<string>();
            foreach (var selected in Json.List(item, "selected") ?? [])
                selection.Add(selected as string ?? "");
            result.Add(new Slicer(Json.Str(item, "name") ?? "", Json.Str(item, "caption") ?? "", Json.Str(item, "source") ?? "",
                Json.Str(item, "sheetName"), selection, Json.Str(item, "style") ?? ""));
        }
        return result;
    }

    /// <summary>The number of slicers in the workbook.</summary>
    public int Count => CaltetoNative.SlicerCount(H);

    /// <summary>The slicer at <paramref name="index"/> (0-based).</summary>
    public Slicer this[int index]
    {
        get
        {
            var list = Snapshot();
            if (index < 0 || index >= list.Count)
                throw new ArgumentOutOfRangeException(nameof(index), index, $"slicer index {index} of {list.Count}");
            return list[index];
        }
    }

    /// <summary>Adds a slicer over <paramref name="source"/>, <c>"Pivot[Field]"</c> or <c>"Table[Column]"</c>, shown on the source's sheet.</summary>
    /// <exception cref="CaltetoException">The name is taken or the source names no pivot field or table column.</exception>
    public Slicer Add(string name, string source)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(source);
        CaltetoNative.AddSlicer(H, name, source);
        return this[Count - 1];
    }

    /// <summary>Adds a slicer over field <paramref name="source"/> of pivot <paramref name="pivotTable"/>, shown over <paramref name="anchor"/> on <paramref name="sheet"/>.</summary>
    /// <param name="cacheName">The slicer cache's name, e.g. <c>"Slicer_Region"</c>.</param>
    public Slicer Add(string name, string source, string pivotTable, string cacheName, Sheet sheet, DrawingAnchor anchor)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(source);
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(anchor);
        CaltetoNative.AddSlicerAnchored(H, name, source, pivotTable, cacheName, sheet.Index, anchor.From.Row, anchor.From.Column, anchor.To.Row, anchor.To.Column);
        return this[Count - 1];
    }

    /// <summary>Selects <paramref name="items"/> on the named slicer; no items selects every item.</summary>
    /// <exception cref="KeyNotFoundException">No slicer has that name.</exception>
    public void SetSelection(string name, params string[] items)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(items);
        if (!CaltetoNative.SetSlicerSelection(H, name, items))
            throw new KeyNotFoundException("no slicer named " + name);
    }

    /// <summary>Sets the style of the named slicer.</summary>
    /// <exception cref="KeyNotFoundException">No slicer has that name.</exception>
    public void SetStyle(string name, string style)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentException.ThrowIfNullOrEmpty(style);
        if (!CaltetoNative.SetSlicerStyle(H, name, style))
            throw new KeyNotFoundException("no slicer named " + name);
    }

    /// <inheritdoc/>
    public IEnumerator<Slicer> GetEnumerator() => Snapshot().GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
