// A stand-in for the native calteto engine: inserting and deleting rows, columns and cells, copying
// and filling ranges, merged regions.
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Calteto.Engine.Formulas;

namespace Calteto.Engine;

public static unsafe partial class RangeExports
{
    /// <summary>Inserts count rows or columns before at, or deletes count from at (cut at the grid's end), within a band of the other axis.</summary>
    static int Structure(long handle, int sheet, bool rows, int at, int count, bool delete, int first = 0, int last = int.MaxValue) => Abi.Run(handle, sheet, (book, s) =>
    {
        if (count < 0) throw Fail.Api($"negative count {count}");
        LayoutExports.Check(rows, at);
        if (last != int.MaxValue && LayoutExports.Check(!rows, first) > LayoutExports.Check(!rows, last))
            throw Fail.Api($"band {first}-{last} is inverted");
        if (delete) count = -Math.Min(count, (rows ? Reference.MaxRow : Reference.MaxCol) - at + 1);
        if (count != 0) book.MoveCells(s, new Move(rows, at, count, first, last));
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_insert_rows")]
    public static int InsertRows(long handle, int sheet, int startRow, int count) => Structure(handle, sheet, true, startRow, count, false);

    [UnmanagedCallersOnly(EntryPoint = "calteto_insert_cols")]
    public static int InsertCols(long handle, int sheet, int startCol, int count) => Structure(handle, sheet, false, startCol, count, false);

    [UnmanagedCallersOnly(EntryPoint = "calteto_delete_rows")]
    public static int DeleteRows(long handle, int sheet, int startRow, int count) => Structure(handle, sheet, true, startRow, count, true);

    [UnmanagedCallersOnly(EntryPoint = "calteto_delete_cols")]
    public static int DeleteCols(long handle, int sheet, int startCol, int count) => Structure(handle, sheet, false, startCol, count, true);

    [UnmanagedCallersOnly(EntryPoint = "calteto_insert_cells_down")]
    public static int InsertCellsDown(long handle, int sheet, int row, int colStart, int colEnd, int count)
        => Structure(handle, sheet, true, row, count, false, colStart, colEnd);

    [UnmanagedCallersOnly(EntryPoint = "calteto_insert_cells_right")]
    public static int InsertCellsRight(long handle, int sheet, int col, int rowStart, int rowEnd, int count)
        => Structure(handle, sheet, false, col, count, false, rowStart, rowEnd);

    [UnmanagedCallersOnly(EntryPoint = "calteto_delete_cells_up")]
    public static int DeleteCellsUp(long handle, int sheet, int row, int lastRow, int colStart, int colEnd)
        => Structure(handle, sheet, true, row, lastRow - row + 1, true, colStart, colEnd);

    [UnmanagedCallersOnly(EntryPoint = "calteto_delete_cells_left")]
    public static int DeleteCellsLeft(long handle, int sheet, int col, int lastCol, int rowStart, int rowEnd)
        => Structure(handle, sheet, false, col, lastCol - col + 1, true, rowStart, rowEnd);

    /// <summary>A deep copy of a cell whose formula moved by the offset (relative references follow).</summary>
    public static Cell Copy(Cell cell, int rowOffset, int colOffset)
    {
        var copy = Model.Clone(cell);
        if (copy.Formula is { } f) copy.Formula = FormulaText.TranslateReferences(f, rowOffset, colOffset);
        return copy;
    }

    /// <summary>
    /// Pastes a copy of <paramref name="from"/> (null: an empty cell) over (row, col) of the sheet, as the
    /// paste type says: "all" everything the cell holds, "values" the value, "formulas" the formula and value,
    /// "formats" the style, "comments" the note and threads. Other areas add what their paste types copy here.
    /// </summary>
    public static void Paste(Sheet sheet, int row, int col, Cell? from, string paste)
    {
        var key = Sheet.Key(row, col);
        if (paste == "all")
        {
            if (from is null) sheet.Cells.Remove(key);
            else sheet.Cells[key] = from;
            return;
        }
        var cell = sheet.Touch(row, col);
        switch (paste)
        {
            case "values": (cell.Value, cell.Formula) = (from?.Value ?? Value.Blank, null); break;
            case "formulas": (cell.Value, cell.Formula) = (from?.Value ?? Value.Blank, from?.Formula); break;
            case "formats": cell.Style = from?.Style ?? 0; break;
            case "comments": (cell.Comment, cell.ThreadedComments) = (from?.Comment, from?.ThreadedComments); break;
        }
        sheet.DropIfEmpty(row, col);
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_copy_range_to")]
    public static int CopyRangeTo(long handle, int srcSheet, int r1, int c1, int r2, int c2, int dstSheet, int dstRow, int dstCol, byte* pasteType, nuint pasteTypeLen)
        => Abi.Run(handle, srcSheet, (book, s) =>
        {
            var paste = Abi.InStr(pasteType, pasteTypeLen);
            if (paste is not ("all" or "values" or "formulas" or "formats" or "comments")) throw Fail.Api($"unknown paste type '{paste}'");
            var target = book.SheetAt(dstSheet);
            int dr = dstRow - r1, dc = dstCol - c1;
            ValueExports.Area(r1, c1, r2, c2);
            ValueExports.Area(dstRow, dstCol, r2 + dr, c2 + dc);
            var source = s.CellsIn(r1, c1, r2, c2).ToDictionary(t => (t.Row, t.Col), t => Copy(t.Cell, dr, dc));
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++) Paste(target, r + dr, c + dc, source.GetValueOrDefault((r, c)), paste);
            book.CellsChanged(target);
        });

    /// <summary>
    /// Extends the source block over the destination along the axis they share: numbers (two or more) and
    /// "text N" cells continue their linear trend, formulas move their relative references, anything else
    /// repeats; styles repeat.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_auto_fill")]
    public static int AutoFill(long handle, int sheet, int sr1, int sc1, int sr2, int sc2, int dr1, int dc1, int dr2, int dc2, byte* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            ValueExports.Area(sr1, sc1, sr2, sc2);
            ValueExports.Area(dr1, dc1, dr2, dc2);
            bool colsShared = dc1 <= sc2 && dc2 >= sc1;
            Abi.OutFlag(result, colsShared || (dr1 <= sr2 && dr2 >= sr1));
            if (*result == 0) return;
            bool down = colsShared && (dr1 != sr1 || dr2 != sr2);
            int n = down ? sr2 - sr1 + 1 : sc2 - sc1 + 1;
            var (lineFirst, lineLast) = down ? (Math.Max(sc1, dc1), Math.Min(sc2, dc2)) : (Math.Max(sr1, dr1), Math.Min(sr2, dr2));
            var (from, to, start) = down ? (dr1, dr2, sr1) : (dc1, dc2, sc1);
            for (int line = lineFirst; line <= lineLast; line++)
            {
                (int, int) At(int q) => down ? (start + q, line) : (line, start + q);
                var cells = Enumerable.Range(0, n).Select(q => { var (r, c) = At(q); return s.Find(r, c); }).ToArray();
                var trend = Trend(cells);
                for (int i = from; i <= to; i++)
                {
                    int q = i - start;
                    if (q >= 0 && q < n) continue;
                    var (r, c) = At(q);
                    int p = (q % n + n) % n, shift = q - p;
                    var copy = cells[p] is { } source ? Copy(source, down ? shift : 0, down ? 0 : shift) : null;
                    if (copy is not null && trend is not null) copy.Value = trend(q);
                    Paste(s, r, c, copy, "all");
                }
            }
            book.CellsChanged(s);
        });

    static readonly Regex Numbered = new(@"^(.*?)(\d+)$");

    /// <summary>The linear trend of a line of numbers, or of texts sharing a prefix before a number; null for anything else.</summary>
    static Func<int, Value>? Trend(Cell?[] cells)
    {
        if (cells.Any(c => c is null || c.Formula is not null)) return null;
        var values = cells.Select(c => c!.Value).ToArray();
        if (values.Length > 1 && values.All(v => v.Kind == Kind.Number))
        {
            var fit = Fit(values.Select(v => v.Num).ToArray());
            return q => Value.Of(fit(q));
        }
        var parts = values.Select(v => v.Kind == Kind.Text ? Numbered.Match(v.Str!) : Match.Empty).ToArray();
        if (!parts.All(m => m.Success) || parts.Any(m => m.Groups[1].Value != parts[0].Groups[1].Value)) return null;
        var numbers = parts.Select(m => double.Parse(m.Groups[2].Value)).ToArray();
        var line = numbers.Length == 1 ? q => numbers[0] + q : Fit(numbers);
        return q => Value.Of(parts[0].Groups[1].Value + Math.Abs(line(q)));
    }

    static Func<int, double> Fit(double[] ys)
    {
        double mx = (ys.Length - 1) / 2.0, my = ys.Average();
        double slope = ys.Select((y, x) => (x - mx) * (y - my)).Sum() / ys.Select((_, x) => (x - mx) * (x - mx)).Sum();
        return q => Math.Round(my + slope * (q - mx), 10);
    }

    static void Merge(Sheet sheet, Area area)
    {
        if (sheet.Merges.Any(m => m.R1 <= area.R2 && m.R2 >= area.R1 && m.C1 <= area.C2 && m.C2 >= area.C1))
            throw Fail.Api($"{Ref.Cell(area.R1, area.C1)}:{Ref.Cell(area.R2, area.C2)} overlaps a merged region");
        sheet.Merges.Add(area);
        foreach (var (r, c, _) in sheet.CellsIn(area.R1, area.C1, area.R2, area.C2).ToList())
            if (r != area.R1 || c != area.C1) sheet.SetValue(r, c, Value.Blank);
    }

    static void Unmerge(Sheet sheet, int r1, int c1, int r2, int c2)
        => sheet.Merges.RemoveAll(m => m.R1 <= r2 && m.R2 >= r1 && m.C1 <= c2 && m.C2 >= c1);

    [UnmanagedCallersOnly(EntryPoint = "calteto_merge_region")]
    public static int MergeRegion(long handle, int sheet, int r1, int c1, int r2, int c2) => Abi.Run(handle, sheet, (book, s) =>
    {
        (r1, r2, c1, c2) = (Math.Min(r1, r2), Math.Max(r1, r2), Math.Min(c1, c2), Math.Max(c1, c2));
        ValueExports.Area(r1, c1, r2, c2);
        Merge(s, new Area(r1, c1, r2, c2));
        book.CellsChanged(s);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_unmerge_region")]
    public static int UnmergeRegion(long handle, int sheet, int r1, int c1, int r2, int c2) => Abi.Run(handle, sheet, (_, s) => Unmerge(s, r1, c1, r2, c2));

    [UnmanagedCallersOnly(EntryPoint = "calteto_merged_regions")]
    public static int MergedRegions(long handle, int sheet, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutInts(result, s.Merges.SelectMany(m => new[] { m.R1, m.C1, m.R2, m.C2 }).ToArray()));

    /// <summary>Merges each row (horizontal) or each column of the range into one region; answers how many.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_auto_merge_range")]
    public static int AutoMergeRange(long handle, int sheet, int r1, int c1, int r2, int c2, byte horizontal, int* result) => Abi.Run(handle, sheet, (book, s) =>
    {
        ValueExports.Area(r1, c1, r2, c2);
        Unmerge(s, r1, c1, r2, c2);
        *result = 0;
        if (horizontal != 0 ? c1 == c2 : r1 == r2) return;
        for (int i = horizontal != 0 ? r1 : c1; i <= (horizontal != 0 ? r2 : c2); i++, (*result)++)
            Merge(s, horizontal != 0 ? new Area(i, c1, i, c2) : new Area(r1, i, r2, i));
        book.CellsChanged(s);
    });
}
