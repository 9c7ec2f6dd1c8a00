// A stand-in for the native calteto engine: the row and column settings, merges and AutoFilter a
// worksheet keeps, and the one structural move (insert/delete of rows, columns and cells) that
// carries everything anchored to cells along.
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Calteto.Engine.Formulas;

namespace Calteto.Engine;

/// <summary>The settings one row or column carries; an entry equal to the defaults is dropped.</summary>
public sealed class LineFormat
{
    /// <summary>Height in points (rows) or width in characters (columns), or null for the sheet default.</summary>
    public double? Size { get; set; }
    /// <summary>The size was set by the caller (not by auto-fit of a row).</summary>
    public bool Custom { get; set; }
    public bool Hidden { get; set; }
    public int Style { get; set; }
    public int Outline { get; set; }
    public bool Collapsed { get; set; }

    [JsonIgnore]
    public bool IsDefault => Size is null && !Hidden && Style == 0 && Outline == 0 && !Collapsed;
}

/// <summary>The sheet-wide size defaults and outline settings (sheetFormatPr, outlinePr).</summary>
public sealed class SheetFormat
{
    public double DefaultRowHeight { get; set; } = 15;
    public bool DefaultHeightCustom { get; set; }
    public double DefaultColumnWidth { get; set; } = 8.43;
    public int BaseColumnWidth { get; set; } = 8;
    public double DyDescent { get; set; } = 0.25;
    public bool SummaryBelow { get; set; } = true;
    public bool SummaryRight { get; set; } = true;
}

public sealed partial class Sheet
{
    /// <summary>Row settings by row index (only rows that carry any).</summary>
    public SortedDictionary<int, LineFormat> RowFormats { get; set; } = new();
    /// <summary>Column settings by column index (only columns that carry any).</summary>
    public SortedDictionary<int, LineFormat> ColumnFormats { get; set; } = new();
    public SheetFormat Format { get; set; } = new();
    public List<Area> Merges { get; set; } = [];
    /// <summary>The AutoFilter range, or null.</summary>
    public Area? FilterRange { get; set; }
    /// <summary>AutoFilter criteria by column index within the filter range (kept even without a range).</summary>
    public SortedDictionary<int, JsonObject> FilterColumns { get; set; } = new();

    /// <summary>The settings of a row (rows = true) or column, created when absent.</summary>
    public LineFormat Line(bool rows, int index)
    {
        var map = rows ? RowFormats : ColumnFormats;
        if (!map.TryGetValue(index, out var line)) map[index] = line = new LineFormat();
        return line;
    }

    public LineFormat? LineAt(bool rows, int index) => (rows ? RowFormats : ColumnFormats).GetValueOrDefault(index);

    /// <summary>Changes the settings of a row or column, dropping an entry left at the defaults.</summary>
    public void SetLine(bool rows, int index, Action<LineFormat> change)
    {
        var line = Line(rows, index);
        change(line);
        if (line.IsDefault) (rows ? RowFormats : ColumnFormats).Remove(index);
    }

    public bool IsHidden(bool rows, int index) => LineAt(rows, index)?.Hidden == true;

    /// <summary>Row height in points: its own, else the sheet default.</summary>
    public double RowHeight(int row) => LineAt(true, row)?.Size ?? Format.DefaultRowHeight;

    /// <summary>Column width in characters: its own, else the sheet default.</summary>
    public double ColumnWidth(int col) => LineAt(false, col)?.Size ?? Format.DefaultColumnWidth;
}

