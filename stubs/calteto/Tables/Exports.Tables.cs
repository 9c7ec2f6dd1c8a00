// A stand-in for the native calteto engine: the table (ListObject) exports.
using System.Runtime.InteropServices;

namespace Calteto.Engine;

public static unsafe class TableExports
{
    static ListObject Add(Book book, Sheet sheet, int r1, int c1, int r2, int c2, string? name, string?[]? names)
    {
        ValueExports.Area(r1, c1, r2, c2);
        ListObject.CheckName(book, name);
        ListObject.CheckFree(sheet, r1, c1, r2, c2);
        if (names is not null && names.Length != c2 - c1 + 1)
            throw Fail.Api($"{names.Length} column names for a table {c2 - c1 + 1} columns wide");
        var table = new ListObject { Name = name!, R1 = r1, C1 = c1, R2 = r2 == r1 ? r1 + 1 : r2, C2 = c2 };
        for (var c = c1; c <= c2; c++)
        {
            var given = names?[c - c1] ?? sheet.ValueAt(r1, c).Display;
            table.Columns.Add(new ListColumn { Name = table.UniqueColumn(given.Length > 0 ? given : "Column" + (c - c1 + 1)) });
        }
        table.WriteHeader(sheet);
        sheet.Tables.Add(table);
        book.CellsChanged(sheet);
        return table;
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_table")]
    public static int AddTable(long handle, int sheet, int r1, int c1, int r2, int c2, byte* name, nuint nameLen, byte* columns, nuint columnsLen, int* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            Add(book, s, r1, c1, r2, c2, Abi.InStr(name, nameLen), Abi.InStrings(columns, columnsLen));
            *result = s.Tables.Count - 1;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_table_from_range")]
    public static int AddTableFromRange(long handle, int sheet, int r1, int c1, int r2, int c2, byte* name, nuint nameLen, int* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            Add(book, s, r1, c1, r2, c2, Abi.InStr(name, nameLen), null);
            *result = s.Tables.Count - 1;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_table_count")]
    public static int TableCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.Tables.Count);

    static ListObject? At(Sheet s, int index) => index >= 0 && index < s.Tables.Count ? s.Tables[index] : null;

    [UnmanagedCallersOnly(EntryPoint = "calteto_table_name")]
    public static int TableName(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, At(s, index)?.Name));

    [UnmanagedCallersOnly(EntryPoint = "calteto_table_info")]
    public static int TableInfo(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutJson(result, At(s, index)?.Info()));

    [UnmanagedCallersOnly(EntryPoint = "calteto_table_columns")]
    public static int TableColumns(long handle, int sheet, int index, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (At(s, index) is { } t) Abi.OutStrings(result, t.Columns.Select(c => c.Name).ToList());
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_table_range")]
    public static int TableRange(long handle, int sheet, int index, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (At(s, index) is { } t) Abi.OutInts(result, [t.R1, t.C1, t.R2, t.C2]);
        else Abi.OutNull(result);
    });

    /// <summary>Runs a change on the named table; the result byte is 0 when there is no such table or the change refuses.</summary>
    static int Change(long handle, int sheet, byte* name, nuint nameLen, byte* result, Func<Book, Sheet, ListObject, bool> change)
        => Abi.Run(handle, sheet, (book, s) =>
            Abi.OutFlag(result, s.Table(Abi.InStr(name, nameLen)) is { } t && change(book, s, t)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_table")]
    public static int RemoveTable(long handle, int sheet, byte* name, nuint nameLen, byte* result)
        => Change(handle, sheet, name, nameLen, result, (_, s, t) => s.Tables.Remove(t));

    /// <summary>The header row stays where it is; at least one data row remains; columns are added (ColumnN) or dropped.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_resize_table")]
    public static int ResizeTable(long handle, int sheet, byte* name, nuint nameLen, int r1, int c1, int r2, int c2, byte* result)
        => Change(handle, sheet, name, nameLen, result, (book, s, t) =>
        {
            ValueExports.Area(r1, c1, r2, c2);
            if (r1 != t.R1 || r2 - r1 + 1 - (t.HeaderRow ? 1 : 0) - (t.TotalsRow ? 1 : 0) < 1
                || s.Tables.Any(o => o != t && o.Overlaps(r1, c1, r2, c2))) return false;
            if (t.TotalsRow) t.ClearRow(s, t.R2);
            var names = Enumerable.Range(0, t.Columns.Count).ToDictionary(i => t.C1 + i, i => t.Columns[i]);
            (t.C1, t.R2, t.C2, t.Columns) = (c1, r2, c2, []);
            for (var c = c1; c <= c2; c++)
            {
                var header = t.HeaderRow ? s.ValueAt(r1, c).Display : "";
                t.Columns.Add(names.GetValueOrDefault(c) ?? new ListColumn { Name = t.UniqueColumn(header.Length > 0 ? header : "Column" + (c - c1 + 1)) });
            }
            t.WriteHeader(s);
            t.WriteTotals(book, s);
            return true;
        });

    /// <summary>Text typed directly below a table (without totals row) or right of it grows the table by one row or column.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_auto_expand_tables")]
    public static int AutoExpandTables(long handle, int sheet, int row, int col, byte* typedText, nuint typedTextLen, byte* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            var text = Abi.InStr(typedText, typedTextLen) ?? "";
            ListObject? table = null;
            var down = false;
            if (text.Length > 0)
            {
                table = s.Tables.Find(t => !t.TotalsRow && row == t.R2 + 1 && col >= t.C1 && col <= t.C2);
                down = table is not null;
                table ??= s.Tables.Find(t => col == t.C2 + 1 && row >= t.R1 && row <= t.R2);
            }
            if (table is { } t && s.Tables.Any(o => o != t && (down ? o.Overlaps(t.R2 + 1, t.C1, t.R2 + 1, t.C2) : o.Overlaps(t.R1, t.C2 + 1, t.R2, t.C2 + 1))))
                table = null;
            if (table is not null && down) table.R2++;
            else if (table is not null)
            {
                table.C2++;
                table.Columns.Add(new ListColumn { Name = table.UniqueColumn(table.HeaderRow && row == table.R1 ? text : "Column" + (table.Columns.Count + 1)) });
                table.WriteHeader(s);
                table.WriteTotals(book, s);
            }
            Abi.OutFlag(result, table is not null);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_table_header_row")]
    public static int SetTableHeaderRow(long handle, int sheet, byte* name, nuint nameLen, byte shown, byte* result)
        => Change(handle, sheet, name, nameLen, result, (book, s, t) =>
        {
            if (t.HeaderRow == (shown != 0)) return true;
            if (shown == 0) t.ClearRow(s, t.R1++);
            else if (t.R1 == 0 || s.Tables.Any(o => o != t && o.Overlaps(t.R1 - 1, t.C1, t.R1 - 1, t.C2))) return false;
            else t.R1--;
            t.HeaderRow = shown != 0;
            t.WriteHeader(s);
            book.CellsChanged(s);
            return true;
        });

    /// <summary>Showing the totals row grows the range by one row; hiding it clears that row and shrinks the range.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_table_totals_row")]
    public static int SetTableTotalsRow(long handle, int sheet, byte* name, nuint nameLen, byte shown, byte* result)
        => Change(handle, sheet, name, nameLen, result, (book, s, t) =>
        {
            if (t.TotalsRow == (shown != 0)) return true;
            if (shown == 0) t.ClearRow(s, t.R2--);
            else if (t.R2 == 1048575 || s.Tables.Any(o => o != t && o.Overlaps(t.R2 + 1, t.C1, t.R2 + 1, t.C2))) return false;
            else t.R2++;
            t.TotalsRow = shown != 0;
            t.WriteTotals(book, s);
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_table_style")]
    public static int SetTableStyle(long handle, int sheet, byte* name, nuint nameLen, byte* style, nuint styleLen, byte* result)
        => Change(handle, sheet, name, nameLen, result, (_, _, t) =>
        {
            t.Style = Abi.InJson(style, styleLen) as System.Text.Json.Nodes.JsonObject ?? throw Fail.Api("the table style is not a JSON object");
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_table_column_totals")]
    public static int SetTableColumnTotals(long handle, int sheet, byte* tableName, nuint tableNameLen, byte* columnName, nuint columnNameLen,
        byte* function, nuint functionLen, byte* label, nuint labelLen, byte* formula, nuint formulaLen, byte* result)
        => Change(handle, sheet, tableName, tableNameLen, result, (book, s, t) =>
        {
            var wanted = Abi.InStr(columnName, columnNameLen);
            if (t.Columns.Find(c => c.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase)) is not { } column) return false;
            var text = Abi.InStr(formula, formulaLen);
            if (text is not null)
            {
                text = text.StartsWith('=') ? text[1..] : text;
                Calc.Parse(text);
            }
            (column.TotalsRowFunction, column.TotalsRowLabel, column.TotalsRowFormula) = (Abi.InStr(function, functionLen), Abi.InStr(label, labelLen), text);
            t.WriteTotals(book, s);
            return true;
        });
}
