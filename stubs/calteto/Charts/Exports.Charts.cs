// A stand-in for the native calteto engine: chart, chart-sheet and sparkline exports (native/part1.md §L,
// part2.md §J and §U).
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public static unsafe class ChartExports
{
    // ---------- charts on a worksheet ----------

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_chart")]
    public static int AddChart(long handle, int sheet, byte* json, nuint jsonLen)
        => Abi.Run(handle, sheet, (_, s) => s.Charts.Add(ChartDocs.Object(Abi.InJson(json, jsonLen))));

    [UnmanagedCallersOnly(EntryPoint = "calteto_chart_count")]
    public static int ChartCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.Charts.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_chart_at")]
    public static int ChartAt(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutJson(result, Find(s, index)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_update_chart")]
    public static int UpdateChart(long handle, int sheet, int index, byte* json, nuint jsonLen) => Abi.Run(handle, sheet, (_, s) =>
        ChartDocs.Merge(Find(s, index) ?? throw Fail.Api($"chart {index} does not exist"), ChartDocs.Object(Abi.InJson(json, jsonLen))));

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_chart")]
    public static int RemoveChart(long handle, int sheet, int index, byte* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var ok = Find(s, index) is not null;
        if (ok) s.Charts.RemoveAt(index);
        Abi.OutFlag(result, ok);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_clear_charts")]
    public static int ClearCharts(long handle, int sheet) => Abi.Run(handle, sheet, (_, s) => s.Charts.Clear());

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_pivot_chart")]
    public static int AddPivotChart(long handle, int sheet, int pivotIndex, byte* type, nuint typeLen,
        int fromRow, int fromCol, int toRow, int toCol, int* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (s.Pivots.ElementAtOrDefault(pivotIndex) is not { Output: not null } pivot)
        {
            *result = -1;
            return;
        }
        s.Charts.Add(new JsonObject
        {
            ["type"] = Abi.InStr(type, typeLen) ?? "column", ["series"] = new JsonArray(), ["pivotSource"] = pivot.SourceRef,
            ["pivotName"] = pivot.Name,
            ["fromRow"] = fromRow, ["fromCol"] = fromCol, ["fromRowOff"] = 0, ["fromColOff"] = 0,
            ["toRow"] = toRow, ["toCol"] = toCol, ["toRowOff"] = 0, ["toColOff"] = 0,
        });
        ChartDocs.FollowPivot(s, pivot);
        *result = s.Charts.Count - 1;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_render_chart_to_png")]
    public static int RenderChartToPng(long handle, int sheet, int index, int width, int height, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            if (Find(s, index) is { } chart) Abi.OutBytes(result, ChartDrawing.Draw(book, s, chart, width, height).ToPng());
            else Abi.OutNull(result);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_render_chart_to_svg")]
    public static int RenderChartToSvg(long handle, int sheet, int index, int width, int height, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (book, s) =>
            Abi.OutStr(result, Find(s, index) is { } chart ? ChartDrawing.Draw(book, s, chart, width, height).ToSvg() : null));

    private static JsonObject? Find(Sheet sheet, int index) => index >= 0 && index < sheet.Charts.Count ? sheet.Charts[index] : null;

    // ---------- chart sheets ----------

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_chart_sheet")]
    public static int AddChartSheet(long handle, byte* name, nuint nameLen, byte* json, nuint jsonLen, int* result) => Abi.Run(handle, book =>
    {
        var tabName = Abi.InStr(name, nameLen);
        var chart = ChartDocs.Object(Abi.InJson(json, jsonLen));
        book.CheckName(tabName);
        var tab = new Sheet { Name = tabName!, Type = "chart", Chart = chart };
        book.AddSheet(tab, book.Sheets.Count);
        *result = book.ChartSheets().IndexOf(tab);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_chart_sheet_count")]
    public static int ChartSheetCount(long handle, int* result) => Abi.Run(handle, book => *result = book.ChartSheets().Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_chart_sheet_name")]
    public static int ChartSheetName(long handle, int index, CaltetoBuf* result)
        => Abi.Run(handle, book => Abi.OutStr(result, ChartSheet(book, index)?.Name));

    [UnmanagedCallersOnly(EntryPoint = "calteto_chart_sheet_chart_at")]
    public static int ChartSheetChartAt(long handle, int index, CaltetoBuf* result)
        => Abi.Run(handle, book => Abi.OutJson(result, ChartSheet(book, index)?.Chart));

    [UnmanagedCallersOnly(EntryPoint = "calteto_update_chart_sheet_chart")]
    public static int UpdateChartSheetChart(long handle, int index, byte* json, nuint jsonLen) => Abi.Run(handle, book =>
        ChartDocs.Merge(ChartSheet(book, index)?.Chart ?? throw Fail.Api($"chart sheet {index} has no chart"),
            ChartDocs.Object(Abi.InJson(json, jsonLen))));

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_chart_sheet")]
    public static int RemoveChartSheet(long handle, int index, byte* result) => Abi.Run(handle, book =>
    {
        var tab = ChartSheet(book, index);
        Abi.OutFlag(result, tab is not null);
        if (tab is not null) book.ChangeTabs(() => book.Sheets.Remove(tab));
    });

    private static Sheet? ChartSheet(Book book, int index)
    {
        var tabs = book.ChartSheets();
        return index >= 0 && index < tabs.Count ? tabs[index] : null;
    }

    // ---------- sparklines ----------

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_sparkline")]
    public static int AddSparkline(long handle, int sheet, byte* type, nuint typeLen, byte* dataRef, nuint dataRefLen,
        byte* locationRef, nuint locationRefLen) => Abi.Run(handle, sheet, (_, s) =>
    {
        var kind = Abi.InStr(type, typeLen);
        if (kind is not ("line" or "column" or "stacked")) throw Fail.Api($"unknown sparkline type '{kind}'");
        var data = Abi.InStr(dataRef, dataRefLen);
        if (string.IsNullOrEmpty(data)) throw Fail.Api("a sparkline needs a data range");
        var location = Abi.InStr(locationRef, locationRefLen) ?? "";
        Ref.CheckSqref(location);
        s.Sparklines.Add(new JsonObject { ["type"] = kind, ["dataRef"] = data, ["locationRef"] = location });
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_sparkline_group_count")]
    public static int SparklineGroupCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.Sparklines.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_sparkline_group_info")]
    public static int SparklineGroupInfo(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutJson(result, index >= 0 && index < s.Sparklines.Count ? s.Sparklines[index] : null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sparkline_style")]
    public static int SetSparklineStyle(long handle, int sheet, int group, byte* style, nuint styleLen, byte* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var patch = ChartDocs.Object(Abi.InJson(style, styleLen));
        var ok = group >= 0 && group < s.Sparklines.Count;
        if (ok) ChartDocs.Merge(s.Sparklines[group], patch);
        Abi.OutFlag(result, ok);
    });
}
