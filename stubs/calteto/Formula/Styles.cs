// A stand-in for the native calteto engine: the workbook's styles table, as far as number formats need it
// (interning, resolving, applying and reading style ids). The styles work extends it.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public sealed partial class Book
{
    /// <summary>Interned style JSON, as given; style id = index + 1 (0 is the default style).</summary>
    public List<string> Styles { get; set; } = [];
}

public static unsafe class Styles
{
    public const string Default = """{"fontName":"Calibri","fontSize":11,"numberFormat":"General","locked":true}""";

    public static string Json(Book book, int id) => id == 0 ? Default
        : id > 0 && id <= book.Styles.Count ? book.Styles[id - 1] : throw Fail.Api($"unknown style id {id}");

    /// <summary>The number format code of a style ("General" when it has none).</summary>
    public static string NumberFormat(Book book, int id) =>
        id > 0 && id <= book.Styles.Count && JsonNode.Parse(book.Styles[id - 1])?["numberFormat"] is JsonValue v && v.TryGetValue(out string? code) ? code : "General";

    [UnmanagedCallersOnly(EntryPoint = "calteto_intern_style")]
    public static int InternStyle(long handle, byte* json, nuint jsonLen, int* result) => Abi.Run(handle, book =>
    {
        var text = Abi.InJson(json, jsonLen)?.ToJsonString() ?? throw Fail.Api("no style JSON");
        int at = book.Styles.IndexOf(text);
        if (at < 0) { book.Styles.Add(text); at = book.Styles.Count - 1; }
        *result = at + 1;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_resolve_style")]
    public static int ResolveStyle(long handle, int id, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutStr(result, Json(book, id)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_range_style")]
    public static int SetRangeStyle(long handle, int sheet, int r1, int c1, int r2, int c2, int id) => Abi.Run(handle, sheet, (book, s) =>
    {
        ValueExports.Area(r1, c1, r2, c2);
        Json(book, id);
        for (int r = r1; r <= r2; r++)
            for (int c = c1; c <= c2; c++)
            {
                if (id != 0) s.Touch(r, c).Style = id;
                else if (s.Find(r, c) is { } cell) { cell.Style = 0; s.DropIfEmpty(r, c); }
            }
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_range_styles")]
    public static int RangeStyles(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var ids = new int[ValueExports.Area(r1, c1, r2, c2)];
        foreach (var (r, c, cell) in s.CellsIn(r1, c1, r2, c2)) ids[(r - r1) * (c2 - c1 + 1) + c - c1] = cell.Style;
        Abi.OutInts(result, ids);
    });
}
