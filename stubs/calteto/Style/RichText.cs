// A stand-in for the native calteto engine: rich text in cells. The runs are kept as given; the
// cell's value is their concatenated text. A value write (Sheet.SetValue) or a formula drops them.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public sealed partial class Cell
{
    /// <summary>The rich-text runs as given (a JSON array of run objects), or null for a plain cell.</summary>
    public JsonArray? RichText { get; set; }
}

public static unsafe class RichTextExports
{
    private static JsonArray? Runs(Sheet sheet, int row, int col) =>
        sheet.Find(row, col) is { Formula: null, RichText: { } runs } ? runs : null;

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_rich_text")]
    public static int SetRichText(long handle, int sheet, int row, int col, byte* json, nuint jsonLen) => Abi.Run(handle, sheet, (book, s) =>
    {
        ValueExports.Area(row, col, row, col);
        var runs = Abi.InJson(json, jsonLen) as JsonArray;
        if (runs is not { Count: > 0 } || runs.Any(r => r is not JsonObject)) throw Fail.Api("rich text is a JSON array of one or more run objects");
        s.SetValue(row, col, Value.Of(string.Concat(runs.Select(r => r!["text"]?.GetValue<string>()))));
        s.Touch(row, col).RichText = runs;
        book.CellsChanged(s);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_cell_rich_text")]
    public static int CellRichText(long handle, int sheet, int row, int col, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
        Abi.OutJson(result, Runs(s, row, col)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_cell_rich_run_count")]
    public static int CellRichRunCount(long handle, int sheet, int row, int col, int* result) => Abi.Run(handle, sheet, (_, s) =>
        *result = Runs(s, row, col)?.Count ?? 0);
}
