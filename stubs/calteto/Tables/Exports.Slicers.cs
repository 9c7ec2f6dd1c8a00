// A stand-in for the native calteto engine: slicers and timelines, workbook-level objects over a pivot field or a
// table column (slicers) and a date field of a pivot or table (timelines). A pivot leaves out, on its next refresh,
// the records its slicers' selections and its timelines' ranges leave out (a slicer as the field's visible items);
// a table hides at once the data rows they leave out, as an AutoFilter does.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

/// <summary>A slicer: over <c>Pivot[Field]</c>, <c>Table[Column]</c>, a field of <see cref="PivotTable"/>, or a whole pivot.</summary>
public sealed class Slicer
{
    public string Name { get; set; } = "";
    public string Caption { get; set; } = "";
    public string Source { get; set; } = "";
    public string? PivotTable { get; set; }
    public string? CacheName { get; set; }
    /// <summary>The runtime id of the sheet it is shown on.</summary>
    public long SheetId { get; set; }
    public int[]? Anchor { get; set; }
    public string Style { get; set; } = "SlicerStyleLight1";
    /// <summary>The selected items; empty means every item.</summary>
    public List<string> Selected { get; set; } = [];
}

/// <summary>A timeline over a date field of a pivot or table, with its selected date range (serials).</summary>
public sealed class Timeline
{
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public string DateField { get; set; } = "";
    public long SheetId { get; set; }
    public int[]? Anchor { get; set; }
    public double Start { get; set; }
    public double End { get; set; }

    /// <summary>Whether a value is a date from the start of the range to the end of its last day.</summary>
    public bool Covers(Value v) => v.Kind == Kind.Number && v.Num >= Start && v.Num < End + 1;
}

public sealed partial class Book
{
    public List<Slicer> Slicers { get; set; } = [];
    public List<Timeline> Timelines { get; set; } = [];
}

public static unsafe class SlicerExports
{
    /// <summary>The sheet, source text (pivot source or table name) and canonical field of "Owner[Field]", or of a field of a named pivot; status 3 when nothing matches.</summary>
    static (Sheet Sheet, string Source, string? Field) Resolve(Book book, string? source, string? pivotTable)
    {
        var (owner, field) = Parts(source, pivotTable);
        foreach (var sheet in book.Sheets)
            if (sheet.Pivots.Find(p => p.Name == owner) is { } pivot && (field is null || pivot.Field(field) is not null))
                return (sheet, pivot.SourceRef, pivot.Field(field));
        if (owner is not null && ListObject.Find(book, owner) is { } found
            && found.Table.Columns.Find(c => c.Name.Equals(field, StringComparison.OrdinalIgnoreCase)) is var column && (field is null || column is not null))
            return (found.Sheet, found.Table.Name, column?.Name);
        throw Fail.Api($"'{source}' names no pivot field or table column");
    }

    /// <summary>The owner (pivot or table name) and field of "Owner[Field]", of a field of a named pivot, or of a bare name.</summary>
    static (string? Owner, string? Field) Parts(string? source, string? pivotTable)
    {
        var open = source?.IndexOf('[') ?? -1;
        if (open > 0 && source!.EndsWith(']')) return (source[..open], source[(open + 1)..^1]);
        return pivotTable is not null ? (pivotTable, source) : (source, null);
    }

