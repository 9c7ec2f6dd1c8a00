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

    /// <summary>Formula or reference text held on <paramref name="holder"/>, after the move on <paramref name="changed"/>
    /// (null stays null; text that does not parse stays as it is).</summary>
    public string? Formula(string? text, string holder, string changed)
    {
        try { return text is null ? null : FormulaText.ShiftReferences(text, holder, changed, Rows, At, Count, BandFirst, BandLast); }
        catch (FormulaSyntaxException) { return text; }
    }

    /// <summary>A space-separated list of A1 areas on <paramref name="sheet"/> after the move, deleted areas left out.</summary>
    public string Sqref(string sqref, string sheet)
    {
        var move = this;
        return string.Join(" ", sqref.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(a => move.Formula(a, sheet, sheet)).Where(a => !a!.Contains("#REF!")));
    }

    /// <summary>Moves the from/to cells of a drawing anchor held as JSON keys fromRow, from&lt;column&gt;, toRow, to&lt;column&gt;
    /// (kept as it is when all of it is deleted).</summary>
    public void Anchor(JsonObject item, string column = "Col")
    {
        if (item["fromRow"] is null || Apply(new Area((int)item["fromRow"]!, (int)item["from" + column]!, (int)item["toRow"]!, (int)item["to" + column]!)) is not { } a) return;
        (item["fromRow"], item["from" + column], item["toRow"], item["to" + column]) = (a.R1, a.C1, a.R2, a.C2);
    }

    public void Anchor(DrawingAnchor anchor)
    {
        if (Apply(new Area(anchor.FromRow, anchor.FromCol, anchor.ToRow, anchor.ToCol)) is { } a)
            (anchor.FromRow, anchor.FromCol, anchor.ToRow, anchor.ToCol) = (a.R1, a.C1, a.R2, a.C2);
    }
}

public sealed partial class Book
{
    /// <summary>
    /// The one structural move of the model: inserts or deletes rows, columns or a band of cells on
    /// <paramref name="sheet"/> and carries along everything anchored to cells: the cells with all they hold
    /// (values, formulas, styles, notes, hyperlinks, …), row/column settings, page breaks, merges, the
    /// AutoFilter, validations, conditional formats, protected ranges, print areas and titles, scenarios, the
    /// anchors of charts, pictures, shapes, form controls, OLE icons, slicers and timelines, tables, pivot
    /// locations, outputs and sources, chart series and sparkline references,
    /// and (through Calc.ShiftFormulas) the formulas of every sheet, defined names and array groups, then
    /// recalculates. Other areas add one line here for their
    /// own cell-anchored state: move.Cell for a point, move.Apply for an area, move.Anchor for a drawing
    /// anchor, move.Formula/move.Sqref for reference text.
    /// </summary>
    public void MoveCells(Sheet sheet, Move move)
    {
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
        if (sheet.FilterRange is { } filter && (sheet.FilterRange = move.Apply(filter)) is null) sheet.FilterColumns.Clear();
        foreach (var rule in sheet.Validations.Concat(sheet.ConditionalFormats))
            rule.Ranges = rule.Ranges.Select(r => move.Apply(new Area(r[0], r[1], r[2], r[3]))).OfType<Area>().Select(a => new[] { a.R1, a.C1, a.R2, a.C2 }).ToList();
        sheet.Validations.RemoveAll(r => r.Ranges.Count == 0);
        sheet.ConditionalFormats.RemoveAll(r => r.Ranges.Count == 0);
        foreach (var range in sheet.ProtectedRanges) range.Sqref = move.Sqref(range.Sqref, sheet.Name);
        string? Areas(string? text) => move.Formula(text, sheet.Name, sheet.Name) is { } t && !t.Contains("#REF!") ? t : null;
        sheet.Page.PrintArea = Areas(sheet.Page.PrintArea);
        sheet.Page.TitleRows = Areas(sheet.Page.TitleRows);
        sheet.Page.TitleColumns = Areas(sheet.Page.TitleColumns);
        foreach (var scenario in sheet.Scenarios)
            scenario.Cells = scenario.Cells.Select(c => move.Formula(c, sheet.Name, sheet.Name)!).ToList();
        foreach (var chart in sheet.Charts) move.Anchor(chart);
        foreach (var control in sheet.FormControls) move.Anchor(control, "Column");
        foreach (var picture in sheet.Pictures) move.Anchor(picture.Anchor);
        void MoveShapes(List<Shape>? shapes) => shapes?.ForEach(shape => { move.Anchor(shape.Anchor); MoveShapes(shape.Members); });
        MoveShapes(sheet.Shapes);
        foreach (var icon in OleObjects.SelectMany(o => o.Icons).Where(i => i.Sheet == sheet.RuntimeId)) move.Anchor(icon.Anchor);
        foreach (var item in Slicers.Select(x => (x.SheetId, x.Anchor)).Concat(Timelines.Select(x => (x.SheetId, x.Anchor))))
            if (item is { Anchor: { } box } && item.SheetId == sheet.RuntimeId && move.Apply(new Area(box[0], box[1], box[2], box[3])) is { } a)
                (box[0], box[1], box[2], box[3]) = (a.R1, a.C1, a.R2, a.C2);
        sheet.Tables.RemoveAll(t =>
        {
            if (move.Apply(new Area(t.R1, t.C1, t.R2, t.C2)) is not { } a) return true;
            (t.R1, t.C1, t.R2, t.C2) = (a.R1, a.C1, a.R2, a.C2);
            return false;
        });
        foreach (var pivot in sheet.Pivots)
        {
            pivot.Model["location"] = Areas((string?)pivot.Model["location"]) ?? (string?)pivot.Model["location"];
            if (pivot.Output is { } o && move.Apply(new Area(o.Row, o.Col, o.Row + o.Rows - 1, o.Col + o.Cols - 1)) is { } a)
                (o.Row, o.Col, o.Rows, o.Cols) = (a.R1, a.C1, a.R2 - a.R1 + 1, a.C2 - a.C1 + 1);
        }
        foreach (var other in Sheets)
        {
            foreach (var chart in other.Charts.Append(other.Chart).OfType<JsonObject>())
                foreach (var series in chart["series"] as JsonArray ?? [])
                    foreach (var key in new[] { "values", "categories", "bubbleSizes" })
                        if (series?[key] is JsonValue text) series[key] = move.Formula(text.GetValue<string>(), other.Name, sheet.Name);
            foreach (var pivot in other.Pivots) pivot.Model["sourceRef"] = move.Formula((string?)pivot.Model["sourceRef"], other.Name, sheet.Name);
            foreach (var group in other.Sparklines)
            {
                group["dataRef"] = move.Formula((string?)group["dataRef"], other.Name, sheet.Name);
                if (other == sheet) group["locationRef"] = move.Sqref((string?)group["locationRef"] ?? "", sheet.Name);
            }
        }
        Calc.ShiftFormulas(this, Sheets.IndexOf(sheet), move.Rows, move.At, move.Count, move.BandFirst, move.BandLast);
    }
}
