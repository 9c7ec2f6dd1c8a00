// A stand-in for the native calteto engine: row and column sizes, visibility, styles, outline
// groups and the sheet's format defaults.
using System.Runtime.InteropServices;
using Calteto.Engine.Formulas;

namespace Calteto.Engine;

public static unsafe class LayoutExports
{
    /// <summary>The index itself, or status 3 when it lies off the grid.</summary>
    public static int Check(bool rows, int index) => index >= 0 && index <= (rows ? Reference.MaxRow : Reference.MaxCol)
        ? index : throw Fail.Api($"{(rows ? "row" : "column")} {index} is outside the grid");

    static int Set(long handle, int sheet, bool rows, int index, Action<LineFormat> change)
        => Abi.Run(handle, sheet, (_, s) => s.SetLine(rows, Check(rows, index), change));

    static int Range(long handle, int sheet, bool rows, int first, int last, Action<LineFormat> change) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (Check(rows, first) > Check(rows, last)) throw Fail.Api($"first {first} is after last {last}");
        for (int i = first; i <= last; i++) s.SetLine(rows, i, change);
    });

    static int Outline(long handle, int sheet, bool rows, int first, int last, int level) => level is < 0 or > 7
        ? Abi.Run(() => throw Fail.Api($"outline level {level} is outside 0-7"))
        : Range(handle, sheet, rows, first, last, l => l.Outline = level);

    [UnmanagedCallersOnly(EntryPoint = "calteto_row_height")]
    public static int RowHeight(long handle, int sheet, int row, double* result)
        => Abi.Run(handle, sheet, (_, s) => *result = s.RowHeight(Check(true, row)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_row_height")]
    public static int SetRowHeight(long handle, int sheet, int row, double height)
        => Set(handle, sheet, true, row, l => (l.Size, l.Custom) = (height, true));

    [UnmanagedCallersOnly(EntryPoint = "calteto_is_row_height_custom")]
    public static int IsRowHeightCustom(long handle, int sheet, int row, byte* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.LineAt(true, Check(true, row))?.Custom == true));

    [UnmanagedCallersOnly(EntryPoint = "calteto_is_row_hidden")]
    public static int IsRowHidden(long handle, int sheet, int row, byte* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.IsHidden(true, Check(true, row))));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_row_hidden")]
    public static int SetRowHidden(long handle, int sheet, int row, byte hidden) => Set(handle, sheet, true, row, l => l.Hidden = hidden != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_row_style_id")]
    public static int RowStyleId(long handle, int sheet, int row, int* result)
        => Abi.Run(handle, sheet, (_, s) => *result = s.LineAt(true, Check(true, row))?.Style ?? 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_row_style")]
    public static int SetRowStyle(long handle, int sheet, int row, int styleId) => Abi.Run(handle, sheet, (book, s) =>
    {
        Styles.Json(book, styleId);
        s.SetLine(true, Check(true, row), l => l.Style = styleId);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_row_outline_level")]
    public static int RowOutlineLevel(long handle, int sheet, int row, int* result)
        => Abi.Run(handle, sheet, (_, s) => *result = s.LineAt(true, Check(true, row))?.Outline ?? 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_rows_outline_level")]
    public static int SetRowsOutlineLevel(long handle, int sheet, int first, int last, int level) => Outline(handle, sheet, true, first, last, level);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_row_group_collapsed")]
    public static int SetRowGroupCollapsed(long handle, int sheet, int first, int last, byte collapsed)
        => Range(handle, sheet, true, first, last, l => l.Hidden = l.Collapsed = collapsed != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_col_width")]
    public static int ColWidth(long handle, int sheet, int col, double* result)
        => Abi.Run(handle, sheet, (_, s) => *result = s.ColumnWidth(Check(false, col)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_col_width")]
    public static int SetColWidth(long handle, int sheet, int col, double width)
        => Set(handle, sheet, false, col, l => (l.Size, l.Custom) = (width, true));

    [UnmanagedCallersOnly(EntryPoint = "calteto_is_col_width_custom")]
    public static int IsColWidthCustom(long handle, int sheet, int col, byte* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.LineAt(false, Check(false, col))?.Custom == true));

    [UnmanagedCallersOnly(EntryPoint = "calteto_is_col_hidden")]
    public static int IsColHidden(long handle, int sheet, int col, byte* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.IsHidden(false, Check(false, col))));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_col_hidden")]
    public static int SetColHidden(long handle, int sheet, int col, byte hidden) => Set(handle, sheet, false, col, l => l.Hidden = hidden != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_col_style_id")]
    public static int ColStyleId(long handle, int sheet, int col, int* result)
        => Abi.Run(handle, sheet, (_, s) => *result = s.LineAt(false, Check(false, col))?.Style ?? 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_col_style")]
    public static int SetColStyle(long handle, int sheet, int col, int styleId) => Abi.Run(handle, sheet, (book, s) =>
    {
        Styles.Json(book, styleId);
        s.SetLine(false, Check(false, col), l => l.Style = styleId);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_cols_outline_level")]
    public static int SetColsOutlineLevel(long handle, int sheet, int first, int last, int level) => Outline(handle, sheet, false, first, last, level);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_col_group_collapsed")]
    public static int SetColGroupCollapsed(long handle, int sheet, int first, int last, byte collapsed)
        => Range(handle, sheet, false, first, last, l => l.Hidden = l.Collapsed = collapsed != 0);

    /// <summary>Widest formatted text of the column, in characters, plus a little room.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_auto_fit_column")]
    public static int AutoFitColumn(long handle, int sheet, int col) => Abi.Run(handle, sheet, (book, s) =>
    {
        Check(false, col);
        var widest = s.Cells.Where(p => Sheet.Unkey(p.Key).Col == col)
            .Select(p => Files.CellText(book, s, p.Value).Split('\n').Max(l => l.Length)).DefaultIfEmpty(0).Max();
        s.SetLine(false, col, l => (l.Size, l.Custom) = (widest == 0 ? s.Format.DefaultColumnWidth : Math.Min(255, Math.Round(widest * 1.1 + 1, 2)), true));
    });

    /// <summary>The default height times the most lines a cell of the row holds, scaled by its font size.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_auto_fit_row")]
    public static int AutoFitRow(long handle, int sheet, int row) => Abi.Run(handle, sheet, (book, s) =>
    {
        Check(true, row);
        var height = s.CellsIn(row, 0, row, Reference.MaxCol)
            .Select(t => Files.CellText(book, s, t.Cell).Split('\n').Length * 15 * CellFormat.FontSize(book, t.Cell.Style) / 11)
            .DefaultIfEmpty(s.Format.DefaultRowHeight).Max();
        s.SetLine(true, row, l => (l.Size, l.Custom) = (Math.Min(409, height), false));
    });

    static int[] Formatted(SortedDictionary<int, LineFormat> lines) => lines.Where(p => !p.Value.IsDefault).Select(p => p.Key).ToArray();

    [UnmanagedCallersOnly(EntryPoint = "calteto_formatted_rows")]
    public static int FormattedRows(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutInts(result, Formatted(s.RowFormats)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_formatted_cols")]
    public static int FormattedCols(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutInts(result, Formatted(s.ColumnFormats)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_format_defaults")]
    public static int SheetFormatDefaults(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
        Abi.OutDoubles(result, [s.Format.DefaultRowHeight, s.Format.DefaultHeightCustom ? 1 : 0, s.Format.DefaultColumnWidth, s.Format.BaseColumnWidth]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_default_row_height")]
    public static int SetDefaultRowHeight(long handle, int sheet, double points) => Abi.Run(handle, sheet, (_, s) =>
        s.Format.DefaultRowHeight = points);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_default_row_height_custom")]
    public static int SetDefaultRowHeightCustom(long handle, int sheet, byte custom) => Abi.Run(handle, sheet, (_, s) => s.Format.DefaultHeightCustom = custom != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_default_col_width")]
    public static int SetDefaultColWidth(long handle, int sheet, double width) => Abi.Run(handle, sheet, (_, s) =>
        s.Format.DefaultColumnWidth = width);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_base_col_width")]
    public static int SetBaseColWidth(long handle, int sheet, int width) => Abi.Run(handle, sheet, (_, s) =>
        s.Format.BaseColumnWidth = width);

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_dy_descent")]
    public static int SheetDyDescent(long handle, int sheet, double* result) => Abi.Run(handle, sheet, (_, s) => *result = s.Format.DyDescent);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_dy_descent")]
    public static int SetSheetDyDescent(long handle, int sheet, double dy) => Abi.Run(handle, sheet, (_, s) => s.Format.DyDescent = dy);

    [UnmanagedCallersOnly(EntryPoint = "calteto_summary_below")]
    public static int SummaryBelow(long handle, int sheet, byte* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.Format.SummaryBelow));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_summary_below")]
    public static int SetSummaryBelow(long handle, int sheet, byte below) => Abi.Run(handle, sheet, (_, s) => s.Format.SummaryBelow = below != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_summary_right")]
    public static int SummaryRight(long handle, int sheet, byte* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.Format.SummaryRight));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_summary_right")]
    public static int SetSummaryRight(long handle, int sheet, byte right) => Abi.Run(handle, sheet, (_, s) => s.Format.SummaryRight = right != 0);
}
