// A stand-in for the native calteto engine: how a worksheet splits into printed pages. The area is
// the print area or the used range; the paper, orientation, margins, scale or fit-to and the manual
// breaks decide where pages end, with the row heights and column widths of the sheet. Title rows
// (columns) repeat above (left of) each page that begins below (right of) the first of them, and
// take room on it.
using Calteto.Engine.Formulas;

namespace Calteto.Engine;

/// <summary>An inclusive block of cells.</summary>
public readonly record struct Area(int R1, int C1, int R2, int C2);

/// <summary>
/// One printed page: the cells it shows (none for a chart sheet), the scale they print at and the
/// title rows and columns it repeats above and left of them.
/// </summary>
public sealed record PrintPage(Sheet Sheet, Area Cells, double Scale, (int From, int To)? TitleRows = null, (int From, int To)? TitleColumns = null);

public static class Pagination
{
    /// <summary>Row height in points (0 when hidden).</summary>
    public static double RowHeight(Sheet sheet, int row) => sheet.IsHidden(true, row) ? 0 : sheet.RowHeight(row);

    /// <summary>Column width in points (0 when hidden): 7 pixels a character plus 5 of padding, at 0.75 point a pixel.</summary>
    public static double ColumnWidth(Sheet sheet, int col) =>
        sheet.IsHidden(false, col) || sheet.ColumnWidth(col) <= 0 ? 0 : Math.Round(sheet.ColumnWidth(col) * 7 + 5) * 0.75;

    /// <summary>
    /// The areas of "A1:B2", "$A$1", "Sheet1!$A:$B", "$1:$3", several comma-separated (the formula
    /// engine's references); whole rows or columns reach the grid's ends. Status 3 for text that names none.
    /// </summary>
    public static List<Area> Areas(string text) => FormulaText.References(text) is { Count: > 0 } references
        ? [.. references.Select(r => r.Bounds).Select(b => new Area(b.R1, b.C1, b.R2, b.C2))]
        : throw Fail.Api($"'{text}' names no area");

    /// <summary>The printed pages of a tab, in print order; a chart sheet prints as one page, an empty sheet as none.</summary>
    public static List<PrintPage> Pages(Sheet sheet)
    {
        var pages = new List<PrintPage>();
        if (sheet.Type != "worksheet")
        {
            pages.Add(new PrintPage(sheet, new Area(0, 0, -1, -1), 1));
            return pages;
        }
        var used = sheet.UsedBounds();
        List<Area> areas = sheet.Page.PrintArea is { } text ? Areas(text) : used is { } u ? [new Area(u.R1, u.C1, u.R2, u.C2)] : [];
        foreach (var area in areas)
        {
            // Whole rows or columns print only as far as the used range reaches.
            var a = area;
            if (a.R1 == 0 && a.R2 == Reference.MaxRow) a = a with { R2 = used?.R2 ?? 0 };
            if (a.C1 == 0 && a.C2 == Reference.MaxCol) a = a with { C2 = used?.C2 ?? 0 };
            Paginate(sheet, a, pages);
        }
        return pages;
    }

    private static void Paginate(Sheet sheet, Area area, List<PrintPage> pages)
    {
        var setup = sheet.Page;
        var (paperWidth, paperHeight) = setup.PaperPoints();
        var m = setup.Margins;
        double roomWidth = Math.Max(paperWidth - (m[0] + m[1]) * 72, 36), roomHeight = Math.Max(paperHeight - (m[2] + m[3]) * 72, 36);
        var scale = setup.Scale > 0 ? setup.Scale / 100.0 : 1;
        if (setup.FitToPage)
        {
            scale = 1;
            var width = Enumerable.Range(area.C1, area.C2 - area.C1 + 1).Sum(c => ColumnWidth(sheet, c));
            var height = Enumerable.Range(area.R1, area.R2 - area.R1 + 1).Sum(r => RowHeight(sheet, r));
            if (setup.FitWidth > 0) scale = Math.Min(scale, setup.FitWidth * roomWidth / width);
            if (setup.FitHeight > 0) scale = Math.Min(scale, setup.FitHeight * roomHeight / height);
        }
        // Fit-to printing ignores the manual breaks, as spreadsheet programs do.
        var (titleRows, titleColumns) = (Titles(setup.TitleRows, true), Titles(setup.TitleColumns, false));
        var columns = Strips(area.C1, area.C2, c => ColumnWidth(sheet, c) * scale, roomWidth, setup.FitToPage ? [] : setup.ColumnBreaks, titleColumns);
        var rows = Strips(area.R1, area.R2, r => RowHeight(sheet, r) * scale, roomHeight, setup.FitToPage ? [] : setup.RowBreaks, titleRows);
        PrintPage Page(int r1, int r2, int c1, int c2) =>
            new(sheet, new Area(r1, c1, r2, c2), scale, Repeated(titleRows, r1), Repeated(titleColumns, c1));
        if (setup.OverThenDown)
            foreach (var (r1, r2) in rows)
                foreach (var (c1, c2) in columns) pages.Add(Page(r1, r2, c1, c2));
        else
            foreach (var (c1, c2) in columns)
                foreach (var (r1, r2) in rows) pages.Add(Page(r1, r2, c1, c2));
    }

    /// <summary>The rows of "$1:$2" or the columns of "$A:$B" (the page setup's title text), or null for none.</summary>
    private static (int From, int To)? Titles(string? text, bool rows)
    {
        if (text is null) return null;
        var a = Areas(text)[0];
        return rows ? (a.R1, a.R2) : (a.C1, a.C2);
    }

    /// <summary>The rows or columns of a span, none for null.</summary>
    public static IEnumerable<int> Lines((int From, int To)? span) => span is (var from, var to) ? Enumerable.Range(from, to - from + 1) : [];

    /// <summary>The title lines a page whose cells begin at line <paramref name="start"/> repeats: those before it.</summary>
    private static (int From, int To)? Repeated((int From, int To)? titles, int start) =>
        titles is (var from, var to) && start > from ? (from, Math.Min(to, start - 1)) : null;

    /// <summary>
    /// Splits from..to into runs that fit <paramref name="room"/> beside the title lines each repeats,
    /// also ending a run before each break.
    /// </summary>
    private static List<(int From, int To)> Strips(int from, int to, Func<int, double> size, double room, List<int> breaks, (int From, int To)? titles)
    {
        double Taken(int start) => Lines(Repeated(titles, start)).Sum(size);
        var strips = new List<(int, int)>();
        var (start, used) = (from, Taken(from));
        for (var i = from; i <= to; i++)
        {
            var length = size(i);
            if (i > start && (used + length > room + 0.001 || breaks.BinarySearch(i) >= 0))
            {
                strips.Add((start, i - 1));
                (start, used) = (i, Taken(i));
            }
            used += length;
        }
        strips.Add((start, to));
        return strips;
    }
}
