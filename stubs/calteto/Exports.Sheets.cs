// A stand-in for the native calteto engine: sheet (tab) and sheet-view exports.
using System.Runtime.InteropServices;

namespace Calteto.Engine;

public static unsafe class SheetExports
{
    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_count")]
    public static int SheetCount(long handle, int* result) => Abi.Run(handle, book => *result = book.Sheets.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_index")]
    public static int SheetIndex(long handle, byte* name, nuint nameLen, int* result)
        => Abi.Run(handle, book => *result = book.IndexOf(Abi.InStr(name, nameLen) ?? ""));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_name")]
    public static int SheetName(long handle, int index, CaltetoBuf* result)
        => Abi.Run(handle, book => Abi.OutStr(result, index >= 0 && index < book.Sheets.Count ? book.Sheets[index].Name : null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_runtime_id")]
    public static int SheetRuntimeId(long handle, int index, long* result)
        => Abi.Run(handle, book => *result = index >= 0 && index < book.Sheets.Count ? book.Sheets[index].RuntimeId : -1);

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_index_of_runtime_id")]
    public static int SheetIndexOfRuntimeId(long handle, long id, int* result)
        => Abi.Run(handle, book => *result = book.Sheets.FindIndex(s => s.RuntimeId == id));

    [UnmanagedCallersOnly(EntryPoint = "calteto_active_sheet")]
    public static int ActiveSheet(long handle, int* result) => Abi.Run(handle, book => *result = book.ActiveSheet);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_active_sheet")]
    public static int SetActiveSheet(long handle, int index) => Abi.Run(handle, index, (book, _) => book.ActiveSheet = index);

    [UnmanagedCallersOnly(EntryPoint = "calteto_create_sheet")]
    public static int CreateSheet(long handle, byte* name, nuint nameLen, int* result)
        => Abi.Run(handle, book => *result = Insert(book, book.Sheets.Count, Abi.InStr(name, nameLen)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_insert_sheet")]
    public static int InsertSheet(long handle, int index, byte* name, nuint nameLen, int* result)
        => Abi.Run(handle, book => *result = Insert(book, Math.Clamp(index, 0, book.Sheets.Count), Abi.InStr(name, nameLen)));

    private static int Insert(Book book, int index, string? name)
    {
        book.CheckName(name);
        return book.AddSheet(new Sheet { Name = name! }, index);
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_delete_sheet")]
    public static int DeleteSheet(long handle, int index) => Abi.Run(handle, index, (book, sheet) =>
    {
        if (sheet.Type == "worksheet" && book.Sheets.Count(s => s.Type == "worksheet") == 1)
            throw Fail.Api("a workbook must keep at least one worksheet");
        book.ChangeTabs(() => book.Sheets.RemoveAt(index));
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_move_sheet")]
    public static int MoveSheet(long handle, int from, int to) => Abi.Run(handle, from, (book, sheet) =>
    {
        book.SheetAt(to);
        book.ChangeTabs(() =>
        {
            book.Sheets.RemoveAt(from);
            book.Sheets.Insert(to, sheet);
        });
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_rename_sheet")]
    public static int RenameSheet(long handle, int index, byte* name, nuint nameLen) => Abi.Run(handle, index, (book, sheet) =>
    {
        var newName = Abi.InStr(name, nameLen);
        book.CheckName(newName, sheet);
        sheet.Name = newName!;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_copy_sheet")]
    public static int CopySheet(long handle, int src, byte* name, nuint nameLen, int* result)
        => Abi.Run(handle, book => *result = Copy(book, book, src, Abi.InStr(name, nameLen)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_copy_sheet_from")]
    public static int CopySheetFrom(long dest, long src, int srcSheet, byte* name, nuint nameLen, int* result)
        => Abi.Run2(dest, src, (to, from) => *result = Copy(to, from, srcSheet, Abi.InStr(name, nameLen)));

    /// <summary>The new tab index, or -1 (in band) when the source or the name is unusable.</summary>
    private static int Copy(Book to, Book from, int src, string? name)
    {
        if (src < 0 || src >= from.Sheets.Count) return -1;
        var source = from.Sheets[src];
        name ??= to.UniqueName(source.Name);
        try { to.CheckName(name); }
        catch (Fail) { return -1; }
        return to.AdoptSheet(source, name, from);
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_type")]
    public static int SheetType(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, s.Type));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_unique_id")]
    public static int SheetUniqueId(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, s.UniqueId));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_visibility")]
    public static int SheetVisibility(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.Visibility);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_visibility")]
    public static int SetSheetVisibility(long handle, int sheet, byte hidden, byte veryHidden) => Abi.Run(handle, sheet, (book, s) =>
    {
        var visibility = hidden == 0 ? 0 : veryHidden != 0 ? 2 : 1;
        if (visibility != 0 && book.Sheets.All(t => t == s || t.Visibility != 0))
            throw Fail.Api("a workbook must keep at least one visible sheet");
        s.Visibility = visibility;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_source_sheet_id")]
    public static int SourceSheetId(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.SourceId);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_source_sheet_id")]
    public static int SetSourceSheetId(long handle, int sheet, int id, byte* result) => Abi.Run(handle, sheet, (book, s) =>
    {
        var ok = id > 0 && book.Sheets.All(t => t == s || t.SourceId != id);
        if (ok) s.SourceId = id;
        Abi.OutFlag(result, ok);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_right_to_left")]
    public static int SheetRightToLeft(long handle, int sheet, byte* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.View.RightToLeft));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_right_to_left")]
    public static int SetSheetRightToLeft(long handle, int sheet, byte on) => Abi.Run(handle, sheet, (_, s) => s.View.RightToLeft = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_tab_color")]
    public static int SheetTabColor(long handle, int sheet, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, s.View.TabColor is ['#', .. var hex] ? hex : null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_tab_color")]
    public static int SetSheetTabColor(long handle, int sheet, byte* argb, nuint argbLen)
        => Abi.Run(handle, sheet, (_, s) => s.View.TabColor = Abi.InStr(argb, argbLen) is { } hex ? "#" + hex : null);

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_tab_color_token")]
    public static int SheetTabColorToken(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, s.View.TabColor));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_tab_color_token")]
    public static int SetSheetTabColorToken(long handle, int sheet, byte* token, nuint tokenLen)
        => Abi.Run(handle, sheet, (_, s) => s.View.TabColor = Abi.InStr(token, tokenLen));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_view_type")]
    public static int SheetViewType(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, s.View.ViewType));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_view_type")]
    public static int SetSheetViewType(long handle, int sheet, byte* view, nuint viewLen) => Abi.Run(handle, sheet, (_, s) =>
    {
        var type = Abi.InStr(view, viewLen);
        s.View.ViewType = type is "normal" or "pageBreakPreview" or "pageLayout" ? type : throw Fail.Api($"unknown view type '{type}'");
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_zoom")]
    public static int SheetZoom(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.View.Zoom);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_zoom")]
    public static int SetSheetZoom(long handle, int sheet, int percent)
        => Abi.Run(handle, sheet, (_, s) => s.View.Zoom = percent is >= 10 and <= 400 ? percent : throw Fail.Api($"zoom {percent} is outside 10-400"));

    [UnmanagedCallersOnly(EntryPoint = "calteto_show_gridlines")]
    public static int ShowGridlines(long handle, int sheet, byte* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.View.ShowGridlines));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_show_gridlines")]
    public static int SetShowGridlines(long handle, int sheet, byte on) => Abi.Run(handle, sheet, (_, s) => s.View.ShowGridlines = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_show_row_col_headers")]
    public static int ShowRowColHeaders(long handle, int sheet, byte* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.View.ShowHeadings));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_show_row_col_headers")]
    public static int SetShowRowColHeaders(long handle, int sheet, byte on) => Abi.Run(handle, sheet, (_, s) => s.View.ShowHeadings = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_show_zeros")]
    public static int ShowZeros(long handle, int sheet, byte* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.View.ShowZeros));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_show_zeros")]
    public static int SetShowZeros(long handle, int sheet, byte on) => Abi.Run(handle, sheet, (_, s) => s.View.ShowZeros = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_show_formulas")]
    public static int ShowFormulas(long handle, int sheet, byte* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.View.ShowFormulas));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_show_formulas")]
    public static int SetShowFormulas(long handle, int sheet, byte on) => Abi.Run(handle, sheet, (_, s) => s.View.ShowFormulas = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_active_cell")]
    public static int ActiveCell(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, s.View.ActiveCell));

    [UnmanagedCallersOnly(EntryPoint = "calteto_selection_sqref")]
    public static int SelectionSqref(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, s.View.Selection));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_active_cell")]
    public static int SetActiveCell(long handle, int sheet, byte* cell, nuint cellLen, byte* sqref, nuint sqrefLen) => Abi.Run(handle, sheet, (_, s) =>
    {
        var active = Abi.InStr(cell, cellLen) ?? "";
        var (row, col) = Ref.ParseCell(active);
        var selection = Abi.InStr(sqref, sqrefLen);
        if (selection is not null) Ref.CheckSqref(selection);
        s.View.ActiveCell = Ref.Cell(row, col);
        s.View.Selection = selection ?? s.View.ActiveCell;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_scroll_position")]
    public static int ScrollPosition(long handle, int sheet, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutInts(result, [s.View.ScrollRow, s.View.ScrollColumn]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_scroll_position")]
    public static int SetScrollPosition(long handle, int sheet, int row, int col, byte* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var ok = row is >= 0 and <= 1048575 && col is >= 0 and <= 16383;
        if (ok) (s.View.ScrollRow, s.View.ScrollColumn) = (row, col);
        Abi.OutFlag(result, ok);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_freeze_panes")]
    public static int SetFreezePanes(long handle, int sheet, int rows, int cols) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (rows < 0 || cols < 0 || rows > 1048575 || cols > 16383) throw Fail.Api($"cannot freeze {rows} rows and {cols} columns");
        (s.View.FrozenRows, s.View.FrozenColumns, s.View.SplitRow, s.View.SplitColumn) = (rows, cols, 0, 0);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_freeze_panes_get")]
    public static int FreezePanesGet(long handle, int sheet, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutInts(result, [s.View.FrozenRows, s.View.FrozenColumns]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_split_panes")]
    public static int SetSplitPanes(long handle, int sheet, int row, int col) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (row < 0 || col < 0 || row > 1048575 || col > 16383) throw Fail.Api($"cannot split at row {row}, column {col}");
        (s.View.SplitRow, s.View.SplitColumn, s.View.FrozenRows, s.View.FrozenColumns) = (row, col, 0, 0);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_split_panes")]
    public static int SplitPanes(long handle, int sheet, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutInts(result, [s.View.SplitRow, s.View.SplitColumn]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_background")]
    public static int SheetBackground(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (s.View.Background is { } data) Abi.OutBytes(result, data);
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_background_format")]
    public static int SheetBackgroundFormat(long handle, int sheet, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, s.View.BackgroundFormat ?? "png"));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_background")]
    public static int SetSheetBackground(long handle, int sheet, byte* data, nuint dataLen, byte* format, nuint formatLen) => Abi.Run(handle, sheet, (_, s) =>
    {
        s.View.Background = Abi.InBytes(data, dataLen) is { Length: > 0 } bytes ? bytes : throw Fail.Api("the background image is empty");
        s.View.BackgroundFormat = Abi.InStr(format, formatLen) ?? "png";
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_clear_sheet_background")]
    public static int ClearSheetBackground(long handle, int sheet, byte* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        Abi.OutFlag(result, s.View.Background is not null);
        s.View.Background = null;
        s.View.BackgroundFormat = null;
    });
}