/// <summary>
/// One structural change: count &gt; 0 inserts count rows (Rows) or columns before At, count &lt; 0 deletes
/// -count from At; only the band BandFirst..BandLast of the other axis moves (the whole grid for rows
/// and columns, a column or row band for cells).
/// </summary>
public readonly record struct Move(bool Rows, int At, int Count, int BandFirst = 0, int BandLast = int.MaxValue)
{
    public bool Whole => BandFirst == 0 && BandLast >= (Rows ? Reference.MaxCol : Reference.MaxRow);

    /// <summary>Moves one index along the axis; false when it is deleted or pushed off the grid.</summary>
    public bool Index(ref int index)
    {
        if (Count > 0) index += index >= At ? Count : 0;
        else if (index >= At - Count) index += Count;
        else if (index >= At) return false;
        return index <= (Rows ? Reference.MaxRow : Reference.MaxCol);
    }

    /// <summary>Moves a cell; false when it is deleted (cells outside the band stay).</summary>
    public bool Cell(ref int row, ref int col)
    {
        int cross = Rows ? col : row;
        if (cross < BandFirst || cross > BandLast) return true;
        return Rows ? Index(ref row) : Index(ref col);
    }

    /// <summary>Moves an area lying wholly inside the band: it shifts, grows with rows inserted inside it,
    /// shrinks with deleted ones and is null when all of it is deleted. Areas across the band edge stay.</summary>
    public Area? Apply(Area area)
    {
        var (lo, hi) = Rows ? (area.C1, area.C2) : (area.R1, area.R2);
        if (lo < BandFirst || hi > BandLast) return area;
        int a = Rows ? area.R1 : area.C1, b = Rows ? area.R2 : area.C2;
        if (Count > 0)
        {
            if (a >= At) a += Count;
            if (b >= At) b += Count;
        }
        else
        {
            int end = At - Count - 1;
            if (a >= At && b <= end) return null;
            a = a < At ? a : a > end ? a + Count : At;
            b = b < At ? b : b > end ? b + Count : At - 1;
        }
        int max = Rows ? Reference.MaxRow : Reference.MaxCol;
        if (a > max) return null;
        b = Math.Min(b, max);
        return Rows ? area with { R1 = a, R2 = b } : area with { C1 = a, C2 = b };
    }

    /// <summary>Formula text (or A1 reference text) held on <paramref name="holder"/>, after the move on <paramref name="changed"/>.</summary>
    public string Formula(string text, string holder, string changed) =>
        FormulaText.ShiftReferences(text, holder, changed, Rows, At, Count, BandFirst, BandLast);
}

public sealed partial class Book
{
    /// <summary>
    /// The one structural move of the model: inserts or deletes rows, columns or a band of cells on
    /// <paramref name="sheet"/> and carries along everything anchored to cells: the cells with all they hold,
    /// formulas of every sheet and defined names, row/column settings, merges, array groups, the AutoFilter,
    /// print areas and breaks, scenarios. Other areas add one line here for their own cell-anchored state
    /// (use move.Cell for a point, move.Apply for an area, move.Formula for reference text).
    /// </summary>
    public void MoveCells(Sheet sheet, Move move)
    {
        foreach (var other in Sheets)
            foreach (var cell in other.Cells.Values)
                if (cell.Formula is { } f) cell.Formula = move.Formula(f, other.Name, sheet.Name);
        foreach (var name in Names)
            name.Formula = move.Formula(name.Formula, name.Scope >= 0 && name.Scope < Sheets.Count ? Sheets[name.Scope].Name : "", sheet.Name);

        var cells = new SortedDictionary<long, Cell>();
        foreach (var (key, cell) in sheet.Cells)
        {
            var (r, c) = Sheet.Unkey(key);
            if (move.Cell(ref r, ref c)) cells[Sheet.Key(r, c)] = cell;
        }
        sheet.Cells = cells;
        if (move.Whole)
        {
            var lines = new SortedDictionary<int, LineFormat>();
            foreach (var (index, line) in move.Rows ? sheet.RowFormats : sheet.ColumnFormats)
            {
                var i = index;
                if (move.Index(ref i)) lines[i] = line;
            }
            if (move.Rows) sheet.RowFormats = lines; else sheet.ColumnFormats = lines;
            var breaks = move.Rows ? sheet.Page.RowBreaks : sheet.Page.ColumnBreaks;
            for (int i = breaks.Count - 1; i >= 0; i--)
            {
                var at = breaks[i];
                if (move.Index(ref at)) breaks[i] = at; else breaks.RemoveAt(i);
            }
        }
        sheet.Merges = sheet.Merges.Select(move.Apply).OfType<Area>().ToList();
        sheet.ArrayGroups.RemoveAll(g =>
        {
            if (move.Apply(new Area(g.R1, g.C1, g.R2, g.C2)) is not { } a) return true;
            (g.R1, g.C1, g.R2, g.C2) = (a.R1, a.C1, a.R2, a.C2);
            return false;
        });
        if (sheet.FilterRange is { } filter)
        {
            sheet.FilterRange = move.Apply(filter);
            if (sheet.FilterRange is null) sheet.FilterColumns.Clear();
        }
        string? Areas(string? text) => text is null ? null : move.Formula(text, sheet.Name, sheet.Name) is var t && t.Contains("#REF!") ? null : t;
        sheet.Page.PrintArea = Areas(sheet.Page.PrintArea);
        sheet.Page.TitleRows = Areas(sheet.Page.TitleRows);
        sheet.Page.TitleColumns = Areas(sheet.Page.TitleColumns);
        foreach (var scenario in sheet.Scenarios)
            scenario.Cells = scenario.Cells.Select(c => move.Formula(c, sheet.Name, sheet.Name)).ToList();
        CellsChanged(sheet);
    }
}