    static bool Over(string? owner, string name) => string.Equals(owner, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>The selections of the slicers over a pivot's fields as (field, visible items), the shape of the pivot's item filters.</summary>
    public static IEnumerable<KeyValuePair<string, JsonNode?>> Selections(Book book, Pivot pivot) =>
        from s in book.Slicers
        let parts = Parts(s.Source, s.PivotTable)
        where s.Selected.Count > 0 && parts.Field is not null && Over(parts.Owner, pivot.Name)
        select KeyValuePair.Create(parts.Field!, (JsonNode?)new JsonArray(s.Selected.Select(i => (JsonNode)i).ToArray()));

    /// <summary>The timelines over a pivot or table.</summary>
    public static IEnumerable<Timeline> TimelinesOver(Book book, string name) => book.Timelines.Where(t => Over(Parts(t.Source, null).Owner, name));

    /// <summary>Shows the data rows of a table that its slicers' selections (an AutoFilter's values criterion) and its timelines'
    /// ranges keep and hides the others; a name of no table changes nothing.</summary>
    static void FilterTable(Book book, string? name)
    {
        if (name is null || ListObject.Find(book, name) is not (var sheet, var table)) return;
        var (first, last) = table.DataRows;
        int Column(string? field) => table.Columns.FindIndex(c => c.Name.Equals(field, StringComparison.OrdinalIgnoreCase)) is var i and >= 0 ? table.C1 + i : -1;
        var keeps = new List<Func<int, bool>>();
        foreach (var slicer in book.Slicers)
            if (slicer.Selected.Count > 0 && Parts(slicer.Source, slicer.PivotTable) is var (owner, field) && Over(owner, table.Name) && Column(field) is var c and >= 0)
                keeps.Add(FilterExports.Keeps(book, sheet, new Area(first - 1, table.C1, last, table.C2), c,
                    new JsonObject { ["values"] = new JsonArray(slicer.Selected.Select(i => (JsonNode)i).ToArray()) }));
        foreach (var timeline in TimelinesOver(book, table.Name))
            if (Column(timeline.DateField) is var c and >= 0) keeps.Add(r => timeline.Covers(sheet.ValueAt(r, c)));
        FilterExports.Show(sheet, first, last, r => keeps.All(k => k(r)));
    }

    static void CheckName(string? name, IEnumerable<string> taken)
    {
        if (string.IsNullOrEmpty(name) || taken.Contains(name, StringComparer.OrdinalIgnoreCase)) throw Fail.Api($"invalid or duplicate name '{name}'");
    }

    static void AddSlicer(Book book, string? name, string? source, string? pivotTable, string? cacheName, int sheet, int[]? anchor)
    {
        CheckName(name, book.Slicers.Select(s => s.Name));
        var (owner, _, field) = Resolve(book, source, pivotTable);
        if (anchor is not null) ValueExports.Area(anchor[0], anchor[1], anchor[2], anchor[3]);
        book.Slicers.Add(new Slicer
        {
            Name = name!, Caption = field ?? source!, Source = source!, PivotTable = pivotTable, Anchor = anchor,
            CacheName = cacheName ?? "Slicer_" + (field ?? source!).Replace(' ', '_'), SheetId = (anchor is null ? owner : book.SheetAt(sheet)).RuntimeId,
        });
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_slicer")]
    public static int AddSlicer(long handle, byte* name, nuint nameLen, byte* source, nuint sourceLen)
        => Abi.Run(handle, book => AddSlicer(book, Abi.InStr(name, nameLen), Abi.InStr(source, sourceLen), null, null, 0, null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_slicer_anchored")]
    public static int AddSlicerAnchored(long handle, byte* name, nuint nameLen, byte* source, nuint sourceLen, byte* pivotTable, nuint pivotTableLen,
        byte* cacheName, nuint cacheNameLen, int sheet, int row, int col, int endRow, int endCol)
        => Abi.Run(handle, book => AddSlicer(book, Abi.InStr(name, nameLen), Abi.InStr(source, sourceLen), Abi.InStr(pivotTable, pivotTableLen),
            Abi.InStr(cacheName, cacheNameLen), sheet, [row, col, endRow, endCol]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_slicer_count")]
    public static int SlicerCount(long handle, int* result) => Abi.Run(handle, book => *result = book.Slicers.Count);

    static JsonNode? SheetName(Book book, long id) => book.Sheets.Find(s => s.RuntimeId == id)?.Name;

    static void Place(JsonObject json, int[]? anchor)
    {
        if (anchor is not null) (json["row"], json["col"], json["endRow"], json["endCol"]) = (anchor[0], anchor[1], anchor[2], anchor[3]);
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_slicers_json")]
    public static int SlicersJson(long handle, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutJson(result, new JsonArray(book.Slicers.Select(s =>
    {
        var json = new JsonObject
        {
            ["name"] = s.Name, ["caption"] = s.Caption, ["source"] = s.Source, ["sheetName"] = SheetName(book, s.SheetId),
            ["pivotTable"] = s.PivotTable, ["cacheName"] = s.CacheName, ["style"] = s.Style,
            ["selected"] = new JsonArray(s.Selected.Select(i => (JsonNode)i).ToArray()),
        };
        Place(json, s.Anchor);
        return (JsonNode)json;
    }).ToArray())));

    static Slicer? Find(Book book, byte* name, nuint nameLen)
    {
        var text = Abi.InStr(name, nameLen);
        return book.Slicers.Find(s => s.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The selected items (empty: every item), or NULL for an unknown slicer.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_slicer_selection")]
    public static int SlicerSelection(long handle, byte* name, nuint nameLen, CaltetoBuf* result) => Abi.Run(handle, book =>
    {
        if (Find(book, name, nameLen) is { } s) Abi.OutStrings(result, s.Selected);
        else Abi.OutNull(result);
    });

    /// <summary>An empty list selects every item again.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_slicer_selection")]
    public static int SetSlicerSelection(long handle, byte* name, nuint nameLen, byte* values, nuint valuesLen, byte* result) => Abi.Run(handle, book =>
    {
        var slicer = Find(book, name, nameLen);
        if (slicer is not null)
        {
            slicer.Selected = Abi.InStrings(values, valuesLen).Select(v => v ?? "").ToList();
            FilterTable(book, Parts(slicer.Source, slicer.PivotTable).Owner);
        }
        Abi.OutFlag(result, slicer is not null);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_slicer_style")]
    public static int SetSlicerStyle(long handle, byte* name, nuint nameLen, byte* style, nuint styleLen, byte* result) => Abi.Run(handle, book =>
    {
        var slicer = Find(book, name, nameLen);
        var text = Abi.InStr(style, styleLen);
        if (slicer is not null && !string.IsNullOrEmpty(text)) slicer.Style = text;
        Abi.OutFlag(result, slicer is not null && !string.IsNullOrEmpty(text));
    });

    // ---------- timelines ----------

    /// <summary>Adds a timeline over a date field of a pivot or table; its range starts as the field's whole span.</summary>
    static void AddTimeline(Book book, string? name, string? source, string? dateField, int sheet, int[]? anchor)
    {
        CheckName(name, book.Timelines.Select(t => t.Name));
        var (owner, text, _) = Resolve(book, source, null);
        var data = Pivot.Load(book, owner, text)!;
        var column = data.Fields.FindIndex(f => f.Equals(dateField, StringComparison.OrdinalIgnoreCase));
        if (column < 0) throw Fail.Api($"'{source}' has no field '{dateField}'");
        if (anchor is not null) ValueExports.Area(anchor[0], anchor[1], anchor[2], anchor[3]);
        var dates = data.Records.Where(r => r[column].Kind == Kind.Number).Select(r => r[column].Num).DefaultIfEmpty(0).ToList();
        book.Timelines.Add(new Timeline
        {
            Name = name!, Source = source!, DateField = data.Fields[column], Anchor = anchor, Start = dates.Min(), End = dates.Max(),
            SheetId = (anchor is null ? owner : book.SheetAt(sheet)).RuntimeId,
        });
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_timeline")]
    public static int AddTimeline(long handle, byte* name, nuint nameLen, byte* source, nuint sourceLen, byte* dateField, nuint dateFieldLen)
        => Abi.Run(handle, book => AddTimeline(book, Abi.InStr(name, nameLen), Abi.InStr(source, sourceLen), Abi.InStr(dateField, dateFieldLen), 0, null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_timeline_anchored")]
    public static int AddTimelineAnchored(long handle, byte* name, nuint nameLen, byte* source, nuint sourceLen, byte* dateField, nuint dateFieldLen,
        int sheet, int row, int col, int endRow, int endCol)
        => Abi.Run(handle, book => AddTimeline(book, Abi.InStr(name, nameLen), Abi.InStr(source, sourceLen), Abi.InStr(dateField, dateFieldLen),
            sheet, [row, col, endRow, endCol]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_timeline_count")]
    public static int TimelineCount(long handle, int* result) => Abi.Run(handle, book => *result = book.Timelines.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_timelines_json")]
    public static int TimelinesJson(long handle, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutJson(result, new JsonArray(book.Timelines.Select(t =>
    {
        var json = new JsonObject
        {
            ["name"] = t.Name, ["source"] = t.Source, ["dateField"] = t.DateField, ["sheetName"] = SheetName(book, t.SheetId),
            ["start"] = t.Start, ["end"] = t.End,
        };
        Place(json, t.Anchor);
        return (JsonNode)json;
    }).ToArray())));

    static Timeline? FindTimeline(Book book, byte* name, nuint nameLen)
    {
        var text = Abi.InStr(name, nameLen);
        return book.Timelines.Find(t => t.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_timeline_range_bound")]
    public static int TimelineRangeBound(long handle, byte* name, nuint nameLen, byte start, double* result) => Abi.Run(handle, book =>
    {
        var timeline = FindTimeline(book, name, nameLen) ?? throw Fail.Api($"no timeline named '{Abi.InStr(name, nameLen)}'");
        *result = start != 0 ? timeline.Start : timeline.End;
    });

    /// <summary>Refused (0) for an unknown timeline or a range that ends before it starts.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_timeline_range")]
    public static int SetTimelineRange(long handle, byte* name, nuint nameLen, double startSerial, double endSerial, byte* result) => Abi.Run(handle, book =>
    {
        var timeline = FindTimeline(book, name, nameLen);
        var ok = timeline is not null && startSerial <= endSerial;
        if (ok)
        {
            (timeline!.Start, timeline.End) = (startSerial, endSerial);
            FilterTable(book, Parts(timeline.Source, null).Owner);
        }
        Abi.OutFlag(result, ok);
    });
}
